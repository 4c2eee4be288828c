using CommandLine;

namespace Stratus.OsxClient.Application
{
    [Verb("client", HelpText = "Runs the client daemon (the default).")]
    public class ClientOptions
    {
        [Option("import-keychain", HelpText = "Stores the keychain items given on standard input as a JSON array of {account, value, comment, description}, then exits.")]
        public bool ImportKeychain { get; set; }

        [Option("websocket", HelpText = "Serves the UI over WebSocket on 127.0.0.1:29000 instead of the user's Unix socket.")]
        public bool Websocket { get; set; }
    }

    [Verb("proxy", HelpText = "Runs the client in proxy mode: routed hosts are reached through a local HTTP proxy.")]
    public class ProxyOptions
    {
    }
}
