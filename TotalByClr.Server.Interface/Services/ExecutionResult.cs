namespace TotalByClr.Server.Interface
{
	/// <summary>
	/// Returned by IFsService.Execute; only the negative members call for local follow-up.
	/// </summary>
	public enum ExecutionResult
	{
		SymbolicLink = -2,	// Creates a Link (to a file on a filesystem) exec
		ExecuteLocally = -1,  // Downloads remote file and calls its verb
		Ok = 0,           // Do not execute locally
		Error = 1,        // Do not execute locally
	}
}
