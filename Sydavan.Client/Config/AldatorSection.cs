/*
 * Binds the configuration section named by ConfigSectionName to a keyed collection of per-cache
 * settings.
 */
using System.Configuration;

namespace Sydavan.Client.Config
{
    class AldatorSection : ConfigurationSection
    {
        public static readonly string ConfigSectionName = "sydavan.client";

        public AldatorSection()
        {
            // Seeds the property with an empty collection before anything is read, so the getter's
            // as-cast has a collection to return.
            this["cacheConfigs"] = new CacheConfigCollection();
        }

        [ConfigurationProperty("cacheConfigs", IsDefaultCollection=false)]
        [ConfigurationCollection(typeof(CacheConfigCollection),
            AddItemName="add",
            ClearItemsName="clear",
            RemoveItemName="remove")]
        public CacheConfigCollection CacheConfigurations
        {
            get
            {
                return this["cacheConfigs"] as CacheConfigCollection;
            }
        }
    }
}
