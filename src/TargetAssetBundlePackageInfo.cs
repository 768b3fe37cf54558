using UnityEngine;

namespace PerpackManifestData
{
    /// <summary>
    /// The "PackInfo" asset inside a target bundle.
    /// </summary>
    public class TargetAssetBundlePackageInfo : ScriptableObject
    {
        public string m_MainPrefabName;
        public string[] m_DependentModelID = new string[0];
        public string[] m_DependentDatasetID = new string[0];
        public int m_MinScriptsVersion;
    }
}
