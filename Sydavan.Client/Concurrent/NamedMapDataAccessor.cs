/*
 * Reads the entries for a key list from the server through CMapKVAccessor. When the caller's
 * buffer is backed by a memory mapped file, the server is asked to return the result through a
 * mapped file. The buffer then either switches to the file the reply names or reuses its current
 * mapping. Otherwise a plain read fills the result directly.
 */
using Sydavan.Dotnet.Interop;
using System;

namespace Sydavan.Client.Concurrent
{
    internal class NamedMapDataAccessor
    {
        public ReadResult ReadData(StateServerKey stateServerKey, byte[] klistBytes, int klistLength, out int resFlags)
        {
            // With a null buffer the memory mapped branch is never taken, so this overload always
            // does a plain read.
            ChunkBuffer responseBuffer = null;
            return this.ReadData(stateServerKey, klistBytes, klistLength, ref responseBuffer, out resFlags);
        }

        public ReadResult ReadData(StateServerKey stateServerKey, byte[] klistBytes, int klistLength, ref ChunkBuffer responseBuffer, out int resFlags)
        {
            int flags = 0;
            resFlags = 0;
            ReadResult readResult = new ReadResult();
            StateServerKey? mmfKey = null;
            if (responseBuffer != null && responseBuffer.IsMemoryMappedFile())
            {
                // This flag asks for the reply through a mapped file. The second flag is added
                // only when the buffer already holds a descriptor, so the server can write into
                // that same file.
                flags |= NamedMapConstants.SOSSLIB_READ_RETURN_MMFILE;
                if (responseBuffer.IsMemoryMappedFileInitialized())
                {
                    mmfKey = responseBuffer.MemoryMappedFileDescriptor;
                    if (mmfKey != null)
                    {
                        flags |= NamedMapConstants.SOSSLIB_READ_USE_MMFILE;
                    }
                }
                else
                {
                    // An uninitialized buffer has no descriptor yet, so an empty key is sent.
                    mmfKey = new StateServerKey();
                }
                CMapKVAccessor cmKVAccessor = new CMapKVAccessor(stateServerKey);
                readResult = cmKVAccessor.Read(klistBytes, klistLength, mmfKey.Value, flags, out resFlags);
                // On an error the server's result, and on an empty reply an empty ReadResult, is
                // returned, and the buffer keeps its current mapping.
                if (readResult.Status != StateServerResult.NO_ERROR)
                {
                    return readResult;
                }
                else if (readResult.Bytes.Length == 0)
                {
                    return new ReadResult(); // Return empty bytes
                }
                // On success the reply bytes describe the mapped file the server used.
                StateServerKey newCreatedMmfKey = new StateServerKey(readResult.Bytes, true);
                // The buffer is remapped when it had no mapping or the server named a different
                // file. The old mapping is released first.
                if (!responseBuffer.IsMemoryMappedFileInitialized() || (responseBuffer.IsMemoryMappedFileInitialized() && !(mmfKey.Equals(newCreatedMmfKey))))
                {
                    responseBuffer.DeallocateMMF();
                    System.IO.MemoryStream newCreatedMMFileStream;
                    try
                    {
                        newCreatedMMFileStream = MemoryMappedFileAccessor.GetMemoryStream(readResult.Bytes);
                    }
                    catch (Exception e)
                    {
                        throw new StateServerException(null, (int)sydavan_return.SOSSLIB_CANNOT_OPEN_FILE, null, "Cannot access a shared memory mapped file", e);
                    }
                    responseBuffer.InitializeMemoryMappedFile(newCreatedMmfKey, newCreatedMMFileStream, MemoryMappedFileAccessor.GetFileHomeAddress(readResult.Bytes)); // Creating a new MMFile
                }
                else
                {
                    // For the same file only the stream over it is refreshed.
                    responseBuffer.SetBuffer(MemoryMappedFileAccessor.GetMemoryStream(readResult.Bytes)); // Use the existing MMFile instance
                }
            }
            else
            {
                CMapKVAccessor cmKVAccessor = new CMapKVAccessor(stateServerKey);
                // Passes zero flags, so the data comes back in the reply bytes.
                readResult = cmKVAccessor.Read(klistBytes, klistLength, 0, out resFlags);
            }
            return readResult;
        }
    }
}
