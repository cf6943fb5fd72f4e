/*
 * Hint passed to IFsService.PutFile about an existing target; defaults to None.
 */
namespace TotalByClr.Server.Interface
{
    public enum FileExistenceHint
    {
        None = 0,
        ExistsSameCase = 1,
        ExistsDifferentCase = 2,
    }
}
