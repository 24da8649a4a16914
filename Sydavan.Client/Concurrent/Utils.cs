using System;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;

namespace Sydavan.Client.Concurrent
{
    /// <summary>
    /// Helpers shared by the named map and MapReduce code.
    /// </summary>
    internal static class Utils
    {
        /// <summary>
        /// Verbose tracing of parallel operations; configured by the switch's name in app.config.
        /// </summary>
        internal static TraceSwitch traceLevel = new TraceSwitch("sydavanTraceLevel", "Tracing of named map operations");

        /// <summary>
        /// Milliseconds since 1 January 1970 UTC.
        /// </summary>
        public static long CurrentTimeMillis()
        {
            return (DateTime.UtcNow.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks) / TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// Prepares the grid client library for named map calls. The grid stand-in is in-process
        /// and needs no preparing.
        /// </summary>
        public static void Sosslib_init()
        {
        }

        /// <summary>
        /// Creates an object of the type by its parameterless constructor, such as a serializer
        /// whose type travelled with an invocation.
        /// </summary>
        public static object Instantiate(Type type)
        {
            return Activator.CreateInstance(type);
        }

        /// <summary>
        /// The IPv4 address whose four bytes, in network order, are the integer's bytes in memory
        /// order; this is how the partition map gives hosts.
        /// </summary>
        public static IPAddress IPAddressFromUInt(int address)
        {
            return new IPAddress(BitConverter.GetBytes(address));
        }

        public static string GetLocalHostName()
        {
            return Dns.GetHostName();
        }

        /// <summary>
        /// Fills in the physical memory figures; false where the system call is not available.
        /// </summary>
        public static bool GlobalMemoryStatusEx(MEMORYSTATUSEX memoryStatus)
        {
            try
            {
                return NativeGlobalMemoryStatusEx(memoryStatus);
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }

        [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool NativeGlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX memoryStatus);
    }
}
