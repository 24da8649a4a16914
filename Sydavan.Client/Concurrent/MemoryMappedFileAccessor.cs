/*
 * Copies a named shared-memory region, located through a descriptor byte array, into a new
 * in-process MemoryStream. The descriptor holds an IPv4 address in bytes 8 to 11 in reverse order,
 * a length at offset 12, and two handle halves at offsets 24 and 32. The two halves are rendered
 * as lowercase hex and appended to a name prefix to form the region's name. Each call opens the
 * region, reads it into a fresh byte array and disposes it, so the stream returned does not
 * reference the mapping.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.IO;

namespace Sydavan.Client.Concurrent
{
    /// <summary>
    /// This class reads a memory mapped file whose descriptor is supplied.
    /// Only files on the local host are supported: the file is opened and its memory is served from there.
    /// </summary>
    internal class MemoryMappedFileAccessor
    {
        private static object _lock = new object();

        /// <summary>
        /// For example, descriptor bytes 8 to 11 holding 1, 0, 0, 127 give 127.0.0.1.
        /// </summary>
        public static IPAddress GetFileHomeAddress(byte[] descriptor)
        {
            byte[] byteaddr = new byte[4 /*ipv4*/];
            byteaddr[0] = descriptor[11];
            byteaddr[1] = descriptor[10];
            byteaddr[2] = descriptor[9];
            byteaddr[3] = descriptor[8];

            return new IPAddress(byteaddr);
        }

        public static MemoryStream GetMemoryStream(byte[] descriptor)
        {
            MemoryStream ms = null;
            byte[] buffer = null;

            using (MemoryStream descMs = new MemoryStream(descriptor))
            {
                byte[] longBytes = new byte[sizeof(long)];
                descMs.Position = 12; //file contigious length
                descMs.Read(longBytes, 0, sizeof(long));
                // BitConverter uses the machine's byte order.
                long alignedLength = BitConverter.ToInt64(longBytes, 0);

                descMs.Position = 24;
                descMs.Read(longBytes, 0, sizeof(long));
                long unixHandleHi = BitConverter.ToInt64(longBytes, 0);

                descMs.Position = 32;
                descMs.Read(longBytes, 0, sizeof(long));
                long unixHandleLo = BitConverter.ToInt64(longBytes, 0);

                // The "X" format has no width, so leading zeros are dropped. For example, halves
                // 0x1A and 0x2B give the prefix followed by "1a2b".
                string shmoArea = string.Format("{0}{1}{2}", NamedMapConstants.MMFNamePrefix, unixHandleHi.ToString("X").ToLower(), unixHandleLo.ToString("X").ToLower());

                //Support for only LocalHost for now
                MemoryMappedFile mmf = MemoryMappedFile.OpenExisting(shmoArea, MemoryMappedFileRights.FullControl);

                buffer = new byte[alignedLength];
                using (MemoryMappedViewStream stream = mmf.CreateViewStream())
                {
                    BinaryReader reader = new BinaryReader(stream);
                    // A single Read call, with the length cast to int.
                    reader.Read(buffer, 0, (int)alignedLength);
                }
                mmf.Dispose();

                ms = new MemoryStream(buffer);
            }

            return ms;
        }
    }
}
