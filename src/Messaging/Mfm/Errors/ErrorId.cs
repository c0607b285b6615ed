namespace RallaRia.Core.Messaging.Mfm.Errors
{
	/// <summary>
	/// Tells which kind of error an ErrorInfo describes.
	/// </summary>
	public enum ErrorId
	{
		ConnectionTimeoutError,
		InvalidChecksumError,
		InvalidResponseError,
		InvalidSoftwareResponseError,
		NoAddressFoundError,
		NoResponseReceivedError,
		UnknownConnectionError,
		UnknownSyncError
	}
}
