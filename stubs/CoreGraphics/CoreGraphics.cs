// Stand-in for the part of Apple's CoreGraphics framework that the macOS client calls: the idle
// time comes from the libshim stand-in (stubs/native/shim.c).
using System.Runtime.InteropServices;

namespace CoreGraphics
{
    public enum CGEventSourceStateID
    {
        CombinedSession = 0
    }

    public enum CGEventType : uint
    {
        Null = 0
    }

    public static class CGEventSource
    {
        [DllImport("shim")]
        private static extern int shim_get_system_idle_time();

        public static double GetSecondsSinceLastEventType(CGEventSourceStateID state, CGEventType eventType)
        {
            return shim_get_system_idle_time();
        }
    }
}
