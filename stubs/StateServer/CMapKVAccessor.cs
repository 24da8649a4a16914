// Part of the in-process stand-in for the StateServer data grid (see Grid.cs): the native
// library's named map calls, answered from MapStore.
namespace Sydavan.Dotnet.Interop {
   using System;
   using System.Collections.Generic;
   using System.Diagnostics;
   using System.IO;
   using System.IO.MemoryMappedFiles;
   using System.Net;
   using Sydavan.Client;
   using Sydavan.Client.Common.StateServer;
   using Sydavan.Client.Concurrent;
   using Sydavan.StateServer;

   /// <summary>
   /// Named map calls on one partition of an app id, for the operation its key names (see the
   /// StateServerKey constructor for a partition). Requests and replies are framed with
   /// Structures:
   /// - 170 put: a key/value list; each entry is stored by the rule of its version (MapPartition.
   ///   Write), or removed when the list has NCSKVLIST_AVOID_UPDATE; rc is the result of the last.
   /// - 167 append: a key/value list whose values are added to their keys' values.
   /// - 171 get: an entry header and key give the entry header (the version as key id), key and
   ///   value, or the key id HSV_BAD_VERNO and no value; a key length of 0 gives the number of keys.
   /// - 172 and 168 key lists: a list header and, per key, an entry header (key id, value length)
   ///   and the key unless the request asks KVL_FLAG_OMIT_KEYS. For 168 the value length is that
   ///   of the key's values as ChunkDescriptor reads them.
   /// - 173 and 169 chunks: a buffer header and key ids give a buffer header with the exact
   ///   length and, per key still present, an entry header, the key and the value; for 169 the
   ///   values are laid out as ChunkDescriptor reads them, and a request for one key gets only the
   ///   values that fit in the requested length, starting at the value its hash id names.
   /// </summary>
   internal class CMapKVAccessor {

      /// <summary>
      /// The connections a client may open to one host.
      /// </summary>
      private const Int32 MaxServerConnections = 8;

      /// <summary>
      /// The shared memory replies not yet freed, by the key of their descriptor.
      /// </summary>
      private static readonly Dictionary<StateServerKey, MemoryMappedFile> _sharedReplies = new Dictionary<StateServerKey, MemoryMappedFile>();
      private static Int64 _lastSharedReply;

      private readonly StateServerKey _key;

      public CMapKVAccessor(StateServerKey key) {
         _key = key;
      }

      private Int32 Partition {
         get { return BitConverter.ToInt32(_key.ObjectId, 0); }
      }

      private Int32 Operation {
         get { return BitConverter.ToInt16(_key.ObjectId, 4); }
      }

#region Cluster

      /// <summary>
      /// The host of every partition, an IPv4 address as Utils.IPAddressFromUInt reads it: this
      /// host, 127.0.0.1, for all.
      /// </summary>
      public Int32[] GetPartMap() {
         Int32[] hosts = new Int32[NamedMapConstants.PART_DEF_MAXPART];
         for (Int32 i = 0; i < hosts.Length; i++) {
            hosts[i] = BitConverter.ToInt32(IPAddress.Loopback.GetAddressBytes(), 0);
         }
         return hosts;
      }

      public Int32 GetMaxSvrConn() {
         return MaxServerConnections;
      }

#endregion

#region Put

      public void Put(Byte[] bytes, Int32 offset, Int32 count, Int32 sizeOrVersion, Int32 nEntries, Int32 putFlags, ref Int32 rc, ref Int32 status) {
         MemoryStream chunk = new MemoryStream(bytes, offset, count, false);
         Structures.HSV_KVLIST_HDR list = new Structures.HSV_KVLIST_HDR();
         Structures.read_HSV_KVLIST_HDR(chunk, list);
         Boolean fixedValues = (list.flags & NamedMapConstants.KVL_FLAG_FIXED_VALLEN) != 0;
         Boolean remove = (list.flags & (Int32)HsvProtocol.Structures._hsv_kvlist_flags.NCSKVLIST_AVOID_UPDATE) != 0;
         MapPartition partition = MapStore.GetPartition(_key.AppId, Partition);
         status = 0;
         rc = NamedMapConstants.HSV_NULL_VERNO;
         lock (partition) {
            for (Int32 i = 0; i < list.nkeys; i++) {
               Int32 keylen, version, vallen;
               if (fixedValues) {
                  Structures.HSV_KVAL_FIXEDVAL_HDR entry = new Structures.HSV_KVAL_FIXEDVAL_HDR();
                  Structures.read_HSV_KVAL_FIXEDVAL_HDR(chunk, entry);
                  keylen = entry.keylen;
                  version = entry.key_id;
                  vallen = list.vallen;
               } else {
                  Structures.HSV_KVAL_HDR entry = new Structures.HSV_KVAL_HDR();
                  Structures.read_HSV_KVAL_HDR(chunk, entry);
                  keylen = entry.keylen;
                  version = entry.key_id;
                  vallen = entry.vallen;
               }
               Byte[] key = ReadBytes(chunk, keylen);
               Byte[] value = remove ? null : ReadBytes(chunk, vallen);
               switch (Operation) {
                  case NamedMapConstants.HSV_CM_PUTKVPS_OP:
                     rc = remove ? partition.Remove(key, version) : partition.Write(key, value, version);
                     break;
                  case NamedMapConstants.HSV_IS_KVPS:
                     rc = partition.Append(key, value);
                     break;
                  default:
                     rc = NamedMapConstants.SOSSLIB_PUT_FAILED;
                     return;
               }
            }
         }
      }

#endregion

#region Read

