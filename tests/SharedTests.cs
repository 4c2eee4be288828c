using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Xunit;

namespace Tests
{
    public class SharedTests
    {
        [Fact]
        public void LinesAreFramedAcrossReadsAndCharacterBoundaries()
        {
            // ö takes two bytes in UTF-8, so the string is 25 bytes long. Its line ends are \n,
            // \r\n and a bare \n that makes an empty line.
            var bytes = Encoding.UTF8.GetBytes("hello\nwörld\r\n\nunfinished");
            // The chunks are 3, 5, 4 and 13 bytes. The second read ends on the first byte of ö and
            // the third starts on its second byte, so decoding must carry partial characters and
            // partial lines across reads.
            var stream = new ChunkedStream(bytes.Take(3), bytes.Skip(3).Take(5), bytes.Skip(8).Take(4), bytes.Skip(12));
            var lines = new TextLineStreamToMessageCommunication(stream);
            Assert.Equal("hello", lines.Receive());
            Assert.Equal("wörld", lines.Receive());
            Assert.Equal("", lines.Receive());
            // Trailing text without a newline is never returned as a line; end of stream gives
            // null.
            Assert.Null(lines.Receive());
            lines.Send("ä");
            // Send ends a line with \n alone, not \r\n.
            Assert.Equal(Encoding.UTF8.GetBytes("ä\n"), stream.Written);
        }

        [Fact]
        public void LiveAppAnswersAndCancelsPendingActionsAndIgnoresWhatNamesNone()
        {
            var shortcuts = new BasicShortcutHandler();
            var signedOut = false;
            shortcuts.Register("signOut", () => signedOut = true);
            var center = new ActionCenter(shortcuts, ClientType.User);
            var credentials = new CredentialsRequest("controller");
            center.RequestNewInput(credentials);
            var quit = false;
            center.OnQuit += () => quit = true;

            var ui = new QueueCommunication();
            var handler = new LiveAppHandler(center, true, false);
            Assert.NotNull(handler.CreateLiveApp(ui));
            // Only one live app is served at a time; a second connection while the first is open
            // gets null.
            Assert.Null(handler.CreateLiveApp(new QueueCommunication()));
            Assert.Equal("hello", (string) ui.Next()["type"]);
            // A request raised before the UI connected is sent right after hello.
            Assert.Equal(credentials.Id, (int) ui.Next()["id"]);

            var error = new ErrorMessage("failed");
            var cancelled = false;
            error.OnCancel += () => cancelled = true;
            center.RequestNewInput(error);
            Assert.Equal("failed", (string) ui.Next()["data"]["Message"]);

            // Bad JSON and an answer for an unknown id do not end the session, since the
            // credentials answer after them still settles.
            ui.Incoming.Add("this is not JSON");
            ui.Incoming.Add("{\"type\":\"answer\",\"id\":99,\"data\":{}}");
            ui.Incoming.Add($"{{\"type\":\"answer\",\"id\":{credentials.Id},\"data\":{{\"username\":\"alice\",\"password\":\"secret\",\"controller\":\"elsewhere\"}}}}");
            Assert.True(credentials.Settled.WaitOne(5000));
            // The controller in the answer is not taken over; it keeps the value the request held.
            Assert.Equal(("alice", "secret", "controller"), (credentials.Username, credentials.Password, credentials.Controller));
            Assert.Equal(JObject.FromObject(new {type = "remove", id = credentials.Id}), ui.Next());

            ui.Incoming.Add($"{{\"type\":\"cancel\",\"id\":{error.Id}}}");
            ui.Incoming.Add("{\"type\":\"shortcut\",\"name\":\"signOut\"}");
            // The shortcut goes last, so once it has run, the cancel before it has been handled
            // too.
            TestEnvironment.Until(() => signedOut, "the shortcut");
            Assert.True(cancelled && !error.Answered);
            Assert.Empty(center.PendingActions);

            // Completing Incoming makes Receive return null, which ends the live app and raises
            // OnQuit.
            ui.Incoming.CompleteAdding();
            TestEnvironment.Until(() => quit, "the quit event");
        }

        [Fact]
        public void ClaimsDifferWhenANestedValueChanges()
        {
            ComparableDictionary Claims(string process) => new ComparableDictionary
            {
                ["os"] = new ComparableDictionary {["name"] = "Debian"},
                ["processes"] = new ComparableList(new[] {"init", process}),
                ["idleTime"] = 3
            };
            Assert.Equal(Claims("sshd"), Claims("sshd"));
            Assert.Equal(Claims("sshd").GetHashCode(), Claims("sshd").GetHashCode());
            // Only one list element one level down differs, so equality must compare nested
            // values.
            Assert.NotEqual(Claims("sshd"), Claims("cron"));
        }

        private class ChunkedStream : ICommunication
        {
            private readonly Queue<byte[]> _chunks;

            public ChunkedStream(params IEnumerable<byte>[] chunks) => _chunks = new Queue<byte[]>(chunks.Select(c => c.ToArray()));

            public List<byte> Written { get; } = new List<byte>();

            /// <summary>
            /// Each read hands back one whole chunk whatever count asks, so the reader sees the
            /// chosen boundaries. CopyTo throws if the buffer lacks room for a chunk, 13 bytes at
            /// most here.
            /// </summary>
            public int Read(byte[] buffer, int offset, int count)
            {
                if (_chunks.Count == 0)
                {
                    return 0;
                }
                var chunk = _chunks.Dequeue();
                chunk.CopyTo(buffer, offset);
                return chunk.Length;
            }

            public void Write(byte[] buffer, int offset, int count) => Written.AddRange(buffer.Skip(offset).Take(count));

            public void Dispose()
            {
            }
        }

        private class QueueCommunication : ITextMessageCommunication
        {
            private readonly BlockingCollection<string> _sent = new BlockingCollection<string>();

            public BlockingCollection<string> Incoming { get; } = new BlockingCollection<string>();

            /// <summary>
            /// Waits up to 5 s for what the handler sent; null on timeout.
            /// </summary>
            public JObject Next() => _sent.TryTake(out var message, 5000) ? JObject.Parse(message) : null;

            public void Send(string message) => _sent.Add(message);

            /// <summary>
            /// -1 waits without limit. The result is null only once Incoming is completed and
            /// empty, which the reader takes as the connection closing.
            /// </summary>
            public string Receive() => Incoming.TryTake(out var message, -1) ? message : null;

            public void Dispose()
            {
            }
        }
    }
}
