using System.Collections.Generic;
using System.Text;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream
{
    /// <summary>
    /// One UTF-8 message per '\n'-terminated line. Send may be called from several threads;
    /// Receive from one at a time.
    /// </summary>
    public class TextLineStreamToMessageCommunication : ITextMessageCommunication
    {
        private readonly ICommunication _communication;
        private readonly object _sendLock = new object();
        private readonly List<byte> _pending = new List<byte>();
        private readonly byte[] _buffer = new byte[4096];
        private int _scanned;

        public TextLineStreamToMessageCommunication(ICommunication communication)
        {
            _communication = communication;
        }

        public void Send(string message)
        {
            var data = Encoding.UTF8.GetBytes(message + "\n");
            lock (_sendLock)
            {
                _communication.Write(data, 0, data.Length);
            }
        }

        public string Receive()
        {
            while (true)
            {
                var end = _pending.IndexOf((byte) '\n', _scanned);
                if (end >= 0)
                {
                    var line = Encoding.UTF8.GetString(_pending.GetRange(0, end).ToArray()).TrimEnd('\r');
                    _pending.RemoveRange(0, end + 1);
                    _scanned = 0;
                    return line;
                }
                _scanned = _pending.Count;

                var read = _communication.Read(_buffer, 0, _buffer.Length);
                if (read <= 0)
                {
                    return null;
                }
                for (var i = 0; i < read; i++)
                {
                    _pending.Add(_buffer[i]);
                }
            }
        }

        public void Dispose()
        {
            _communication.Dispose();
        }
    }
}
