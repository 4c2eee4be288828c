using System;
using System.IO;
using Mono.Unix.Native;
using Shared.Client;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Proxy;
using Stratus.OsxClient.Proxy;
using Stratus.OsxClient.Shared;

namespace Stratus.OsxClient.Application
{
    /// <summary>
    /// Proxy mode sends traffic through a local proxy and never installs updates.
    /// </summary>
    public class ProxyApplication : MacOSApplication
    {
        private readonly ProxyOptions _proxyOptions;

        public ProxyApplication(ProxyOptions options)
        {
            _proxyOptions = options;
        }

        public override void SetupLog()
        {
            Log.Logger = new CompositeLogger(
                new ConsoleLog(true),
                new AslLog(),
                // The "lite" file prefix keeps these logs apart from the full client's "log" files.
                new FileLog(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".evsatixsdp", "log"), "lite")
            );
        }

        public override int Run()
        {
            var secureStorage = new SecureStorage();

            var ui = new ActionCenter(new BasicShortcutHandler(), ClientType.Background);
            // The null update logic means the update check below cannot return 99 in this mode.
            var updatesLogic = new NullVersionUpdateLogic();

            var proxyAutoConfig = new MacOSProxyAutoConfig();
            var vpnDevice = new ProxyVpnDevice(proxyAutoConfig, "localhost", 3128, 3198, 10);
            var driver = new ProxyVpnDriver(vpnDevice);

            var configuration = new AppConfiguration(_settingsManager, secureStorage)
            {
                SystemInformationProvider = new SystemInfo(),
                DemandClaimProvider = new OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandlerOsx(_settingsManager),
                FIDO2Communication = new FIDO2OverUSBCommunication()
            };
            var logicFactory = LogicFactory.Proxy(configuration, driver, ui, updatesLogic);
            // This socket path is the same as the full client's, so both modes cannot listen for
            // the same user at once.
            var unixSocketPath = $"/tmp/evsatix.service.{Syscall.getuid()}.sock";

            if (updatesLogic.HasPendingVersionUpdate() && updatesLogic.StartUpdating())
            {
                return 99;
            }
            var serviceFactory = new UnixSocketServiceListenerFactory(unixSocketPath, true, ui);
            using (var app = new App(logicFactory, serviceFactory))
            {
                Console.CancelKeyPress += (sender, eventArgs) =>
                {
                    app.Dispose();
                };
                app.RunUntilExit();
            }

            Log.Info("Service stopped");
            
            return 0;
        }
    }
}
