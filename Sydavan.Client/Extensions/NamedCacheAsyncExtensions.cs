/*
 * Adds overloads to NamedCache. Most of them accept a string, Guid or byte[] identifier, turn it
 * into a key with cache.CreateKey and forward to the cache's CachedObjectId-based async operations
 * for put, insert, lock, metadata, remove and retrieve. Some overloads replace an explicit options
 * object with simpler arguments. InsertAsync maps two booleans onto PutOptions flags. The
 * acquireLock and parameterless retrieve and metadata overloads build their options from that flag
 * or from cache.UseLocking, paired with cache.DefaultGeoServerReadMode. Each method returns the
 * forwarded task without awaiting it, so an exception raised before that call, such as
 * InsertAsync's, reaches the caller directly rather than through a task. The class keeps no state,
 * and every call reads the cache's defaults at the moment it runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sydavan.Client.Extensions
{
    /// <summary>
    /// These are extension methods, so C# binds an instance method of NamedCache with an applicable
    /// signature ahead of any of them; they take effect only for argument lists the class itself
    /// does not accept.
    /// </summary>
    public static class NamedCacheAsyncExtensions
    {
        /// <summary>
        /// Passes every argument through unchanged, and unlike InsertAsync a null createPolicy is
        /// forwarded as null rather than replaced. LockTicket is a value type, since a new
        /// LockTicket() default is only legal for structs, so an omitted ticket arrives as its
        /// zero-initialized value and never as null.
        /// </summary>
        public static Task<AsyncPutResult> PutAsync(this NamedCache cache, CachedObjectId id,
            object obj, CreatePolicy createPolicy = null, PutOptions putOptions = PutOptions.Default,
            LockTicket lockTicket = new LockTicket(), CancellationToken cancellationToken = default)
        {

            return cache.PutAsync(id, obj, createPolicy, putOptions, lockTicket, cancellationToken);
        }


        /// <summary>
        /// The string goes through cache.CreateKey first, so whatever rules that method applies to
        /// the text decide which entry is written; the remaining arguments, including
        /// PutOptions.Default when omitted, pass through untouched.
        /// </summary>
        public static Task<AsyncPutResult> PutAsync(this NamedCache cache, string id,
            object obj, CreatePolicy createPolicy = null, PutOptions putOptions = PutOptions.Default,
            LockTicket lockTicket = new LockTicket(), CancellationToken cancellationToken = default)
        {

            return cache.PutAsync(cache.CreateKey(id), obj, createPolicy, putOptions, lockTicket, cancellationToken);
        }

        /// <summary>
        /// A Guid follows the same path as a string, with its own CreateKey overload building the
        /// key before the put is forwarded.
        /// </summary>
        public static Task<AsyncPutResult> PutAsync(this NamedCache cache, Guid id,
                    object obj, CreatePolicy createPolicy = null, PutOptions putOptions = PutOptions.Default,
                    LockTicket lockTicket = new LockTicket(), CancellationToken cancellationToken = default)
        {

            return cache.PutAsync(cache.CreateKey(id), obj, createPolicy, putOptions, lockTicket, cancellationToken);
        }

        /// <summary>
        /// The array is handed to CreateKey as given, so any rule about null or empty arrays
        /// belongs to CreateKey and not to this method.
        /// </summary>
        public static Task<AsyncPutResult> PutAsync(this NamedCache cache, byte[] id,
                    object obj, CreatePolicy createPolicy = null, PutOptions putOptions = PutOptions.Default,
                    LockTicket lockTicket = new LockTicket(), CancellationToken cancellationToken = default)
        {

            return cache.PutAsync(cache.CreateKey(id), obj, createPolicy, putOptions, lockTicket, cancellationToken);
        }


        /// <summary>
        /// Translates insert semantics into PutOptions and always passes a default lock ticket, so
        /// an insert never runs under a caller's lock. Worked cases: updateIfExists=false with
        /// lockAfterInsert=false gives Default|FailIfExists; false with true gives
        /// Default|FailIfExists|Lock; true with false gives Default alone, an ordinary overwrite;
        /// true with true throws.
        /// </summary>
        public static Task<AsyncPutResult> InsertAsync(this NamedCache cache, CachedObjectId id,
            object obj, bool updateIfExists, bool lockAfterInsert, CreatePolicy createPolicy = null,
            CancellationToken cancellationToken = default)
        {
            // A null policy is replaced by the cache's DefaultCreatePolicy as it stands at call
            // time, before anything is forwarded.
            if (createPolicy == null)
            {
                createPolicy = cache.DefaultCreatePolicy;
            }
            // Flags are OR-ed onto Default, so whatever bits Default carries stay set in every
            // accepted combination.
            var putOptions = PutOptions.Default;
            if (!updateIfExists)
            {
                putOptions |= PutOptions.FailIfExists;
                // Lock is only requested together with FailIfExists, that is, only when the call
                // is meant to create a new entry.
                if (lockAfterInsert)
                {
                    putOptions |= PutOptions.Lock;
                }
            }
            else if (lockAfterInsert)
            {
                // This method is not async, so the exception is thrown at the call site rather
                // than stored in a task, and no put is attempted.
                throw new NotSupportedException("InsertAsync: the combination of updateIfExists == true && lockAfterInsert == true is not supported. Try using PutAsync instead.");
            }

            // default here is the zero-initialized LockTicket, so no caller-held lock is presented
            // for the insert.
            return cache.PutAsync(id, obj, createPolicy, putOptions, default, cancellationToken);
        }


        /// <summary>
        /// Builds the key and then reuses the CachedObjectId overload, so the flag mapping, policy
        /// substitution and invalid-combination check live in one place.
        /// </summary>
        public static Task<AsyncPutResult> InsertAsync(this NamedCache cache, string id,
            object obj, bool updateIfExists, bool lockAfterInsert, CreatePolicy createPolicy = null,
            CancellationToken cancellationToken = default)
        {

            return InsertAsync(cache, cache.CreateKey(id), obj, updateIfExists, lockAfterInsert, createPolicy, cancellationToken);
        }

        public static Task<AsyncPutResult> InsertAsync(this NamedCache cache, Guid id,
                   object obj, bool updateIfExists, bool lockAfterInsert, CreatePolicy createPolicy = null,
                   CancellationToken cancellationToken = default)
        {

            return InsertAsync(cache, cache.CreateKey(id), obj, updateIfExists, lockAfterInsert, createPolicy, cancellationToken);
        }

        /// <summary>
        /// CreateKey runs as an argument before the inner InsertAsync, so for updateIfExists and
        /// lockAfterInsert both true the key is still built before the NotSupportedException is
        /// thrown.
        /// </summary>
        public static Task<AsyncPutResult> InsertAsync(this NamedCache cache, byte[] id,
                    object obj, bool updateIfExists, bool lockAfterInsert, CreatePolicy createPolicy = null,
                    CancellationToken cancellationToken = default)
        {

            return InsertAsync(cache, cache.CreateKey(id), obj, updateIfExists, lockAfterInsert, createPolicy, cancellationToken);
        }

        /// <summary>
        /// Resolves the key and forwards; the task yields a LockTicket, the same type that the
        /// ReleaseLockAsync overloads below require as a non-optional argument.
        /// </summary>
        public static Task<LockTicket> AcquireLockAsync(this NamedCache cache, string id,
            LockTicket lockTicket = default, CancellationToken cancellationToken = default)
        {
            return cache.AcquireLockAsync(cache.CreateKey(id), lockTicket, cancellationToken);
        }

        public static Task<LockTicket> AcquireLockAsync(this NamedCache cache, Guid id,
                    LockTicket lockTicket = default, CancellationToken cancellationToken = default)
        {
            return cache.AcquireLockAsync(cache.CreateKey(id), lockTicket, cancellationToken);
        }

        public static Task<LockTicket> AcquireLockAsync(this NamedCache cache, byte[] id,
                    LockTicket lockTicket = default, CancellationToken cancellationToken = default)
        {
            return cache.AcquireLockAsync(cache.CreateKey(id), lockTicket, cancellationToken);
        }

        /// <summary>
        /// Unlike the other operations here, lockTicket has no default, so a caller must always
        /// supply one.
        /// </summary>
        public static Task ReleaseLockAsync(this NamedCache cache, string id, LockTicket lockTicket,
            CancellationToken cancellationToken = default)
        {

            return cache.ReleaseLockAsync(cache.CreateKey(id), lockTicket, cancellationToken);
        }

        public static Task ReleaseLockAsync(this NamedCache cache, Guid id, LockTicket lockTicket,
                    CancellationToken cancellationToken = default)
        {

            return cache.ReleaseLockAsync(cache.CreateKey(id), lockTicket, cancellationToken);
        }

        public static Task ReleaseLockAsync(this NamedCache cache, byte[] id, LockTicket lockTicket,
                    CancellationToken cancellationToken = default)
        {

            return cache.ReleaseLockAsync(cache.CreateKey(id), lockTicket, cancellationToken);
        }


        /// <summary>
        /// An omitted options argument arrives as default(GetMetadataOptions), not as the options
        /// the acquireLock overloads build from the cache's defaults.
        /// </summary>
        public static Task<AsyncGetMetadataResult> GetMetadataAsync(this NamedCache cache, string id,
            GetMetadataOptions options = default, LockTicket lockTicket = new LockTicket(),
            CancellationToken cancellationToken = default)
        {

            return cache.GetMetadataAsync(cache.CreateKey(id), options, lockTicket, cancellationToken);
        }

        public static Task<AsyncGetMetadataResult> GetMetadataAsync(this NamedCache cache, Guid id,
                    GetMetadataOptions options = default, LockTicket lockTicket = new LockTicket(),
                    CancellationToken cancellationToken = default)
        {

            return cache.GetMetadataAsync(cache.CreateKey(id), options, lockTicket, cancellationToken);
        }

        public static Task<AsyncGetMetadataResult> GetMetadataAsync(this NamedCache cache, byte[] id,
                    GetMetadataOptions options = default, LockTicket lockTicket = new LockTicket(),
                    CancellationToken cancellationToken = default)
        {

            return cache.GetMetadataAsync(cache.CreateKey(id), options, lockTicket, cancellationToken);
        }

        /// <summary>
        /// Turns the boolean into GetMetadataOptions: true requests ReadLockingMode.AcquireLock,
        /// false DoNotAcquireLock, and the geo-server read mode always comes from
        /// cache.DefaultGeoServerReadMode.
        /// </summary>
        public static Task<AsyncGetMetadataResult> GetMetadataAsync(this NamedCache cache, CachedObjectId id,
            bool acquireLock, LockTicket lockTicket = new LockTicket(),
            CancellationToken cancellationToken = default)
        {
            var metadataOptions = new GetMetadataOptions( acquireLock ? ReadLockingMode.AcquireLock : ReadLockingMode.DoNotAcquireLock, cache.DefaultGeoServerReadMode);
            return cache.GetMetadataAsync(id, metadataOptions, lockTicket, cancellationToken);
        }


        /// <summary>
        /// acquireLock has no default, which keeps this overload apart from the options-based one
        /// for a string key when a caller passes only the id.
        /// </summary>
        public static Task<AsyncGetMetadataResult> GetMetadataAsync(this NamedCache cache, string id,
            bool acquireLock, LockTicket lockTicket = new LockTicket(), CancellationToken cancellationToken = default)
        {
            var metadataOptions = new GetMetadataOptions(acquireLock ? ReadLockingMode.AcquireLock : ReadLockingMode.DoNotAcquireLock, cache.DefaultGeoServerReadMode);
            return cache.GetMetadataAsync(cache.CreateKey(id), metadataOptions, lockTicket, cancellationToken);
        }

        public static Task<AsyncGetMetadataResult> GetMetadataAsync(this NamedCache cache, Guid id,
                    bool acquireLock, LockTicket lockTicket = new LockTicket(), CancellationToken cancellationToken = default)
        {
            var metadataOptions = new GetMetadataOptions(acquireLock ? ReadLockingMode.AcquireLock : ReadLockingMode.DoNotAcquireLock, cache.DefaultGeoServerReadMode);
            return cache.GetMetadataAsync(cache.CreateKey(id), metadataOptions, lockTicket, cancellationToken);
        }

        public static Task<AsyncGetMetadataResult> GetMetadataAsync(this NamedCache cache, byte[] id,
                    bool acquireLock, LockTicket lockTicket = new LockTicket(), CancellationToken cancellationToken = default)
        {
            var metadataOptions = new GetMetadataOptions(acquireLock ? ReadLockingMode.AcquireLock : ReadLockingMode.DoNotAcquireLock, cache.DefaultGeoServerReadMode);
            return cache.GetMetadataAsync(cache.CreateKey(id), metadataOptions, lockTicket, cancellationToken);
        }


        /// <summary>
        /// The unlock flag and lockTicket are forwarded as they are; how they interact is left to
        /// the cache's SetMetadataAsync.
        /// </summary>
        public static Task SetMetadataAsync(this NamedCache cache, string id, ObjectMetadata metadata,
            bool unlock, LockTicket lockTicket = new LockTicket(), CancellationToken cancellationToken = default)
        {

            return cache.SetMetadataAsync(cache.CreateKey(id), metadata, unlock, lockTicket, cancellationToken);
        }

        public static Task SetMetadataAsync(this NamedCache cache, Guid id, ObjectMetadata metadata,
                    bool unlock, LockTicket lockTicket = new LockTicket(), CancellationToken cancellationToken = default)
        {

            return cache.SetMetadataAsync(cache.CreateKey(id), metadata, unlock, lockTicket, cancellationToken);
        }

        public static Task SetMetadataAsync(this NamedCache cache, byte[] id, ObjectMetadata metadata,
                    bool unlock, LockTicket lockTicket = new LockTicket(), CancellationToken cancellationToken = default)
        {

            return cache.SetMetadataAsync(cache.CreateKey(id), metadata, unlock, lockTicket, cancellationToken);
        }

        /// <summary>
        /// A null versionedObject and an omitted ticket are forwarded unchanged; no version check
        /// is built here.
        /// </summary>
        public static Task RemoveAsync(this NamedCache cache, string id, IOptimisticConcurrencyVersionHolder versionedObject = null,
            LockTicket lockTicket = new LockTicket(), CancellationToken cancellationToken = default)
        {

            return cache.RemoveAsync(cache.CreateKey(id), versionedObject, lockTicket, cancellationToken);
        }

        public static Task RemoveAsync(this NamedCache cache, Guid id, IOptimisticConcurrencyVersionHolder versionedObject = null,
                    LockTicket lockTicket = new LockTicket(), CancellationToken cancellationToken = default)
        {

            return cache.RemoveAsync(cache.CreateKey(id), versionedObject, lockTicket, cancellationToken);
        }

        public static Task RemoveAsync(this NamedCache cache, byte[] id, IOptimisticConcurrencyVersionHolder versionedObject = null,
                    LockTicket lockTicket = new LockTicket(), CancellationToken cancellationToken = default)
        {

            return cache.RemoveAsync(cache.CreateKey(id), versionedObject, lockTicket, cancellationToken);
        }


        /// <summary>
        /// The caller's RetrieveOptions are forwarded verbatim, with no cache defaults substituted.
        /// </summary>
        public static Task<AsyncReadObjectResult> RetrieveAsync(this NamedCache cache, string id, RetrieveOptions options,
            LockTicket lockTicket = new LockTicket(),
            CancellationToken cancellationToken = default)
        {

            return cache.RetrieveAsync(cache.CreateKey(id), options, lockTicket, cancellationToken);
        }

        public static Task<AsyncReadObjectResult> RetrieveAsync(this NamedCache cache, Guid id, RetrieveOptions options,
                    LockTicket lockTicket = new LockTicket(),
                    CancellationToken cancellationToken = default)
        {

            return cache.RetrieveAsync(cache.CreateKey(id), options, lockTicket, cancellationToken);
        }

        public static Task<AsyncReadObjectResult> RetrieveAsync(this NamedCache cache, byte[] id, RetrieveOptions options,
                    LockTicket lockTicket = new LockTicket(),
                    CancellationToken cancellationToken = default)
        {

            return cache.RetrieveAsync(cache.CreateKey(id), options, lockTicket,cancellationToken);
        }

        /// <summary>
        /// Builds RetrieveOptions from the flag the same way the metadata overloads do, pairing it
        /// with cache.DefaultGeoServerReadMode read during this call.
        /// </summary>
        public static Task<AsyncReadObjectResult> RetrieveAsync(this NamedCache cache, CachedObjectId id,
            bool acquireLock,
            LockTicket lockTicket = new LockTicket(),
            CancellationToken cancellationToken = default)
        {
            var retrieveOptions = new RetrieveOptions(acquireLock ? ReadLockingMode.AcquireLock : ReadLockingMode.DoNotAcquireLock,
                cache.DefaultGeoServerReadMode );
            return cache.RetrieveAsync(id, retrieveOptions, lockTicket, cancellationToken);
        }


        public static Task<AsyncReadObjectResult> RetrieveAsync(this NamedCache cache, string id,
            bool acquireLock, LockTicket lockTicket = new LockTicket(),
            CancellationToken cancellationToken = default)
        {
            var retrieveOptions = new RetrieveOptions(acquireLock ? ReadLockingMode.AcquireLock : ReadLockingMode.DoNotAcquireLock,
                cache.DefaultGeoServerReadMode);
            return cache.RetrieveAsync(cache.CreateKey(id), retrieveOptions, lockTicket, cancellationToken);
        }

        public static Task<AsyncReadObjectResult> RetrieveAsync(this NamedCache cache, Guid id,
                    bool acquireLock, LockTicket lockTicket = new LockTicket(), CancellationToken cancellationToken = default)
        {
            var retrieveOptions = new RetrieveOptions(acquireLock ? ReadLockingMode.AcquireLock : ReadLockingMode.DoNotAcquireLock,
                cache.DefaultGeoServerReadMode);
            return cache.RetrieveAsync(cache.CreateKey(id), retrieveOptions, lockTicket, cancellationToken);
        }

        public static Task<AsyncReadObjectResult> RetrieveAsync(this NamedCache cache, byte[] id,
                    bool acquireLock, LockTicket lockTicket = new LockTicket(), CancellationToken cancellationToken = default)
        {
            var retrieveOptions = new RetrieveOptions(acquireLock ? ReadLockingMode.AcquireLock : ReadLockingMode.DoNotAcquireLock,
                cache.DefaultGeoServerReadMode);
            return cache.RetrieveAsync(cache.CreateKey(id), retrieveOptions, lockTicket, cancellationToken);
        }


        /// <summary>
        /// With no locking argument, cache.UseLocking at call time decides: true acquires a lock on
        /// read, false does not, so changing UseLocking only affects calls made afterwards.
        /// </summary>
        public static Task<AsyncReadObjectResult> RetrieveAsync(this NamedCache cache, CachedObjectId id,
            LockTicket lockTicket = new LockTicket(),
            CancellationToken cancellationToken = default)
        {
            var retrieveOptions = new RetrieveOptions(cache.UseLocking ? ReadLockingMode.AcquireLock : ReadLockingMode.DoNotAcquireLock,
                cache.DefaultGeoServerReadMode);
            return cache.RetrieveAsync(id, retrieveOptions, lockTicket, cancellationToken);
        }


        /// <summary>
        /// Same UseLocking-driven choice as the CachedObjectId overload, applied after CreateKey
        /// resolves the string.
        /// </summary>
        public static Task<AsyncReadObjectResult> RetrieveAsync(this NamedCache cache, string id,
           LockTicket lockTicket = new LockTicket(), CancellationToken cancellationToken = default)
        {
            var retrieveOptions = new RetrieveOptions(cache.UseLocking ? ReadLockingMode.AcquireLock : ReadLockingMode.DoNotAcquireLock,
                cache.DefaultGeoServerReadMode);
            return cache.RetrieveAsync(cache.CreateKey(id), retrieveOptions, lockTicket, cancellationToken);
        }

        public static Task<AsyncReadObjectResult> RetrieveAsync(this NamedCache cache, Guid id,
                    LockTicket lockTicket = new LockTicket(), CancellationToken cancellationToken = default)
        {
            var retrieveOptions = new RetrieveOptions(cache.UseLocking ? ReadLockingMode.AcquireLock : ReadLockingMode.DoNotAcquireLock,
                cache.DefaultGeoServerReadMode);
            return cache.RetrieveAsync(cache.CreateKey(id), retrieveOptions, lockTicket, cancellationToken);
        }

        /// <summary>
        /// The byte[] variant makes the same UseLocking decision, with the array converted by
        /// CreateKey.
        /// </summary>
        public static Task<AsyncReadObjectResult> RetrieveAsync(this NamedCache cache, byte[] id,
                    LockTicket lockTicket = new LockTicket(), CancellationToken cancellationToken = default)
        {
            var retrieveOptions = new RetrieveOptions(cache.UseLocking ? ReadLockingMode.AcquireLock : ReadLockingMode.DoNotAcquireLock,
                cache.DefaultGeoServerReadMode);
            return cache.RetrieveAsync(cache.CreateKey(id), retrieveOptions, lockTicket, cancellationToken);
        }
    }

}