      public ReadResult Read(Byte[] request, Int32 length, Int32 flags, out Int32 resFlags) {
         resFlags = 0;
         MemoryStream requestStream = new MemoryStream(request, 0, length, false);
         MemoryStream reply = new MemoryStream();
         MapPartition partition = MapStore.GetPartition(_key.AppId, Partition);
         lock (partition) {
            switch (Operation) {
               case NamedMapConstants.HSV_CM_RDKVP_OP:
                  Get(partition, requestStream, reply);
                  break;
               case NamedMapConstants.HSV_CM_RDKYS_OP:
               case NamedMapConstants.HSV_RDKYS_OP:
                  ReadKeys(partition, requestStream, reply);
                  break;
               case NamedMapConstants.HSV_CM_RDKVPS_OP:
               case NamedMapConstants.HSV_RDKVP_OP:
                  ReadChunk(partition, requestStream, reply);
                  break;
               default:
                  return new ReadResult();
            }
         }
         return new ReadResult(StateServerResult.SUCCESS, reply.ToArray(), 0, false);
      }

      /// <summary>
      /// The reply of Read placed in a named shared memory file, and as the result's bytes the
      /// file's descriptor: a 40-byte native key whose bytes 8 to 11 hold this host's address,
      /// reversed, 12 the file's length, and 24 and 32 the two halves of the handle that names
      /// it. With SOSSLIB_READ_USE_MMFILE the file that mmfKey names is reused while the reply
      /// fits, so its descriptor stays the same.
      /// </summary>
      public ReadResult Read(Byte[] request, Int32 length, StateServerKey mmfKey, Int32 flags, out Int32 resFlags) {
         ReadResult result = Read(request, length, flags, out resFlags);
         if (result.Status != StateServerResult.SUCCESS) {
            return result;
         }
         Byte[] reply = result.Bytes;
         lock (_sharedReplies) {
            MemoryMappedFile file;
            if ((flags & NamedMapConstants.SOSSLIB_READ_USE_MMFILE) == 0 || !_sharedReplies.TryGetValue(mmfKey, out file)
               || BitConverter.ToInt64(mmfKey.ObjectId, 4) < reply.Length) {
               mmfKey = NewSharedReply(reply.Length, out file);
            }
            using (MemoryMappedViewStream view = file.CreateViewStream()) {
               view.Write(reply, 0, reply.Length);
            }
            Byte[] descriptor = new Byte[40];
            BitConverter.GetBytes(mmfKey.AppId).CopyTo(descriptor, 0);
            mmfKey.ObjectId.CopyTo(descriptor, 8);
            return new ReadResult(StateServerResult.SUCCESS, descriptor, 0, false);
         }
      }

      /// <summary>
      /// Frees the shared memory reply that this accessor's key describes.
      /// </summary>
      public DeleteResult Remove() {
         lock (_sharedReplies) {
            MemoryMappedFile file;
            if (!_sharedReplies.TryGetValue(_key, out file)) {
               return DeleteResult.ObjectNoExist;
            }
            _sharedReplies.Remove(_key);
            file.Dispose();
            return DeleteResult.Success;
         }
      }

      /// <summary>
      /// A new shared memory file of the given length, named by this process's id and the next
      /// handle; the key of its descriptor.
      /// </summary>
      private StateServerKey NewSharedReply(Int32 length, out MemoryMappedFile file) {
         Int64 processId = Process.GetCurrentProcess().Id;
         Int64 handle = ++_lastSharedReply;
         Byte[] descriptor = new Byte[40];
         BitConverter.GetBytes(_key.AppId).CopyTo(descriptor, 0);
         Byte[] address = IPAddress.Loopback.GetAddressBytes();
         Array.Reverse(address);
         address.CopyTo(descriptor, 8);
         BitConverter.GetBytes((Int64)length).CopyTo(descriptor, 12);
         BitConverter.GetBytes(processId).CopyTo(descriptor, 24);
         BitConverter.GetBytes(handle).CopyTo(descriptor, 32);
         file = MemoryMappedFile.CreateNew(String.Format("Global\\sydavan_{0:x}{1:x}", processId, handle), length);
         StateServerKey key = new StateServerKey(descriptor, true);
         _sharedReplies.Add(key, file);
         return key;
      }

