namespace AdbByClr.BufferPoolService
{
    using System;

    public static class BuffersPoolServiceServiceFactory
    {
        private static readonly Lazy<IBufferPoolService> service = new Lazy<IBufferPoolService>(() => new BuffersPoolService(), true);

        public static IBufferPoolService CreateService()
        {
            return service.Value;
        }
    }
}
