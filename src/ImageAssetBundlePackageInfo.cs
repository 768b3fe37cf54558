using UnityEngine;

namespace ResourceManager
{
    /// <summary>
    /// The "PackInfo" asset inside an image package: the package's sprites.
    /// </summary>
    public class ImageAssetBundlePackageInfo : ScriptableObject
    {
        public Sprite[] m_Sprites = new Sprite[0];
    }
}
