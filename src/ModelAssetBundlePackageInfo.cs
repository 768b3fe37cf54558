using UnityEngine;

namespace ResourceManager
{
    /// <summary>
    /// The "PackInfo" asset inside a model bundle.
    /// </summary>
    public class ModelAssetBundlePackageInfo : ScriptableObject
    {
        public string m_MainPrefabName;
        public string[] m_DependentVideoID = new string[0];
        public int m_MinScriptsVersion;
    }
}
