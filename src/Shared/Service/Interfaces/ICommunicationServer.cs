using System;
using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces
{
    public interface ITextCommunicationFactory
    {
        ITextMessageCommunication Create();
    }

    public delegate void ConnectionOpenDelegate(ICommunication communication);

    public interface ICommunicationServer : IDisposable
    {
        event ConnectionOpenDelegate OnConnectionOpen;

        void Start();
    }

    public interface IServiceServerCommunicationFactory
    {
        /// <summary>
        /// DriverService relies on the default and attaches OnConnectionOpen only after Create
        /// returns.
        /// </summary>
        ICommunicationServer Create(bool start = true);
    }
}
