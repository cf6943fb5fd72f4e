/*
 * Callback handed to IFsService.Initialize for prompts, with a ref returnText and its maximum
 * length.
 */
using System;

namespace TotalByClr.Server.Interface
{
    public delegate Boolean RequestCallback(RequestType requestType, String title, String text, ref String returnText, Int32 returnTextMaxLength);
}
