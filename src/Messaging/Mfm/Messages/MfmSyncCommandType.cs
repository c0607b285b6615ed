namespace RallaRia.Core.Messaging.Mfm.Messages
{
	/// <summary>
	/// The command byte of a sync message.
	/// </summary>
	public enum MfmSyncCommandType : byte
	{
		SyncTypeRequest,
		SyncAll,
		SyncRecent,
		SyncPush,
		UploadRequest,
		UploadFileNameRequest,
		UploadFileName,
		UploadFileData,
		UploadContinue,
		UploadComplete,
		UploadReceived,
		Bye,
		Idle,
		ConnectionReady,
		Offline,
		VersionRequest,
		Version,
		Fail,
		Ok,
		DeviceIdentifierRequest,
		DeviceIdentifier
	}
}
