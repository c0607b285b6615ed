namespace RallaRia.Core.Util
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Threading;

	public static class CmdUtil
	{
		public static void RunCmd(string cmd)
		{
			RunCmd(cmd, "");
		}


		public static void RunCmd(string cmd, TextWriter errorWriter, TextWriter outputWriter)
		{
			RunCmd(cmd, "", errorWriter, outputWriter);
		}

		public static void RunCmd(string cmd, string args)
		{
			RunCmd(cmd, args, null, null);
		}

		/// <summary>
		/// Only streams with a non-null writer are redirected; the others go to the parent's
		/// console. Throws ApplicationException on any nonzero exit code.
		/// </summary>
		public static void RunCmd(string cmd, string args,
									TextWriter errorWriter,
									TextWriter outputWriter
		                         )
		{
			var process = new Process();
			process.EnableRaisingEvents = false;
			process.StartInfo.FileName = cmd;
			process.StartInfo.Arguments = args;
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.CreateNoWindow = true;

			process.StartInfo.RedirectStandardError = (errorWriter != null);
			process.StartInfo.RedirectStandardOutput = (outputWriter != null);

			process.Start();

			ReaderWriter errReaderWriter = null;
			ReaderWriter outReaderWriter = null;

			if (errorWriter != null)
			{
				errReaderWriter = new ReaderWriter(process.StandardError, errorWriter);
				ThreadPool.QueueUserWorkItem(ReadAndWriteOutput, errReaderWriter);
			}

			if (outputWriter != null)
			{
				outReaderWriter = new ReaderWriter(process.StandardOutput, outputWriter);
				ThreadPool.QueueUserWorkItem(ReadAndWriteOutput, outReaderWriter);
			}

			// After the exit wait for the readers to reach the end of their streams, so that
			// every line has reached its writer.
			process.WaitForExit();

			if (errReaderWriter != null)
			{
				errReaderWriter.Finished.WaitOne();
			}

			if (outReaderWriter != null)
			{
				outReaderWriter.Finished.WaitOne();
			}

			int exitCode = process.ExitCode;
			process.Dispose();

			if (0 != exitCode)
				throw new ApplicationException(
					$"{cmd} failed (exit code = {exitCode:d}).");
		}

		/// <summary>
		/// Runs on a pool thread and copies one line per iteration until the end of the stream,
		/// then sets Finished. ReadLine blocks until a line or end of stream arrives.
		/// </summary>
		private static void ReadAndWriteOutput(object state)
		{
			var rw = (ReaderWriter)state;

			string line;
			while ((line = rw.Reader.ReadLine()) != null)
				rw.Writer.WriteLine(line);

			rw.Finished.Set();
		}

		private class ReaderWriter
		{
			private readonly TextReader _r;
			private readonly TextWriter _w;

			public ReaderWriter(TextReader r, TextWriter w)
			{
				_r = r;
				_w = w;
			}

			public TextReader Reader => _r;

			public TextWriter Writer => _w;

		    /// <summary>
		    /// Set by the pool thread once every line of the stream has reached the writer.
		    /// </summary>
		    public ManualResetEvent Finished { get; } = new ManualResetEvent(false);
		}
	}
}
