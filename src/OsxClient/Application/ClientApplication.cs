using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Mono.Unix.Native;
using Shared.Client;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Interfaces;
using Shared.Client.Service;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Service.Interfaces;
using Stratus.OsxClient.Shared;

namespace Stratus.OsxClient.Application
{
    public class ClientApplication : MacOSApplication
    {
        private readonly ClientOptions _clientOptions;

        public ClientApplication(ClientOptions options)
        {
            _clientOptions = options;
        }

        public override void SetupLog()
        {
            Log.Logger = new CompositeLogger(
                new ConsoleLog(true),
                new AslLog(),
                new FileLog(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".evsatixsdp", "log"), "log")
            );
        }
        
        /// <summary>
        /// Reads all of standard input as UTF-8, drops blank lines, trims the rest and joins them
        /// with no separator, so a JSON array split over lines is rebuilt. Always returns 0,
        /// whatever the import outcome.
        /// </summary>
        private int ImportKeychain(SecureStorage secureStorage)
        {
            var data = new List<string>();
            Console.InputEncoding = Encoding.UTF8;
            using (var stream = new StreamReader(Console.OpenStandardInput(), Console.InputEncoding))
            {
                string line;
                do
                {
                    var b = new StringBuilder();
                    // ReadLine returns null at end of input; Append(null) adds nothing, so the
                    // last pass adds no entry.
                    line = stream.ReadLine();
                    b.Append(line);
                    if (b.ToString().Trim() != "")
                        data.Add(b.ToString().Trim());
                } while (line != null);
            }

            // Lines are joined with no separator, so any string value that spans lines loses its
            // line breaks and surrounding spaces.
            var result = string.Join("", data.ToArray());
            secureStorage.ImportItems(result);
            return 0;
        }

        public override int Run()
        {
            var secureStorage = new SecureStorage();

            // In import mode the process exits right after the import and no service is started.
            if (_clientOptions.ImportKeychain)
            {
                return ImportKeychain(secureStorage);
            }
            
            var uiService = new ActionCenter(new BasicShortcutHandler(), ClientType.User);

            var updateLogic = new MacVersionUpdateLogic(_settingsManager,
                uiService, 
                _settingsManager.InstallerDownloadTemporaryPath, 
                _settingsManager.InstallerDownloadDestinationPath);

            var configuration = new AppConfiguration(_settingsManager, secureStorage)
            {
                SystemInformationProvider = new SystemInfo(),
                DemandClaimProvider = new OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandlerOsx(_settingsManager),
                FIDO2Communication = new FIDO2OverUSBCommunication()
            };

            var driverFactory = new UnixSocketClientFactory("/var/run/.evsatix.driver.socket", _settingsManager.TimeoutSettings.ConnectionTimeout);
            var logicFactory = new LogicFactory(configuration, driverFactory, uiService, updateLogic, ClientType.User, false);
            // The uid in the path gives each user a separate socket.
            var unixSocketPath = $"/tmp/evsatix.service.{Syscall.getuid()}.sock";

            // Exit code 99 tells the launcher that an update has started and the service did not
            // run.
            if (updateLogic.HasPendingVersionUpdate() && updateLogic.StartUpdating())
            {
                return 99;
            }

            IServiceListenerFactory service;
            if (!_clientOptions.Websocket)
            {
                service = new UnixSocketServiceListenerFactory(unixSocketPath, true, uiService);
            }
            else
            {
                // The websocket option swaps the per-user socket for a local listener on port
                // 29000.
                service = new LocalServiceListenerFactory(29000, false, uiService);
            }

            using (var app = new App(logicFactory, service))
            {
                // Ctrl+C disposes the app, which is expected to end RunUntilExit; a second Dispose
                // then runs when the using block exits.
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