      private static void Get(MapPartition partition, MemoryStream request, MemoryStream reply) {
         Structures.HSV_KVAL_HDR header = new Structures.HSV_KVAL_HDR();
         Structures.read_HSV_KVAL_HDR(request, header);
         if (header.keylen == 0) {
            Structures.putInt(reply, partition.Count);
            return;
         }
         Byte[] key = ReadBytes(request, header.keylen);
         MapEntry entry = partition.Find(key);
         if (entry == null) {
            Structures.write_HSV_KVAL_HDR(reply, key.Length, NamedMapConstants.HSV_BAD_VERNO, 0);
            reply.Write(key, 0, key.Length);
         } else {
            WriteEntry(reply, entry, entry.Version, entry.Values[0]);
         }
      }

      private void ReadKeys(MapPartition partition, MemoryStream request, MemoryStream reply) {
         Structures.HSV_KVLIST_HDR list = new Structures.HSV_KVLIST_HDR();
         Structures.read_HSV_KVLIST_HDR(request, list);
         Boolean omitKeys = (list.flags & NamedMapConstants.KVL_FLAG_OMIT_KEYS) != 0;
         Structures.write_HSV_KVLIST_HDR(reply, (Byte)list.flags, 0, partition.Count, 0);
         foreach (MapEntry entry in partition.Entries) {
            Int32 vallen = Operation == NamedMapConstants.HSV_RDKYS_OP ? ValuesLength(entry.Values) : entry.Values[0].Length;
            Structures.write_HSV_KVAL_HDR(reply, entry.Key.Length, entry.KeyId, vallen);
            if (!omitKeys) {
               reply.Write(entry.Key, 0, entry.Key.Length);
            }
         }
      }

      private void ReadChunk(MapPartition partition, MemoryStream request, MemoryStream reply) {
         Structures.HSV_BUF_HDR header = new Structures.HSV_BUF_HDR();
         Structures.read_HSV_BUF_HDR(request, header);
         Int32[] keyIds = new Int32[header.nkeys];
         for (Int32 i = 0; i < keyIds.Length; i++) {
            keyIds[i] = Structures.getInt(request);
         }

         reply.SetLength(Structures.sizeof_HSV_BUF_HDR);
         reply.Position = Structures.sizeof_HSV_BUF_HDR;
         Int32 entries = 0;
         Int32 nextValue = -1;
         foreach (Int32 keyId in keyIds) {
            MapEntry entry = partition.Find(keyId);
            if (entry == null) {
               continue;
            }
            entries++;
            if (Operation == NamedMapConstants.HSV_CM_RDKVPS_OP) {
               WriteEntry(reply, entry, entry.KeyId, entry.Values[0]);
               continue;
            }
            // Map output: all values, or for a single key those that fit, at least one.
            Int32 first = keyIds.Length == 1 && header.hash_id != -1 ? header.hash_id : 0;
            Int32 room = keyIds.Length == 1 ? header.buflen - Structures.sizeof_HSV_BUF_HDR - Structures.sizeof_HSV_KVAL_HDR - entry.Key.Length : Int32.MaxValue;
            Int32 end = first;
            for (Int32 length = 0; end < entry.Values.Count && (end == first || length + 4 + entry.Values[end].Length <= room); end++) {
               length += 4 + entry.Values[end].Length;
            }
            if (end < entry.Values.Count) {
               nextValue = end;
            }
            MemoryStream values = new MemoryStream();
            for (Int32 i = first; i < end; i++) {
               Structures.putInt(values, entry.Values[i].Length);
               values.Write(entry.Values[i], 0, entry.Values[i].Length);
            }
            WriteEntry(reply, entry, entry.KeyId, values.ToArray());
         }
         Int32 buflen = (Int32)reply.Length;
         reply.Position = 0;
         Structures.write_HSV_BUF_HDR(reply, 0, entries, buflen, nextValue);
      }

      private static void WriteEntry(MemoryStream reply, MapEntry entry, Int32 keyId, Byte[] value) {
         Structures.write_HSV_KVAL_HDR(reply, entry.Key.Length, keyId, value.Length);
         reply.Write(entry.Key, 0, entry.Key.Length);
         reply.Write(value, 0, value.Length);
      }

      /// <summary>
      /// The length of the values in the map output layout: each a 32-bit length and its bytes.
      /// </summary>
      private static Int32 ValuesLength(List<Byte[]> values) {
         Int32 length = 0;
         foreach (Byte[] value in values) {
            length += 4 + value.Length;
         }
         return length;
      }

      private static Byte[] ReadBytes(MemoryStream stream, Int32 count) {
         Byte[] bytes = new Byte[count];
         if (stream.Read(bytes, 0, count) != count) {
            throw new EndOfStreamException("The message ends inside a key or value.");
         }
         return bytes;
      }

#endregion

   }
}
