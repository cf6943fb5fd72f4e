/*
 * Callback handed to IFsService.Initialize for reporting progress between a source and target
 * name.
 */
using System;

namespace TotalByClr.Server.Interface
{
    public delegate Boolean ProgressCallback(String sourceName, String targetName, Int32 percentDone);
}
