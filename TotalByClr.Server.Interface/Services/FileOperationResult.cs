/*
 * Outcome returned by IFsService PutFile, GetFile, Move and Copy; Ok is implicitly zero.
 */
namespace TotalByClr.Server.Interface
{
	public enum FileOperationResult
	{
		Ok,
		LocalFileNotFound,
		ReadError,
		WriteError,
		UserAbort,
		NotSupported,
		Exists,
	}
}
