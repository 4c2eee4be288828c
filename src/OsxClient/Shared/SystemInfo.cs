/*
 * Collects device and OS facts for the device-claims system on macOS from several sources. IOKit
 * supplies the hardware platform UUID, sysctl reads kernel properties, and sw_vers and defaults
 * run through ConsoleExecutor. CoreGraphics gives idle time, and the runtime gives architecture
 * and locale. OsInformation and DeviceInfo build new objects on every access, so each read reruns
 * the IOKit lookup and the sw_vers processes. GetOSVersionWithoutBuildNo is public and static
 * because AslLog also uses it to choose between the ASL and unified log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Foundation;
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility;
using Shared.Utility.Version;
using Version = System.Version;

namespace Stratus.OsxClient.Shared
{
    public class SystemInfo: ISystemInformationProvider
    {
        private const string IOKitLibrary = "/System/Library/Frameworks/IOKit.framework/IOKit";

        [DllImport(IOKitLibrary, EntryPoint = "IOServiceGetMatchingService")]
        extern static uint IOServiceGetMatchingService(uint masterPort, nint matching);

        [DllImport(IOKitLibrary, EntryPoint = "IOServiceMatching")]
        extern static nint IOServiceMatching(string s);

        [DllImport(IOKitLibrary, EntryPoint = "IORegistryEntryCreateCFProperty")]
        extern static nint IORegistryEntryCreateCFProperty(uint entry, nint key, nint allocator, uint options);

        [DllImport(IOKitLibrary, EntryPoint = "IOObjectRelease")]
        extern static int IOObjectRelease(uint o);
        
        [DllImport("/usr/lib/libSystem.dylib")]
        internal static extern int sysctlbyname(
            [MarshalAs(UnmanagedType.LPStr)] string property, IntPtr output, IntPtr oldLen, IntPtr newp,
            uint newlen);
        
        [DllImport("/usr/lib/libSystem.dylib")]
        internal static extern int sysctl(
            [MarshalAs(UnmanagedType.LPArray)] int[] name, uint namelen, out uint oldp, ref int oldlenp, IntPtr newp,
            uint newlen);
        
        /// <summary>
        /// The architecture is the OS's, e.g. "x64" or "arm64".
        /// </summary>
        public Os OsInformation => 
            new Os(ReadableOSName(), 
                "osx", 
                GetOSVersion(),
                "desktop", 
                RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(), 
                DeviceInfo.MachineName,
                null);

        /// <summary>
        /// DeviceId is the IOPlatformUUID read from IOKit, or an empty string when it cannot be
        /// read.
        /// </summary>
        public DeviceInfo DeviceInfo =>
            new DeviceInfo
            {
                DeviceId = GetPlatformUuid(),
                MachineName = Environment.MachineName,
                Platform = "desktop.macos.all"
            };

        /// <summary>
        /// Always reports admin rights without checking the current user.
        /// </summary>
        public bool IsAdmin()
        {
            return true;
        }

        public string GetClientVersion()
        {
            return ApplicationVersion.Current().Version;
        }

        public string GetLocale()
        {
            // Uses the culture the OS was installed with, not the current thread's, and lowercases
            // it, e.g. "en-US" becomes "en-us".
            return CultureInfo.InstalledUICulture.Name.ToLower();
        }

        public bool IsFirewallEnabled()
        {
            // Runs the defaults tool. "1" is on for specific services, "2" blocks all incoming
            // connections; any other output reads as disabled.
            var globalState = ConsoleExecutor.Execute("defaults", 
                "read /Library/Preferences/com.apple.alf globalstate");
            return globalState == "1" || globalState == "2";
        }

        public int SystemIdleTime
        {
            get
            {
                const CoreGraphics.CGEventSourceStateID state = CoreGraphics.CGEventSourceStateID.CombinedSession;
                // Casting ~0 to CGEventType means any input event type, so the result is seconds
                // since the last input event of any kind. The unchecked allows that constant
                // conversion, and the cast to int drops the fraction.
                return (int)CoreGraphics.CGEventSource.GetSecondsSinceLastEventType(state, unchecked((CoreGraphics.CGEventType)~0));
            }
        }

        public ComparableList MacAddresses
        {
            get
            {
                return DeviceClaimCollector.GetMacAddresses();
            }
        }

        public ComparableDictionary GetCustomSystemInformation()
        {
            return new ComparableDictionary(new Dictionary<string, object>());
        }


        /// <summary>
        /// The platform expert handle is released after the property read. Releasing it earlier
        /// would leave the registry entry invalid. The created property is released once read.
        /// </summary>
        static string GetPlatformUuid()
        {
            var platformUuid = string.Empty;
            // Master port 0 selects the default port. IOServiceMatching builds the dictionary that
            // selects the platform expert device, and a result of 0 means no service matched.
            var platformExpert = IOServiceGetMatchingService(0, IOServiceMatching("IOPlatformExpertDevice"));
            if (platformExpert != 0)
            {
                var key = (NSString)"IOPlatformUUID";
                // IntPtr.Zero as allocator selects the default allocator. A zero result means the
                // property is missing, and the UUID then stays empty.
                var platformUuidAsCFString = IORegistryEntryCreateCFProperty(platformExpert, key.Handle, IntPtr.Zero, 0);
                if (platformUuidAsCFString != IntPtr.Zero)
                {
                    platformUuid = NSString.FromHandle(platformUuidAsCFString, true);
                }

                IOObjectRelease(platformExpert);
            }
            return platformUuid;
        }

        /// <summary>
        /// Calls sysctlbyname twice. The first call, with a null output buffer, writes only the
        /// needed length into sizePtr. The second fills a buffer of that length, which is read back
        /// as a NUL-terminated ANSI string.
        /// </summary>
        static string GetSystemProperty(string property)
        {
            var sizePtr = Marshal.AllocHGlobal(4);
            sysctlbyname(property, IntPtr.Zero, sizePtr, IntPtr.Zero, 0);
            var value = Marshal.AllocHGlobal(Marshal.ReadInt32(sizePtr));
            sysctlbyname(property, value, sizePtr, IntPtr.Zero, 0);
            return Marshal.PtrToStringAnsi(value);
        }

        static string GetOSType()
        {
            return GetSystemProperty("kern.ostype");
        }

        public static string GetOSVersionWithoutBuildNo()
        {
            return ConsoleExecutor.Execute("sw_vers", "-productVersion");
        }
        
        /// <summary>
        /// Appends the build number as a fourth dotted part, e.g. product "13.4" and build "22F66"
        /// give "13.4.22F66".
        /// </summary>
        public static string GetOSVersion()
        {
            var productVersion = GetOSVersionWithoutBuildNo();
            var buildVersion = ConsoleExecutor.Execute("sw_vers", "-buildVersion");
            return $"{productVersion}.{buildVersion}";
        }

        static string GetHardwareModel()
        {
            return GetSystemProperty("hw.model");
        }


        static string ReadableOSName()
        {
            // System.Version needs at least major and minor parts, so an empty or single-number
            // output from sw_vers throws here.
            var productVersion = new Version(GetOSVersionWithoutBuildNo());

            //https://developer.apple.com/library/archive/documentation/DeviceInformation/Reference/iOSDeviceCompatibility/SoftwareCompatibility/SoftwareCompatibility.html
            if (productVersion >= new Version("10.15"))
            {
                // Every version from 10.15 on, including 11 and later, is named by its number,
                // e.g. "macOS 12.6". sw_vers runs a second time to build this string.
                return $"macOS {GetOSVersionWithoutBuildNo()}";
            }
            if (productVersion >= new Version("10.14"))
            {
                return "macOS Mojave";
            }
            if (productVersion >= new Version("10.13"))
            {
                return "macOS High Sierra";
            }
            if (productVersion >= new Version("10.12"))
            {
                return "macOS Sierra";
            }
            if (productVersion >= new Version("10.11"))
            {
                return "OS X El Capitan";
            }
            if (productVersion >= new Version("10.10"))
            {
                return "OS X Yosemite";
            }
            if (productVersion >= new Version("10.9"))
            {
                return "OS X Mavericks";
            }
            if (productVersion >= new Version("10.8"))
            {
                return "OS X Mountain Lion";
            }
            // Any version below 10.8 falls through to this label.
            return "OS X Unsupported";
        }
    }
}
