namespace Sydavan.Client.Concurrent
{
    /// <summary>
    /// Constants related to the named map API
    /// </summary>
    internal class NamedMapConstants
    {
        /// <summary>
        /// 1024 * 1024 * 1024 bytes is 1 GB.
        /// </summary>
        internal static int SOSSLIB_MAX_OBJLEN = 1024 * 1024 * 1024;// 1 GB
        internal static int SOSSLIB_PUT_USE_NO_REPLICAS = 0x80;
        /// <summary>
        /// 1 &lt;&lt; 16 is 65,536.
        /// </summary>
        internal static int HASHTABLE_SIZE = 1 << 16;
        public static int MAP_LOW_MEMORY_THRESHOLD = 90;

        public const int PART_DEF_MAXPART = 1024;

        public const byte HSV_IS_KVPS = 167;
        public const byte HSV_RDKYS_OP = 168;
        public const byte HSV_RDKVP_OP = 169;
        public const byte HSV_CM_PUTKVPS_OP = 170;
        public const byte HSV_CM_RDKVP_OP = 171;
        public const byte HSV_CM_RDKYS_OP = 172;
        public const byte HSV_CM_RDKVPS_OP = 173;
        
        public const byte KVL_FLAG_OMIT_KEYS = 0x20;

        /// <summary>
        /// All bits set, 0xFFFFFFFF, stands for "no hash id".
        /// </summary>
        public const uint HSV_NULL_HASH_ID = 0xFFFFFFFF;
        public const int HSV_NULL_VERNO = 0;
        public const int HSV_NEW_VERNO = 1;
        /// <summary>
        /// Version numbers 0 to 2 and the top values 0xFFFFFE and 0xFFFFFF have special meanings;
        /// ordinary versions fall between HSV_LOW_VERNO and HSV_HIGH_VERNO.
        /// </summary>
        public const int HSV_ANY_VERNO = 2;
        public const int HSV_BAD_VERNO = 0xFFFFFF;
        public const int HSV_RETRY_VERNO = 0xFFFFFE;
        public const int HSV_MAX_RETRIES = 100;
        public const int HSV_LOW_VERNO = 6;
        public const int HSV_HIGH_VERNO = 0xFFFFFD;
        // A chunk put is tried again while the server answers with the retry version
        public const int SOSSLIB_PUT_GENERIC_RETURN_FAILED = HSV_RETRY_VERNO;
        public const int MAX_PUT_ATTEMPTS = HSV_MAX_RETRIES;
        public const int SOSSLIB_PUT_FAILED = -115;

        /// <summary>
        /// Bit flags meant to be ORed together in one byte, each a distinct bit from 0x1 to 0x10;
        /// KVL_FLAG_OMIT_KEYS uses 0x20.
        /// </summary>
        public const byte KVL_FLAG_FIXED_VALLEN = 0x1;
        public const byte KVL_FLAG_FIXED_KEYLEN = 0x2;
        public const byte KVL_FLAG_ONE_VALUE_PER_KEY = 0x4;
        public const byte KVL_FLAG_MANGE_CHUNK = 0x8;
        public const byte KVL_FLAG_REMOVE_KVPS = 0x10;
        
        public const int HSV_DEF_BLOCK_SZ = 128;
        public const int HSV_BLOCK_HDR_SZ = 4;
        public const int HSV_BLOCK_DESCR_SZ = 8;

        public const int MAX_PENDING_CHUNKS_PER_PARTITION = 3;
        /// <summary>
        /// Given in KB; 128 KB is 131,072 bytes, which is the response buffer size below.
        /// </summary>
        public const int CHUNK_SIZE_KB = 128;   // 128K chunk size
        public const int MIN_BLOCKS_PER_CHUNK = 950;
        // Defines the response-buffer size as 128 K
        public const int MAP_REQUEST_RESPONSE_BUFFER_SIZE = CHUNK_SIZE_KB * 1024;
        // Defines the read chunk size for an access to a map during a parallel operation
        public const int INVOKE_READER_CHUNK_SIZE_KB = 1024; // 1MB
        // Specify the number of data chunks pre-read per map partition during Invoke, Query or AggregateGroup operations
        // Default is 10.
        public const int INVOKE_NUM_PREREAD_CHUNKS = 10;

        public const int SOSSLIB_MAP_IS_STALE = 0x4;

        public const int SOSSLIB_READ_RETURN_MMFILE = 0x80;
        public const int SOSSLIB_READ_USE_MMFILE = 0x100;

        /// <summary>
        /// Prefix added to each map name to form its application namespace; changing it makes
        /// existing maps unreachable under the same name.
        /// </summary>
        public const string AppNamePrefix = "__SYDAVAN_NAMEDMAP_";

        public const string HelpStrForAggrEx = "Look at the embedded exceptions for important details.";

        #region Map/Reduce Options
        // Specify the size of the output chunk of the map operation
        public const int MAP_OUTPUTCHUNKSIZE_KB = 128; // 128K
        // Specify the map hash table size.
        public const int MAP_HASHTABLESIZE = 60000;
        // Specify the size of the temporary memory used during the map phase
        public const int MAP_MAXTEMPMEMORY_KB = 500000; // 500,000 KB
        // Specify the output slots for the map operation
        public const int MAX_SLOTS = 0;
        // Specify the number of data chunks pre-read per cache partition while running a reduce operation during MapReduce
        // Default is 100
        public const int REDUCE_CHUNKSTOREADAHEAD = 100;
        // Specify the size of the input chunk provided to the reducer
        // Default is 1MB - 1024 KB
        public const int REDUCE_INPUTCHUNKSIZE_KB = 1024;
        // Specify the read timeout used while reading output of the map phase.
        // Default is 100000.
        public const int REDUCE_CHUNKREADTIMEOUT = 100000;
        // Define the system-wide memory threshold in percent. This is used to determine if more memory can be allocated to run map/reduce
        public const string MapReduceLowMemoryThreshold = "sydavan_MapReduceLowMemoryThreshold";
        #endregion

        /// <summary>
        /// The Global\ prefix puts the memory-mapped file name in the machine-wide namespace, so it
        /// is shared across sessions.
        /// </summary>
        public const string MMFNamePrefix = "Global\\sydavan_";
    }
}
