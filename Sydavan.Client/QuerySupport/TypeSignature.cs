/*
 * Builds a SHA-256 signature from a sequence of types and properties with their index priorities,
 * or wraps a signature already in byte form. While the signature is being built, Add calls append
 * pipe-separated text to a StringBuilder. The first ToByteArray call hashes that text, caches the
 * bytes and drops the builder, after which further Add calls throw. Equals compares the hashes
 * byte by byte, hashing unfinished signatures on the fly. One static hash instance is shared by
 * all signatures, and each use of it is locked.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Sydavan.Client.QuerySupport
{
    internal class TypeSignature : ITypeSignatureIndexValueType, IConvertibleToIndexValue, IEquatable<TypeSignature>
    {
        /// <summary>
        /// HashAlgorithm instances keep internal state between calls, hence the locks around each
        /// ComputeHash on this shared instance.
        /// </summary>
        private static HashAlgorithm hashAlgorithm;

        private byte[] _signatureBytes;

        private StringBuilder _signatureString;

        static TypeSignature()
        {
            hashAlgorithm = SHA256.Create();
            hashAlgorithm.Initialize();
        }

        public TypeSignature(byte[] signatureBytes)
        {
            if (signatureBytes == null)
            {
                throw new ArgumentNullException("signatureBytes");
            }
            // The array is kept by reference and the builder is null, so this instance starts out
            // fixed and any Add throws.
            _signatureBytes = signatureBytes;
            _signatureString = null;
        }

        public TypeSignature()
        {
            _signatureBytes = null;
            _signatureString = new StringBuilder();
        }

        public TypeSignature(TypeSignature copyFrom) // copy constructor
        {
            // Both fields are copied by reference, so an unfinished copy shares the same
            // StringBuilder with the original: an Add on either one appends to both signatures.
            _signatureBytes = copyFrom._signatureBytes;
            _signatureString = copyFrom._signatureString;
        }

        public byte[] ToByteArray()
        {

            if (this._signatureBytes == null)
            {
                StringBuilder sigString = _signatureString;
                lock (hashAlgorithm)
                {
                    // The text is encoded as UTF-16 before hashing; the builder is set to null
                    // afterward, and that is what marks the signature as fixed.
                    _signatureBytes = hashAlgorithm.ComputeHash(Encoding.Unicode.GetBytes(sigString.ToString()));
                }
                _signatureString = null;
            }
            return _signatureBytes;
        }

        public bool Equals(TypeSignature other)
        {
            if (other == null)
            {
                return false;
            }

            byte[] myBytes = _signatureBytes;
            if (myBytes == null)
            {
                // Hashes computed here are not stored, so comparing leaves both signatures open to
                // further Add calls.
                lock (hashAlgorithm)
                {
                    myBytes = hashAlgorithm.ComputeHash(Encoding.Unicode.GetBytes(_signatureString.ToString()));
                }
            }

            byte[] otherBytes = other._signatureBytes;
            if (otherBytes == null)
            {
                lock (hashAlgorithm)
                {
                    otherBytes = hashAlgorithm.ComputeHash(Encoding.Unicode.GetBytes(other._signatureString.ToString()));
                }
            }

            if (myBytes.Length != otherBytes.Length)
            {
                return false;
            }

            for (int i = 0; i < myBytes.Length; ++i)
            {
                if (myBytes[i] != otherBytes[i])
                {
                    return false;
                }
            }

            return true;
        }

        internal void Add(Type type, HashIndexPriority priority)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }
            if (_signatureString == null)
            {
                throw new InvalidOperationException("A TypeSignature has already been generated. This TypeSignature is now locked.");
            }

            // Example: typeof(int) with a priority whose integer value is 1 appends
            // "System.Int32|1|".
            _signatureString.Append(type.FullName).Append('|');
            AppendPriority(priority);
        }

        internal void Add(System.Reflection.PropertyInfo propertyInfo, HashIndexPriority priority)
        {
            if (propertyInfo == null)
            {
                throw new ArgumentNullException("type");
            }
            if (_signatureString == null)
            {
                throw new InvalidOperationException("A TypeSignature has already been generated. This TypeSignature is now locked.");
            }

            _signatureString.Append(propertyInfo.PropertyType.FullName).Append('|').Append(propertyInfo.Name).Append('|');
            AppendPriority(priority);
        }

        private void AppendPriority(HashIndexPriority priority)
        {
            _signatureString.Append((int)priority).Append('|');
        }
    }
}
