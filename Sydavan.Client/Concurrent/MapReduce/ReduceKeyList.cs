/*
 * Loads the keys and values of one reduce partition through the base key list. When sorting is on,
 * it orders the keys by deserializing and comparing them in the last consumed chunk. Sorting
 * permutes only _keyOrder, whose entries index _keyOffsets, the byte position of each key in that
 * buffer. Keys must implement IComparable<TKey>, and any deserialization failure is rethrown as a
 * StateServerException with a serialization error code.
 */
using System;
using System.IO;

namespace Sydavan.Client.Concurrent.MapReduce
{
    /// <summary>
    /// Extension of a KeyList object to store all reduce keys and values
    /// </summary>
    internal class ReduceKeyList<TKey, TValue> : KeyList<TKey, TValue>
    {
        private bool _enableSorting;
        private CustomSerializer<TKey> _keyDeserializer;

        /// <summary>
        /// The second base argument is the inverse of sorting.
        /// </summary>
        public ReduceKeyList(bool enableSorting, bool useMemoryMappedFile, ChunkBuffer memoryMappedFile,
                            CustomSerializer<TKey> keyDeserializer) :
                            base(NamedMapConstants.HSV_RDKYS_OP, !enableSorting, useMemoryMappedFile, memoryMappedFile)
        {
            _enableSorting = enableSorting;
            _keyDeserializer = keyDeserializer;
        }

        public override ChunkBuffer Initialize(int partitionNumber, uint appId)
        {
            ChunkBuffer consumedChunk = base.Initialize(partitionNumber, appId);

            // Skipped when there are no keys or no chunk was consumed, which leaves _keyOrder
            // untouched.
            if (true == _enableSorting && this.GetNumberOfKeys() > 0 && null != consumedChunk)
            {
                // Sort the list of keys after reading the last chunk, if sorting
                // is set to true.
                Sort(consumedChunk.Buffer);
            }
            
            return consumedChunk;
        }

        /// <summary>
        /// Sort the list of keys
        /// </summary>
        private void Sort(MemoryStream buffer)
        {
            // One stream serves both key reads in every comparison, which is why its Position is
            // set before each Deserialize.
            ByteBufferInputStream bufferInputStream = new ByteBufferInputStream(buffer);

            // Only the index array is permuted. Each comparison deserializes both keys afresh, so
            // sorting n keys costs about n log n pairs of deserializations.
            Array.Sort(_keyOrder, (o1, o2) =>
            {
                TKey key1;
                TKey key2;
                try
                {
                    bufferInputStream.InnerMemoryStream.Position = _keyOffsets[o1];
                    key1 = _keyDeserializer.Deserialize(bufferInputStream.InnerMemoryStream);
                    bufferInputStream.InnerMemoryStream.Position = _keyOffsets[o2];
                    key2 = _keyDeserializer.Deserialize(bufferInputStream.InnerMemoryStream);
                }
                catch (System.Runtime.Serialization.SerializationException se)
                {
                    throw new StateServerException(null, (int)SYDAVANErrorCode.SERIALIZATION_ERROR,
                        null, String.Format("An error occurred while deserializing a key; " +
                        "position in stream: {0}", bufferInputStream.InnerMemoryStream.Position), se);
                }
                catch (ArgumentNullException ae)
                {
                    throw new StateServerException(null, (int)SYDAVANErrorCode.SERIALIZATION_ERROR,
                        null, "Cannot deserialize a key, the stream was null", ae);
                }
                catch (Exception e)
                {
                    throw new StateServerException(null, (int)SYDAVANErrorCode.SERIALIZATION_ERROR,
                        null, String.Format("Cannot deserialize a key; position in stream: {0}", bufferInputStream.InnerMemoryStream.Position), e);
                }

                // The test is on the runtime value of key1, so a null key1 is reported as not
                // implementing IComparable<TKey>.
                if (key1 is IComparable<TKey>)
                {
                    return (key1 as IComparable<TKey>).CompareTo(key2);
                }
                else
                {
                    throw new MapReduceException(
                        String.Format("Cannot sort the list of keys, the key type (TKey={0}) does not implement IComparable<TKey> ",
                            typeof(TKey).Name), null);
                }
            });
        }
    }
}
