/*
 * Holds one named cache's settings as a configuration element. Each property reads and writes the
 * element's value under its attribute name. The configuration system applies the defaults and
 * validators when the element is loaded. The required name is the key that CacheConfigCollection
 * uses to tell entries apart, and the static constructor creates one shared instance that has only
 * default values.
 */
using System;
using System.Configuration;
using System.Xml.Serialization;

namespace Sydavan.Client.Config
{
    class CacheConfig : ConfigurationElement
    {
        static readonly CacheConfig _instance;

        static CacheConfig()
        {
            _instance = new CacheConfig();
        }

        public CacheConfig() { }

        public static CacheConfig Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// This is required and is the collection key, capped at 280 characters; the other
        /// properties fall back to their defaults when their attributes are absent.
        /// </summary>
        [ConfigurationProperty("cacheConfigName",
            IsRequired = true, IsKey = true)]
        [StringValidator(MaxLength = 280)]
        public string CacheConfigName
        {
            get { return (string)this["cacheConfigName"]; }
            set { this["cacheConfigName"] = value; }
        }


        /// <summary>
        /// The default string converts to a zero TimeSpan. The validator accepts values from
        /// "00:00:00" through "48.13:05:03", so "1.02:00:00" passes, while a value above the
        /// maximum is rejected when the element loads.
        /// </summary>
        [ConfigurationProperty("timeout",
            DefaultValue = "0.00:00:00", IsRequired = false, IsKey = false)]
        [TimeSpanValidator(MinValueString = "00:00:00", MaxValueString = "48.13:05:03")]
        public TimeSpan Timeout
        {
            // Unboxes the stored value; the declared default keeps this from being null when the
            // attribute is missing.
            get { return (TimeSpan)this["timeout"]; }
            set { this["timeout"] = value; }
        }

        /// <summary>
        /// default(TimeoutType) is the enum's zero value, which is used when the attribute is
        /// absent.
        /// </summary>
        [ConfigurationProperty("timeoutType",
            DefaultValue = default(TimeoutType), IsRequired = false, IsKey = false)]
        public TimeoutType TimeoutType
        {
            get { return (TimeoutType)this["timeoutType"]; }
            set { this["timeoutType"] = value; }
        }

        [ConfigurationProperty("preemptionPriority",
            DefaultValue = ObjectPreemptionPriority.Normal, IsRequired = false, IsKey = false)]
        public ObjectPreemptionPriority PreemptionPriority
        {
            get { return (ObjectPreemptionPriority)this["preemptionPriority"]; }
            set { this["preemptionPriority"] = value; }
        }

        [ConfigurationProperty("allowReplication",
            DefaultValue = true, IsRequired = false, IsKey = false)]
        public bool AllowReplication
        {
            get { return (bool)this["allowReplication"]; }
            set { this["allowReplication"] = value; }
        }

        [ConfigurationProperty("allowRemoteAccess",
            DefaultValue = true, IsRequired = false, IsKey = false)]
        public bool AllowRemoteAccess
        {
            get { return (bool)this["allowRemoteAccess"]; }
            set { this["allowRemoteAccess"] = value; }
        }

        /// <summary>
        /// As with TimeoutType, the fallback is the enum's zero value.
        /// </summary>
        [ConfigurationProperty("geoServerCoherencyPolicy",
            DefaultValue = default(GeoServerCoherencyPolicy), IsRequired = false, IsKey = false)]
        public GeoServerCoherencyPolicy GeoServerCoherencyPolicy
        {
            get { return (GeoServerCoherencyPolicy)this["geoServerCoherencyPolicy"]; }
            set { this["geoServerCoherencyPolicy"] = value; }
        }

        /// <summary>
        /// Defaults to "0.00:04:00" and uses the same validation range as Timeout.
        /// </summary>
        [ConfigurationProperty("geoServerCoherencyInterval",
            DefaultValue = "0.00:04:00", IsRequired = false, IsKey = false)]
        [TimeSpanValidator(MinValueString = "00:00:00", MaxValueString = "48.13:05:03")]
        public TimeSpan GeoServerCoherencyInterval
        {
            get { return (TimeSpan)this["geoServerCoherencyInterval"]; }
            set { this["geoServerCoherencyInterval"] = value; }
        }

        [ConfigurationProperty("backingStoreMode",
            DefaultValue = default(BackingStoreAsyncPolicy), IsRequired = false, IsKey = false)]
        public BackingStoreAsyncPolicy BackingStoreMode
        {
            get { return (BackingStoreAsyncPolicy)this["backingStoreMode"]; }
            set { this["backingStoreMode"] = value; }
        }

        /// <summary>
        /// Unlike the other intervals, the minimum is "00:00:01", so a configured zero interval
        /// fails validation.
        /// </summary>
        [ConfigurationProperty("backingStoreInterval",
            DefaultValue = "0.00:04:00", IsRequired = false, IsKey = false)]
        [TimeSpanValidator(MinValueString = "00:00:01", MaxValueString = "48.13:05:03")]
        public TimeSpan BackingStoreEventInterval
        {
            get { return (TimeSpan)this["backingStoreInterval"]; }
            set { this["backingStoreInterval"] = value; }
        }

        /// <summary>
        /// A null default means RemoteStores returns null when the attribute is not given, so
        /// callers must handle null.
        /// </summary>
        [ConfigurationProperty("remoteStores",
            DefaultValue = null, IsRequired = false, IsKey = false)]
        public string RemoteStores
        {
            get { return (string)this["remoteStores"]; }
            set { this["remoteStores"] = value; }
        }
    }
}
