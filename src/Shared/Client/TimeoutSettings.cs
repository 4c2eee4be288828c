namespace Shared.Client
{
    /// <summary>
    /// Connection, request and download timeouts are in seconds; the rest in milliseconds.
    /// </summary>
    public class TimeoutSettings
    {
        /// <summary>
        /// A new instance on every read: connect 25 s, request 10 s, download 100 s, script run 5
        /// s, 5 s between retries, and claims updated every 300000 ms, which is five minutes.
        /// </summary>
        public static TimeoutSettings DefaultTimeouts => new TimeoutSettings(25, 10, 100, 5000, 5000, 300000);

        public TimeoutSettings(int connectionTimeout, int requestTimeout, int downloadTimeout, int runScriptTimeout,
            int retryInterval, int deviceClaimsUpdateInterval)
        {
            ConnectionTimeout = connectionTimeout;
            RequestTimeout = requestTimeout;
            DownloadTimeout = downloadTimeout;
            RunScriptTimeout = runScriptTimeout;
            RetryInterval = retryInterval;
            DeviceClaimsUpdateInterval = deviceClaimsUpdateInterval;
        }

        public int ConnectionTimeout { get; }
        public int RequestTimeout { get; }
        public int DownloadTimeout { get; }
        public int RunScriptTimeout { get; }
        public int RetryInterval { get; }
        public int DeviceClaimsUpdateInterval { get; }
    }

    public enum ClientType
    {
        User,
        Background
    }
}
