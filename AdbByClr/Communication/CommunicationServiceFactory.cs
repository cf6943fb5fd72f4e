/*
 * Hands out one shared ICommunicationService for the whole process. It is built on the first
 * request around the shared buffer pool service.
 */
using System;

using AdbByClr.BufferPoolService;

namespace AdbByClr.Communication {
    public static class CommunicationServiceFactory {
        /// <summary>
        /// Passing true makes the Lazy thread-safe, so concurrent first calls still run
        /// CreateInstance once and all receive the same instance.
        /// </summary>
        private static readonly Lazy<ICommunicationService> service =
            new Lazy<ICommunicationService>(CreateInstance, true);

        public static ICommunicationService CreateService() {
            return service.Value;
        }

        private static ICommunicationService CreateInstance() {
            return new CommunicationService(BuffersPoolServiceServiceFactory.CreateService(), null);
        }
    }
}
