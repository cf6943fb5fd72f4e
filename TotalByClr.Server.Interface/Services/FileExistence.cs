/*
 * Result of IFsService.Exists, separating plain existence from existence that supports resume.
 */
namespace TotalByClr.Server.Interface
{
	public enum FileExistence
	{
		NotExists = 0,
		Exists = 1,
		ExistsSupportsResume = 2,
	}
}
