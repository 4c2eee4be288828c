using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Shared.Client;
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Cryptography;
using Stratus.LinuxClient.Config;
using Stratus.LinuxClient.Shared;
using Stratus.LinuxClient.Shared.Service;
using Xunit;
using Program = Stratus.LinuxClient.Program;

namespace Tests
{
    public class LinuxClientTests
    {
        [Fact]
        public void UserClientSignsInSendsChangedClaimsAndRemembersTheUser()
        {
            TestEnvironment.NewHome();
            using (var controller = new TestController())
            using (var driver = new TestDriver())
            {
                // Stored before RunClient starts, in the same settings the client is handed.
                new SettingsManager().StoreValue("deviceClaimsUpdateInterval", "300");
                var client = TestEnvironment.InBackground(() => Program.RunClient(new SettingsManager(), false, new ManualResetEvent(false)));
                using (var ui = UiClient.Unix())
                {
                    ui.SignIn(controller);
                    Assert.Equal(new[] {"intranet.example"}, driver.Tunnel.Routes);
                    // Polled, since claims carrying the script's output may be sent only after
                    // sign-in has finished.
                    TestEnvironment.Until(() => controller.ClaimsOf("alice").Any(c => (string) c["scripts"]?["probe.sh"] == "scripted"),
                        "claims with the script's output");
                }
                // Result waits for RunClient to return; once its UI has gone it must end with 0.
                Assert.Equal(0, client.Result);
                Assert.Equal("linux", (string) controller.ClaimsOf("alice")[0]["os"]["family"]);
                Assert.False(new SettingsManager().FirstStart);
                // Signing in must also leave the user's autostart entry in place.
                Assert.True(AutostartHelper.CheckAutostartExists());

                var again = TestEnvironment.InBackground(() => Program.RunClient(new SettingsManager(), false, new ManualResetEvent(false)));
                using (var ui = UiClient.Unix())
                {
                    ui.Action("SignedInStatusAction");
                    // A remembered user is signed in again without asking: the only named action
                    // this UI may see is the signed-in status.
                    Assert.DoesNotContain(ui.Seen, message => message["name"] != null && (string) message["name"] != "SignedInStatusAction");
                }
                Assert.Equal(0, again.Result);
            }

            TestEnvironment.NewHome();
            // The machine's ID file is shared by the whole system, so its bytes are put back in
            // the finally block whatever the assertion does.
            var machineId = File.ReadAllBytes("/etc/machine-id");
            try
            {
                // As on first boot: the device ID is a random one.
                File.WriteAllText("/etc/machine-id", "");
                Assert.True(Guid.TryParse(new SystemInfo().DeviceInfo.DeviceId, out _));
            }
            finally
            {
                File.WriteAllBytes("/etc/machine-id", machineId);
            }
        }

        [Fact]
        public void ServiceAppliesEachClientsRoutesAndWithdrawsThemOnDisconnect()
        {
            TestEnvironment.NewHome();
            var driver = new TestDriver();
            // Every local user's client connects to the root service.
            Assert.True(File.GetUnixFileMode(Program.DriverSocketPath).HasFlag(UnixFileMode.OtherWrite));
            // Two connections stand for two local users' clients.
            var connections = new UnixSocketClientFactory(Program.DriverSocketPath, 5);
            var first = connections.Create();
            using (var second = connections.Create())
            {
                first.Send("{\"routes\":[\"a.example\"]}");
                // Each client is answered with the union of all connected clients' routes, in the
                // order they connected: first "a.example", then "a.example", "b.example".
                Assert.Equal("{\"routes\":[\"a.example\"]}", first.Receive());
                second.Send("{\"routes\":[\"b.example\"]}");
                Assert.Equal("{\"routes\":[\"a.example\",\"b.example\"]}", second.Receive());
                // Disposed by hand, not by using, so that its routes are withdrawn while the
                // second client stays connected.
                first.Dispose();
                // Polled, because the withdrawal follows the disconnect rather than any request.
                TestEnvironment.Until(() => driver.Tunnel.Routes.SequenceEqual(new[] {"b.example"}), "the first client's routes withdrawn");
            }
            // Stopping the service must end with 0 and remove both its socket and its lock file.
            Assert.Equal(0, driver.Stop());
            Assert.False(File.Exists(Program.DriverSocketPath));
            Assert.False(File.Exists("/var/run/evsatix/evsatix.lock"));
        }

        [Fact]
        public void ServiceSignsInFromTheAdministratorFileAndReadsItAgainAfterAFailure()
        {
            TestEnvironment.NewHome();
            using (var controller = new TestController())
            {
                var admin = AdministratorFile(controller, "Username=alice\nPassword=wrong\n" +
                                                          $"TrustedCertificatePath={controller.Server.CertificatePath}\n");
                using (var driver = new TestDriver(admin))
                {
                    // With the wrong password the service gets 1.5 s to try; no route may be
                    // applied in that time.
                    Thread.Sleep(1500);
                    Assert.Empty(driver.Tunnel.Routes);
                    // The file is mended in place, without a restart, so the service must read it
                    // again on its own after the failure.
                    File.WriteAllText(admin, File.ReadAllText(admin).Replace("Password=wrong", "Password=secret"));
                    TestEnvironment.Until(() => driver.Tunnel.Routes.Contains("intranet.example"), "the routes after the file was mended");
                    // The service signs in with client type Background, and only once.
                    Assert.Equal("Background", (string) controller.ClaimsOf("alice").Single()["clientType"]);
                }
            }
        }

