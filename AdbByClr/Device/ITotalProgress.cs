/*
 * Progress reporter that can also be told the total amount of work.
 */
namespace AdbByClr.Device
{
    using System;

    public interface ITotalProgress<T> : IProgress<T>
    {
        void SetTotalWork(int totalWork);
    }
}
