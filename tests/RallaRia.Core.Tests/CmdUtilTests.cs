/*
 * Runs shell commands through CmdUtil.RunCmd and checks that all ten lines of standard output and
 * the one line of standard error reach their writers, and that a nonzero exit code becomes an
 * ApplicationException naming the code.
 */
using System;
using System.IO;
using System.Linq;
using RallaRia.Core.Util;
using Xunit;

namespace RallaRia.Core.Tests
{
    public class CmdUtilTests
    {
        [Fact]
        public void RunCmdCapturesEveryLineAndThrowsOnNonzeroExit()
        {
            var output = new StringWriter();
            var error = new StringWriter();
            // RunCmd takes the error writer before the output writer.
            CmdUtil.RunCmd("/bin/sh", "-c \"for i in 1 2 3 4 5 6 7 8 9 10; do echo line$i; done; echo oops >&2\"",
                error, output);
            Assert.Equal(Enumerable.Range(1, 10).Select(i => "line" + i),
                output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal("oops" + Environment.NewLine, error.ToString());

            // /bin/false exits with code 1.
            var e = Assert.Throws<ApplicationException>(() => CmdUtil.RunCmd("/bin/false", "", new StringWriter(), new StringWriter()));
            Assert.Contains("exit code = 1", e.Message);
        }
    }
}
