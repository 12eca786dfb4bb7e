/*
 * Holds one catalog entry's prefab, template data, computed value and value basis, with a display
 * name that is localized on first read.
 */
using UnityEngine;

namespace Quavidex.ItemUpgrader
{
    /// <summary>One eligible item in the value catalog.</summary>
    public sealed class CatalogItem
    {
        public string Id;
        public GameObject Prefab;
        public ItemDrop.ItemData Template;
        public double Value;
        public string Reason;
        private string localizedName;
        /// <summary>
        /// Uses Id when no localization is available; whichever result comes first is cached.
        /// </summary>
        public string Name { get { return localizedName ?? (localizedName = Localization.instance == null ? Id : Localization.instance.Localize(Template.m_shared.m_name)); } }
    }
}
