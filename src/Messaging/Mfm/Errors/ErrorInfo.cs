/*
 * Describes connection and sync failures for display. The abstract base holds an id, a user-facing
 * message, an optional technical message and a possible resolution. Each subclass fills these from
 * resource format strings, all but VersionMismatchResponseErrorInfo using Resources.MfmName as an
 * argument. GetDetailedMessage joins the user error and resolution on one line, then adds the
 * technical text after a blank line when there is any.
 */
using System;
using RallaRia.Core.Messaging.Mfm.Messages;
using RallaRia.Core.Properties;
using RallaRia.Core.Util;

namespace RallaRia.Core.Messaging.Mfm.Errors
{
	public abstract class ErrorInfo
	{
		protected ErrorInfo(ErrorId id, string userError)
		{
			Id = id;
			UserError = userError;
		}
		
		public ErrorId Id { get; private set; }
		
		public string UserError { get; private set; }
		
		public string TechnicalError { get; protected set; }
		
		public string PossibleResolution { get; protected set; }
		
		/// <summary>
		/// Example: user error U, resolution R and technical text T give "U R", a newline, another
		/// newline, then "(Technical) T". Without T the result is "U R" followed by a single
		/// newline.
		/// </summary>
		public string GetDetailedMessage()
		{
			string message = "";
			
			message += string.Format("{0} {1}{2}", UserError, PossibleResolution, Environment.NewLine);
			
			if (!string.IsNullOrEmpty(TechnicalError))
			{
				message += string.Format("{0}(Technical) {1}", Environment.NewLine, TechnicalError);
			}
			
			return message;
		}
	}
	
	public class ConnectionTimeoutErrorInfo : ErrorInfo
	{
		public ConnectionTimeoutErrorInfo() : base(ErrorId.ConnectionTimeoutError, string.Format(Resources.MfmConnectionUserError, Resources.MfmName))
		{
			PossibleResolution = string.Format(Resources.MfmConnectionErrorPossibleResolution, Resources.MfmName);
		}
	}
	
	public class InvalidChecksumErrorInfo : ErrorInfo
	{
		public InvalidChecksumErrorInfo(byte expectedChecksum, byte actualChecksum) : base(ErrorId.InvalidChecksumError, string.Format(Resources.MfmSyncUserError, Resources.MfmName))
		{
			// The format arguments place the actual checksum first and the expected checksum
			// third, both as hex strings from ConverterUtil.
			TechnicalError = string.Format(Resources.MfmInvalidChecksumTechnicalError, ConverterUtil.ToHexString(actualChecksum), Resources.MfmName, ConverterUtil.ToHexString(expectedChecksum));
			PossibleResolution = string.Format(Resources.MfmSyncErrorPossibleResolution, Resources.MfmName);
		}
	}
	
	public class InvalidResponseErrorInfo : ErrorInfo
	{
		public InvalidResponseErrorInfo(MfmSyncMessage command, MfmSyncMessage response) : base(ErrorId.InvalidResponseError, string.Format(Resources.MfmSyncUserError, Resources.MfmName))
		{
			PossibleResolution = string.Format(Resources.MfmSyncErrorPossibleResolution, Resources.MfmName);
			// A null response means none arrived, so a different technical message naming only the
			// sent command type is used. command itself is dereferenced in both branches and must
			// not be null.
			if (response != null)
			{
				TechnicalError = string.Format(Resources.MfmInvalidResponseTechnicalError, response.CommandType, Resources.MfmName, command.CommandType);
			}
			else
			{
				TechnicalError = string.Format(Resources.MfmNoResponseTechnicalError, Resources.MfmName, command.CommandType);
			}
		}
	}
	
	public class InvalidSoftwareResponseErrorInfo : ErrorInfo
	{
		public InvalidSoftwareResponseErrorInfo(string invalidVersion) : base(ErrorId.InvalidSoftwareResponseError, string.Format(Resources.MfmInvalidSoftwareResponseUserError, Resources.MfmName, invalidVersion))
		{
			PossibleResolution = string.Format(Resources.MfmInvalidSoftwareErrorPossibleResolution, Resources.MfmName);
		}
	}

	public class NoAddressFoundErrorInfo : ErrorInfo
	{		
		public NoAddressFoundErrorInfo() : base(ErrorId.NoAddressFoundError, string.Format(Resources.MfmNoAddressFoundUserError, Resources.MfmName))
		{
			PossibleResolution = string.Format(Resources.MfmConnectionErrorPossibleResolution, Resources.MfmName);
		}
	}
	
	public class NoResponseReceivedErrorInfo : ErrorInfo
	{
		public NoResponseReceivedErrorInfo(int timeoutInMilliseconds) : base(ErrorId.NoResponseReceivedError, string.Format(Resources.MfmSyncUserError, Resources.MfmName))
		{
			TechnicalError = string.Format(Resources.MfmNoResponseReceivedTechnicalError, Resources.MfmName, timeoutInMilliseconds);
			PossibleResolution = string.Format(Resources.MfmSyncErrorPossibleResolution, Resources.MfmName);
		}
	}
	
	public class UnknownConnectionErrorInfo : ErrorInfo
	{
		/// <summary>
		/// The exception's Message becomes part of the user-facing text, so x must not be null.
		/// </summary>
		public UnknownConnectionErrorInfo(Exception x) : base(ErrorId.UnknownConnectionError, string.Format(Resources.MfmUnexpectedConnectionUserError, Resources.MfmName, x.Message))
		{
			PossibleResolution = string.Format(Resources.MfmSyncErrorPossibleResolution, Resources.MfmName);
		}
	}
	
	public class UnknownSyncErrorInfo : ErrorInfo
	{
		public UnknownSyncErrorInfo(Exception x) : base(ErrorId.UnknownSyncError, string.Format(Resources.MfmUnexpectedSyncUserError, Resources.MfmName, x.Message))
		{
			PossibleResolution = string.Format(Resources.MfmSyncErrorPossibleResolution, Resources.MfmName);
		}
	}
	
	public class VersionMismatchResponseErrorInfo : ErrorInfo
	{
		/// <summary>
		/// Shares the InvalidSoftwareResponseError id with InvalidSoftwareResponseErrorInfo, but
		/// formats with the given software name instead of Resources.MfmName and takes its user
		/// error from a resource without the Mfm prefix.
		/// </summary>
		public VersionMismatchResponseErrorInfo(string softwareName) : base(ErrorId.InvalidSoftwareResponseError, string.Format(Resources.InvalidSoftwareResponseUserError, softwareName))
		{		
			PossibleResolution = string.Format(Resources.MfmInvalidSoftwareErrorPossibleResolution, softwareName);
		}
	}
}
