using System;
using System.Runtime.InteropServices;
using Shared.Debug;
using Shared.Debug.Interfaces;


namespace Stratus.OsxClient.Shared
{
	/// <summary>
	/// Writes to the unified log on 10.12 and later. On older systems it writes through ASL.
	/// </summary>
	public class AslLog : ILogTarget
	{
		private const string SystemLibrary = "/usr/lib/system/libsystem_asl.dylib";

		private const string CustomLogLibrary = "eldemex_apple_log";

		private const string APP_NAME = "client_daemon";

		/// <summary>
		/// Applications that connect via the client lib use this ID as the application identifier.
		/// </summary>
		private const string APP_IDENTIFIER = "com.eldemex.evsatix.sdp";

		#region ASL defined keys

		/// <summary>
		/// set to "-1" to allow non-root users to read the log
		/// </summary>
		private const string ASL_KEY_READ_UID = "ReadUID";

		/// <summary>
		/// log message
		/// </summary>
		private const string ASL_KEY_MESSAGE = "Message";

		/// <summary>
		/// sender address
		/// </summary>
		private const string ASL_KEY_SENDER = "Sender";

		/// <summary>
		/// time in seconds since the Epoch
		/// </summary>
		private const string ASL_KEY_TIME = "Time";

		#endregion

		public enum MessageOption
		{
			/// <summary>
			/// Log message
			/// </summary>
			ASL_TYPE_MSG = 0,
            
			/// <summary>
			/// Query
			/// </summary>
			ASL_TYPE_QUERY = 1
		};

		[Flags]
		public enum Option
		{
			/// <summary>
			/// Log to stderr as well as the system log.
			/// </summary>
			Stderr = 0x1,

			/// <summary>
			/// Open connection immediately (normally connection is opened when first message is logged)
			/// </summary>
			NoDelay = 0x2,

			/// <summary>
			/// Do not send log messages to the syslog server.
			/// </summary>
			NoRemote = 0x4
		}

		public enum Level
		{
			ASL_LEVEL_EMERG = 0,
			ASL_LEVEL_ALERT = 1,
			ASL_LEVEL_CRIT = 2,
			ASL_LEVEL_ERR = 3,
			ASL_LEVEL_WARNING = 4,
			ASL_LEVEL_NOTICE = 5,
			ASL_LEVEL_INFO = 6,
			ASL_LEVEL_DEBUG = 7
		}

		public enum QueryOption
		{
			ASL_QUERY_OP_EQUAL = 1
		}
        
        private readonly bool _useUniversalLog;

		readonly IntPtr _handle;

		readonly IntPtr _message;

        public AslLog()
        {
            // Universal Logger was added in MacOS 10.12 and ASL Logger was removed from MacOs 10.15 Catalina
            // https://en.wikipedia.org/wiki/MacOS_High_Sierra#macOS_10.12_(Darwin_16)

            // Actually the ASL API has been deprecated since Mac OS 10.13
            // Very old docs https://developer.apple.com/library/archive/documentation/MacOSX/Conceptual/BPSystemStartup/Chapters/LoggingErrorsAndWarnings.html#//apple_ref/doc/uid/TP40016633-CH4-SW13
            // Old doc with ASL functions https://developer.apple.com/library/archive/documentation/Darwin/Conceptual/KernelProgramming/BSD_Facilities/BSD_Facilities.html#//apple_ref/doc/uid/TP30000905-CH211-BABHGEAB
            // Today's doc pointing os_log usage https://developer.apple.com/library/archive/documentation/Darwin/Conceptual/KernelProgramming/ASL/ASL.html#//apple_ref/doc/uid/TP30000905-CH215-TPXREF101

            var osVersion = new Version(SystemInfo.GetOSVersionWithoutBuildNo());
            // On 10.12 and later _handle and _message stay zero and are never used.
            _useUniversalLog = osVersion >= new Version("10.12");
            
            if (!_useUniversalLog)
            {
                _handle = asl_open(APP_NAME, APP_IDENTIFIER, Option.NoDelay);
                _message = asl_new((uint)MessageOption.ASL_TYPE_MSG);
                // A read UID of -1 lets non-root users read these messages.
                asl_set(_message, ASL_KEY_READ_UID, "-1");
            }
        }
        
		[DllImport(SystemLibrary)]
		static extern int asl_log(IntPtr handle, IntPtr msgHandle, int level, string format);

		[DllImport(SystemLibrary)]
		static extern int asl_log_message(int level, string format);

		[DllImport(SystemLibrary)]
		static extern IntPtr asl_open(string ident, string facility, Option options);

		[DllImport(SystemLibrary)]
		static extern IntPtr asl_new(uint type);

		[DllImport(SystemLibrary)]
		static extern int asl_set(IntPtr handle, string key, string value);

		#region ILogTarget implementation

		/// <summary>
		/// Locking keeps calls on the shared ASL handle and message from overlapping.
		/// </summary>
		public void Log(DateTime time, LogLevel level, string output)
		{
			lock (this)
			{
                if (!_useUniversalLog)
                {
                    // The text is passed as a printf format, so "%" is doubled to print literally.
                    // The ASL level is always 5, notice, whatever the level asked for.
                    asl_log(_handle, _message, (int)Level.ASL_LEVEL_NOTICE, output?.Replace("%", "%%"));
                } else
                {
                    unified_log((int)level, output);
                }
			}
		}

		#endregion

        [DllImport(CustomLogLibrary)]
        static extern void unified_log(int level, string message);
    }
}
