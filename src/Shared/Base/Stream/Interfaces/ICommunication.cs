using System;

namespace Shared.Base.Stream.Interfaces
{
    /// <summary>
    /// A byte stream; Read returns 0 once the peer has closed.
    /// </summary>
    public interface ICommunication : IDisposable
    {
        int Read(byte[] buffer, int offset, int count);

        void Write(byte[] buffer, int offset, int count);
    }

    /// <summary>
    /// Whole text messages; Receive blocks and returns null once the peer has closed.
    /// </summary>
    public interface ITextMessageCommunication : IDisposable
    {
        void Send(string message);

        string Receive();
    }
}
