using System;
using System.IO;

namespace Sydavan.Client.Concurrent
{
    /// <summary>
    /// The headers that frame named map requests and replies. Every header is a row of 32-bit
    /// little-endian integers; a read or write starts at the stream's position and moves it past
    /// exactly sizeof_ the header.
    /// </summary>
    internal class Structures
    {
        /// <summary>Flags, hash table size, number of keys, fixed value length.</summary>
        public const int sizeof_HSV_KVLIST_HDR = 16;
        /// <summary>A field that is always 0, number of keys, buffer length, hash id (cookie).</summary>
        public const int sizeof_HSV_BUF_HDR = 16;
        /// <summary>Key length, key id (a version in requests and single gets), value length.</summary>
        public const int sizeof_HSV_KVAL_HDR = 12;
        /// <summary>Key length, key id; the value length is the one in the list header.</summary>
        public const int sizeof_HSV_KVAL_FIXEDVAL_HDR = 8;

        protected Structures()
        {
        }

        /// <summary>
        /// Heads a key/value list or a key list; vallen above 0 means every value has that length.
        /// </summary>
        internal class HSV_KVLIST_HDR
        {
            public int flags;
            public int nkeys;
            public int vallen;
        }

        /// <summary>
        /// Heads a key/value chunk request and its reply.
        /// </summary>
        internal class HSV_BUF_HDR
        {
            public int hash_id;
            public int nkeys;
            public int buflen;
        }

        internal class HSV_KVAL_HDR
        {
            public int keylen;
            public int key_id;
            public int vallen;
        }

        internal class HSV_KVAL_FIXEDVAL_HDR
        {
            public int keylen;
            public int key_id;
        }

        #region Read

        public static void read_HSV_KVLIST_HDR(MemoryStream ms, HSV_KVLIST_HDR hdr)
        {
            hdr.flags = getInt(ms);
            getInt(ms); // hash table size
            hdr.nkeys = getInt(ms);
            hdr.vallen = getInt(ms);
        }

        public static void read_HSV_BUF_HDR(MemoryStream ms, HSV_BUF_HDR hdr)
        {
            getInt(ms);
            hdr.nkeys = getInt(ms);
            hdr.buflen = getInt(ms);
            hdr.hash_id = getInt(ms);
        }

        public static void read_HSV_KVAL_HDR(MemoryStream ms, HSV_KVAL_HDR hdr)
        {
            hdr.keylen = getInt(ms);
            hdr.key_id = getInt(ms);
            hdr.vallen = getInt(ms);
        }

        public static void read_HSV_KVAL_FIXEDVAL_HDR(MemoryStream ms, HSV_KVAL_FIXEDVAL_HDR hdr)
        {
            hdr.keylen = getInt(ms);
            hdr.key_id = getInt(ms);
        }

        /// <summary>
        /// Reads one 32-bit integer; a stream that ends first is a malformed message.
        /// </summary>
        public static int getInt(MemoryStream ms)
        {
            byte[] bytes = new byte[4];
            if (ms.Read(bytes, 0, 4) != 4)
            {
                throw new EndOfStreamException("The message ends inside a header.");
            }
            return BitConverter.ToInt32(bytes, 0);
        }

        #endregion

        #region Write

        public static void write_HSV_KVLIST_HDR(MemoryStream ms, byte flags, int hashTableSize, int nkeys, int vallen)
        {
            putInt(ms, flags);
            putInt(ms, hashTableSize);
            putInt(ms, nkeys);
            putInt(ms, vallen);
        }

        public static void write_HSV_BUF_HDR(MemoryStream ms, int reserved, int nkeys, int buflen, int cookie)
        {
            putInt(ms, reserved);
            putInt(ms, nkeys);
            putInt(ms, buflen);
            putInt(ms, cookie);
        }

        public static void write_HSV_KVAL_HDR(MemoryStream ms, int keylen, int version, int vallen)
        {
            putInt(ms, keylen);
            putInt(ms, version);
            putInt(ms, vallen);
        }

        public static void write_HSV_KVAL_FIXEDVAL_HDR(MemoryStream ms, int keylen, int version)
        {
            putInt(ms, keylen);
            putInt(ms, version);
        }

        public static void putInt(MemoryStream ms, int value)
        {
            ms.Write(BitConverter.GetBytes(value), 0, 4);
        }

        #endregion
    }
}