        [Fact]
        public void ServiceSignsTheChallengeWithItsCertificateOnceItTrustsTheController()
        {
            TestEnvironment.NewHome();
            using (var controller = new TestController())
            {
                var folder = Directory.CreateTempSubdirectory("certificates").FullName;
                var identity = Path.Combine(folder, "service.p12");
                using (var key = RSA.Create(2048))
                {
                    // Valid from a day ago to a day ahead, so the certificate is valid now even
                    // with some clock skew.
                    var request = new CertificateRequest("CN=evsatix-service", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    using (var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
                    {
                        File.WriteAllBytes(identity, certificate.Export(X509ContentType.Pkcs12, "pfx-secret"));
                        // The same certificate, as PEM, serves as a trust anchor that is not the
                        // controller's, so the controller cannot be trusted at first.
                        File.WriteAllText(Path.Combine(folder, "other.pem"), certificate.ExportCertificatePem());
                    }
                }
                var admin = AdministratorFile(controller, $"AuthenticationCertificatePath={identity}\nAuthenticationCertificatePassword=pfx-secret\n" +
                                                          $"TrustedCertificatePath={Path.Combine(folder, "other.pem")}\n");
                using (var driver = new TestDriver(admin))
                {
                    Thread.Sleep(1500);
                    // While the controller is untrusted the service must not send any claims for
                    // robot.
                    Assert.Empty(controller.ClaimsOf("robot"));
                    // Pointing the trust path at the controller's own certificate has to be picked
                    // up without a restart.
                    File.WriteAllText(admin, File.ReadAllText(admin).Replace(Path.Combine(folder, "other.pem"), controller.Server.CertificatePath));
                    TestEnvironment.Until(() => driver.Tunnel.Routes.Contains("build.example"), "the certificate user's routes");
                }
            }
        }

        [Fact]
        public void AdministratorFileIsReadBySectionAndKey()
        {
            var path = Path.Combine(TestEnvironment.Root, "admin-" + Guid.NewGuid().ToString("N") + ".conf");
            // Covers a comment line, a section name in another case, blanks around key and value,
            // a value holding '=', and a number that does not parse.
            File.WriteAllText(path, "; the administrator's file\n[credentials]\n username = alice \nPassword=a=b\n[Settings]\nRunScriptTimeout=soon\n");
            var file = new FileConfigurator(path);
            Assert.Equal("alice", file.Read(FileConfigurator.CredentialsSectionIdentifier, FileConfigurator.UsernameIdentifier));
            Assert.Equal("a=b", file.Read(FileConfigurator.CredentialsSectionIdentifier, FileConfigurator.PasswordIdentifier));
            Assert.Null(file.Read(FileConfigurator.SettingsSectionIdentifier, FileConfigurator.UsernameIdentifier));
            // "soon" is no number, so the default 42 is returned.
            Assert.Equal(42, file.ReadInt(FileConfigurator.SettingsSectionIdentifier, FileConfigurator.RunScriptTimeOutIdentifier, 42));

            var storage = new ServiceSecureStorage(new SettingsManager(), file);
            // No trust path set: no CA certificate.
            Assert.Null(storage.FetchCaCertificate("controller"));
            // A second [Credentials] header adds a trust path to a file that does not exist; still
            // no certificate.
            File.AppendAllText(path, $"[Credentials]\nTrustedCertificatePath={path}.missing\n");
            file.Reload();
            Assert.Null(storage.FetchCaCertificate("controller"));
            // Now the path names the configuration file itself, which is no certificate; still
            // null.
            File.AppendAllText(path, $"TrustedCertificatePath={path}\n");
            file.Reload();
            Assert.Null(storage.FetchCaCertificate("controller"));
        }

        [Fact]
        public void UpdateIsVerifiedCopiedUnderAFreeNameAndOfferedAsALink()
        {
            TestEnvironment.NewHome();
            using (var controller = new TestController())
            {
                var downloads = Directory.CreateTempSubdirectory("downloads").FullName + "/";
                // A different file already holds the name, so the copy must go under the next free
                // one, client-1.deb.
                File.WriteAllText(downloads + "client.deb", "an older package of another size");
                var ui = new ActionCenter(new BasicShortcutHandler(), ClientType.User);
                var temporary = Directory.CreateTempSubdirectory("update").FullName + "/";
                var logic = new LinuxVersionUpdateLogic(ui, temporary, downloads);
                logic.TriggerVersionUpdate(controller.OfferUpdate("client.deb"));

                TestEnvironment.Until(() => ui.PendingActions.Any(), "the update offer");
                var offer = Assert.IsType<NewClientUpdateAction>(ui.PendingActions.Single());
                Assert.Equal(("show-link", downloads + "client-1.deb"), (offer.UpdateState, offer.UpdateLink));
                // The offered copy must be byte for byte the file downloaded to the temporary
                // folder.
                Assert.Equal(File.ReadAllBytes(temporary + "client.deb"), File.ReadAllBytes(downloads + "client-1.deb"));
                Assert.True(ui.HasPendingVersionUpdate);

                // Cancelling removes the offer; confirming afterwards must offer the same link
                // again.
                ui.Cancel(offer.Id);
                Assert.Empty(ui.PendingActions);
                logic.ConfirmVersionUpdate();
                Assert.Equal(offer.UpdateLink, Assert.IsType<NewClientUpdateAction>(ui.PendingActions.Single()).UpdateLink);
                ui.Cancel(ui.PendingActions.Single().Id);

                var unsigned = Directory.CreateTempSubdirectory("update").FullName + "/";
                // An update signed by another signer: its temporary folder is deleted, nothing is
                // offered and nothing is copied to downloads.
                new LinuxVersionUpdateLogic(ui, unsigned, downloads).TriggerVersionUpdate(controller.OfferUpdate("bad.deb", otherSigner: true));
                TestEnvironment.Until(() => !Directory.Exists(unsigned), "the untrusted download deleted");
                Assert.Empty(ui.PendingActions);
                Assert.False(File.Exists(downloads + "bad.deb"));
            }
        }

        [Fact]
        public void SecureValuesAreMigratedFromTheLegacyFormatRenamedOrDropped()
        {
            TestEnvironment.NewHome();
            var settings = new SettingsManager();
            settings.SecureStore("cookie", "value");
            // The stored value must not be the plain text.
            Assert.NotEqual("value", settings.GetValue("cookie"));
            Assert.Equal("value", settings.SecureFetch("cookie"));

            // A value in the legacy format is still read, and is stored again so that
            // Crypto.Decrypt with the key's name opens it.
            settings.StoreValue("legacy", "hYTAdM/bjq7d+Wd38R0YxQ==");
            Assert.Equal("legacy value", settings.SecureFetch("legacy"));
            Assert.Equal("legacy value", Crypto.Decrypt(settings.GetValue("legacy"), "legacy"));

            // Base64 that does not decrypt gives null and is removed from the settings.
            settings.StoreValue("broken", Convert.ToBase64String(new byte[20]));
            Assert.Null(settings.SecureFetch("broken"));
            Assert.Null(settings.GetValue("broken"));
            // A value that is not base64 gives null too, but is left in the settings as it was.
            settings.StoreValue("unreadable", "not base64!");
            Assert.Null(settings.SecureFetch("unreadable"));
            Assert.Equal("not base64!", settings.GetValue("unreadable"));

            // The prefix "cook" is replaced by "biscu": "cookie" becomes "biscuie".
            settings.RenameSecureKeys("cook", "biscu");
            Assert.Null(settings.GetValue("cookie"));
            Assert.Equal("value", settings.SecureFetch("biscuie"));
            // The value is encrypted anew for its new name; decrypting it under the old name must
            // fail.
            Assert.Throws<CryptographicException>(() => Crypto.Decrypt(settings.GetValue("biscuie"), "cookie"));
        }

        [Fact]
        public void SettingsFilesKeepStoredValuesOverDefaultsAndResetAnInvalidControllerUrl()
        {
            TestEnvironment.NewHome();
            var defaults = new Dictionary<string, string> {{"LogLevel", "Info"}};
            var file = new UserSettings(defaults);
            file.Open();
            Assert.Equal("Info", file.GetValue("LogLevel"));
            file.SetValue("LogLevel", "Debug");
            file.SetValue("ControllerUrl", "not a url");
            var reopened = new UserSettings(defaults);
            reopened.Open();
            Assert.Equal("Debug", reopened.GetValue("LogLevel"));
            // Removing a stored value gives null, not the default "Info".
            reopened.RemoveValue("LogLevel");
            Assert.Null(reopened.GetValue("LogLevel"));

            // "not a url" is refused, and the stored controller URL is reset to an empty string.
            Assert.Null(new SettingsManager().ControllerUrl);
            var after = new UserSettings();
            after.Open();
            Assert.Equal("", after.GetValue("ControllerUrl"));
            // A host without a scheme is refused as well.
            after.SetValue("ControllerUrl", "controller.example");
            Assert.Null(new SettingsManager().ControllerUrl);
        }

        private static string AdministratorFile(TestController controller, string credentials)
        {
            var path = Path.Combine(TestEnvironment.Root, "admin-" + Guid.NewGuid().ToString("N") + ".conf");
            // Every administrator file has both sections; the credentials passed in must end with
            // a newline.
            File.WriteAllText(path, $"[Credentials]\nControllerUrl={controller.Address}\n{credentials}[Settings]\nRunScriptTimeout=2000\n");
            return path;
        }
    }
}
