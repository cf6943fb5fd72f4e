/*
 * Prompt kinds passed to RequestCallback; values are implicit, so reordering changes their
 * numbers.
 */
namespace TotalByClr.Server.Interface
{
	public enum RequestType
	{
		Other,
		UserName,
		Password,
		Account,
		UserNameFirewall,
		PasswordFirewall,
		TargetDir,
		Url,
		MessageOk,
		MessageYesNo,
		MessageOkCancel,
	}
}
