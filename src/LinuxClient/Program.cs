using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Mono.Unix.Native;
using Shared.Client;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Interfaces;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Debug.Interfaces;
using Shared.FIDO2;
using Shared.Service;
using Stratus.LinuxClient.Resources;
using Stratus.LinuxClient.Shared;
using Stratus.LinuxClient.Shared.Service;
using Tunnel;

namespace Stratus.LinuxClient
{
    /// <summary>
    /// "LinuxClient [--websocket]" runs the user's client; "LinuxClient --service [admin file]"
    /// (root) runs the driver daemon and, when the administrator file names a controller, the
    /// headless client. Both stop on SIGINT or SIGTERM.
    /// </summary>
    public static class Program
    {
        public const string DriverSocketPath = "/var/run/evsatix/evsatix.sock";
        public const string DefaultAdminFile = "/etc/evsatix/admin.conf";

        public static int Main(string[] args)
        {
            var service = args.Length > 0 && args[0] == "--service";
            if (service ? args.Length > 2 : args.Any(arg => arg != "--websocket"))
            {
                Console.Error.WriteLine("usage: LinuxClient [--websocket] | LinuxClient --service [admin file]");
                return 1;
            }

            var settings = new SettingsManager();
            SetupLog(settings);
            var stop = new ManualResetEvent(false);
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, context => Stop(context, stop)))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => Stop(context, stop)))
            {
                return service
                    ? RunService(settings, args.Length > 1 ? args[1] : DefaultAdminFile, new TunnelDevice(), stop)
                    : RunClient(settings, args.Contains("--websocket"), stop);
            }
        }

        private static void Stop(PosixSignalContext context, EventWaitHandle stop)
        {
            context.Cancel = true;
            stop.Set();
        }

        private static void SetupLog(SettingsManager settings)
        {
            var targets = new List<ILogTarget>();
            if (settings.IsLogToConsole)
            {
                targets.Add(new ConsoleLog(true));
            }
            if (settings.IsLogToFile)
            {
                targets.Add(new FileLog(Path.Combine(Constants.DataDir ?? Path.Combine(Constants.HomeDir, ".local", "share"), "evsatixsdp-service", "log"), "log"));
            }
            if (settings.IsLogToSyslog)
            {
                targets.Add(new SyslogLog());
            }
            Log.Logger = new CompositeLogger(targets.ToArray());
            Log.Level = settings.LogLevel;
        }

        /// <summary>
        /// The user's client; it ends when its UI disconnects (Unix socket) or stop is set.
        /// </summary>
        public static int RunClient(SettingsManager settings, bool websocket, WaitHandle stop)
        {
            if (settings.FirstStart)
            {
                settings.AutoStart = true;
                settings.FirstStart = false;
            }

            var ui = new ActionCenter(new BasicShortcutHandler(), ClientType.User);
            var configuration = Configuration(settings, new SecureStorage(settings, global::Shared.Client.Resources.Resources.ApplicationName));
            var updateLogic = new LinuxVersionUpdateLogic(ui, settings.InstallerDownloadTemporaryPath, settings.InstallerDownloadDestinationPath);
            var driver = new UnixSocketClientFactory(DriverSocketPath, settings.TimeoutSettings.ConnectionTimeout);
            var logicFactory = new LogicFactory(configuration, driver, ui, updateLogic, ClientType.User, false);
            IServiceListenerFactory listener = websocket
                ? new LocalServiceListenerFactory(Constants.UiPort, false, ui)
                : new UnixSocketServiceListenerFactory($"/tmp/evsatix.service.{Syscall.getuid()}.sock", true, ui);
            RunApp(new App(logicFactory, listener), stop);
            return 0;
        }

        /// <summary>
        /// The driver daemon on DriverSocketPath programming the device, with the headless client
        /// when the administrator file names a controller, until stop is set.
        /// </summary>
        public static int RunService(SettingsManager settings, string adminFile, IVpnDevice device, WaitHandle stop)
        {
            using (new DriverService(new ServerSocketCommunicationFactory(), device))
            {
                Log.Info($"Driver listening on {DriverSocketPath}");
                var logicFactory = ServiceLogic(settings, adminFile);
                if (logicFactory == null)
                {
                    stop.WaitOne();
                    Log.Info("Service stopped");
                }
                else
                {
                    RunApp(new App(logicFactory, null), stop);
                }
            }
            return 0;
        }

        private static LogicFactory ServiceLogic(SettingsManager settings, string adminFile)
        {
            var fileConfigurator = new FileConfigurator(adminFile);
            var serviceSettings = new ServiceSettingsManager(fileConfigurator);
            if (serviceSettings.ControllerUrl == null)
            {
                Log.Info($"{adminFile} names no controller: running as driver only");
                return null;
            }
            var configuration = Configuration(serviceSettings, new ServiceSecureStorage(settings, fileConfigurator));
            var driver = new UnixSocketClientFactory(DriverSocketPath, serviceSettings.TimeoutSettings.ConnectionTimeout);
            return new LogicFactory(configuration, driver, new ActionCenter(new BasicShortcutHandler(), ClientType.Background),
                new NullVersionUpdateLogic(), ClientType.Background, true);
        }

        private static AppConfiguration Configuration(ISettingsManager settings, ISecureStorage secureStorage)
        {
            return new AppConfiguration(settings, secureStorage)
            {
                SystemInformationProvider = new SystemInfo(),
                DemandClaimProvider = new OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandler(settings),
                FIDO2Communication = new FIDO2OverUSBCommunication()
            };
        }

        private static void RunApp(App app, WaitHandle stop)
        {
            var onStop = ThreadPool.RegisterWaitForSingleObject(stop, (state, timedOut) => app.Dispose(), null, Timeout.Infinite, true);
            try
            {
                app.RunUntilExit();
            }
            finally
            {
                onStop.Unregister(null);
                app.Dispose();
            }
            Log.Info("Service stopped");
        }
    }
}
