// Stand-in for the parts of Apple's Foundation framework that the macOS client calls, so that it
// runs on Linux. NSUserDefaults keeps each bundle's defaults in a JSON file under
// $HOME/Library/Preferences, the file the `defaults` stand-in reads too.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Foundation
{
    public enum NSStringEncoding
    {
        UTF8 = 4
    }

    public class NSData
    {
        private NSData(byte[] bytes)
        {
            Bytes = bytes;
        }

        public byte[] Bytes { get; }

        public static NSData FromArray(byte[] bytes) => new NSData(bytes);

        public static NSData FromString(string value) => new NSData(Encoding.UTF8.GetBytes(value));
    }

    public class NSString
    {
        private readonly string _value;
        private nint _handle;

        public NSString(string value)
        {
            _value = value;
        }

        /// <summary>
        /// A native UTF-8 copy of the string, kept for the object's lifetime.
        /// </summary>
        public nint Handle => _handle != 0 ? _handle : _handle = Marshal.StringToCoTaskMemUTF8(_value);

        public static explicit operator NSString(string value) => new NSString(value);

        public static implicit operator string(NSString value) => value?._value;

        public static string FromHandle(nint handle) => Marshal.PtrToStringUTF8(handle);

        /// <summary>
        /// An owned handle is a native string that the caller created; it is freed once read.
        /// </summary>
        public static string FromHandle(nint handle, bool owns)
        {
            var value = FromHandle(handle);
            if (owns)
            {
                Marshal.FreeCoTaskMem(handle);
            }
            return value;
        }

        /// <summary>
        /// The encoding argument is ignored and bytes are always decoded as UTF-8, invalid ones
        /// becoming U+FFFD; Foundation decodes by the encoding given and returns null for data it
        /// cannot decode.
        /// </summary>
        public static NSString FromData(NSData data, NSStringEncoding encoding) => new NSString(Encoding.UTF8.GetString(data.Bytes));

        public override string ToString() => _value;

        ~NSString()
        {
            Marshal.FreeCoTaskMem(_handle);
        }
    }

    public class NSBundle
    {
        public static NSBundle MainBundle { get; } = new NSBundle();

        public string BundleIdentifier => Assembly.GetEntryAssembly()?.GetName().Name ?? "unknown";
    }

    public class NSUserDefaults
    {
        private static readonly object Lock = new object();

        public static NSUserDefaults StandardUserDefaults => new NSUserDefaults();

        private static string PathOf(string domain) =>
            Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/", "Library", "Preferences", domain + ".json");

        private static string DomainPath => PathOf(NSBundle.MainBundle.BundleIdentifier);

        private static JObject Load()
        {
            lock (Lock)
            {
                return File.Exists(DomainPath) ? JObject.Parse(File.ReadAllText(DomainPath)) : new JObject();
            }
        }

        private static void Change(Action<JObject> change)
        {
            lock (Lock)
            {
                var values = Load();
                change(values);
                Directory.CreateDirectory(Path.GetDirectoryName(DomainPath));
                File.WriteAllText(DomainPath, values.ToString());
            }
        }

        public string StringForKey(string key) => Load()[key] is JValue {Type: JTokenType.String} value ? (string) value : null;

        public nint IntForKey(string key) => Load()[key] is JValue value && long.TryParse(value.ToString(), out var number) ? (nint) number : 0;

        public bool BoolForKey(string key) => Load()[key] is JValue value && (value.Type == JTokenType.Boolean ? (bool) value : value.ToString() == "1");

        public void SetString(string value, string key) => Change(values => values[key] = value);

        public void SetBool(bool value, string key) => Change(values => values[key] = value);

        public void RemoveObject(string key) => Change(values => values.Remove(key));

        public bool Synchronize() => true;

        public void RemovePersistentDomain(string domainName)
        {
            lock (Lock)
            {
                File.Delete(PathOf(domainName));
            }
        }
    }
}
