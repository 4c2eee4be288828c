using System;

namespace Shared.Client.Service
{
    /// <summary>
    /// Accepts UI connections once started.
    /// </summary>
    public interface IServiceListener : IDisposable
    {
        void Start();

        void Dispose(bool killConnections);
    }

    public interface IServiceListenerFactory
    {
        IServiceListener CreateServiceListener();
    }
}
