/*
 * Verbs passed to IFsService.Execute; implicit numbering makes Unknown zero, the default value.
 */
namespace TotalByClr.Server.Interface
{
	public enum ExecutionVerbs
	{
		Unknown,
		Open,
		Properties,
		Chmod,
		Quote,
	}
}
