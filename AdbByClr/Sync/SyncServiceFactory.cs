/*
 * Lazily builds one shared SyncService from the communication service, a new FileSystem and the
 * buffer pool service, and returns it either as ISyncService or as
 * ISyncFileOperationsSupportService. Both methods guard the same field with the same lock, so
 * whichever runs first creates the object and later calls to either method get that same instance.
 */
namespace AdbByClr.Sync
{
    using AdbByClr.BufferPoolService;
    using AdbByClr.Communication;
    using AdbByClr.FileSystem;
    using AdbByClr.Logging;

    public static class SyncServiceFactory
    {
        private static ISyncService singleton;
        private static readonly object singletonLock = new object();

        public static ISyncService CreateService(ILogger logger = null)
        {
            if (singleton == null)
            {
                lock (singletonLock)
                {
                    // Rechecked under the lock so two threads that both saw null in the outer
                    // check do not each create a service.
                    if (singleton == null)
                    {
                        singleton = new SyncService(
                            CommunicationServiceFactory.CreateService(),
                            new FileSystem(),
                            BuffersPoolServiceServiceFactory.CreateService());
                    }
                }
            }

            return singleton;
        }

        /// <summary>
        /// Creates an ISyncFileOperationsSupportService service
        /// This service is used to manage the channel that will be used to perform the FILE SYNC operations
        /// </summary>
        public static ISyncFileOperationsSupportService CreateSyncFileOperationsSupportService(ILogger logger = null)
        {
            if (singleton == null)
            {
                lock (singletonLock)
                {
                    if (singleton == null)
                    {
                        singleton = new SyncService(
                            CommunicationServiceFactory.CreateService(),
                            new FileSystem(),
                            BuffersPoolServiceServiceFactory.CreateService());
                    }
                }
            }

            // Direct cast: throws InvalidCastException if the shared object does not implement
            // this interface.
            return (ISyncFileOperationsSupportService)singleton;
        }
    }
}
