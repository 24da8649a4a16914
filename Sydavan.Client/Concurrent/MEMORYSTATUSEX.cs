using System.Runtime.InteropServices;

namespace Sydavan.Client.Concurrent
{
    /// <summary>
    /// The memory figures Utils.GlobalMemoryStatusEx fills in, laid out as the system call
    /// expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;

        public MEMORYSTATUSEX()
        {
            this.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
        }
    }
}
