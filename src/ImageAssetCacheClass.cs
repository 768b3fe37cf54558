using System.Collections.Generic;
using UnityEngine;

namespace ResourceManager
{
    /// <summary>
    /// The sprites of the image packages one prefab uses. m_ResID holds the package IDs split by
    /// ';'; m_ResStat is 0 until a package is cached, then 1.
    /// </summary>
    public class ImageAssetCacheClass
    {
        public int m_ResStat;
        public string m_ResID;
        public int m_PrefabID;
        private Dictionary<string, Sprite> m_Sprites = new Dictionary<string, Sprite>();

        public void CacheImage(ImageAssetBundlePackageInfo pak)
        {
            foreach (Sprite sprite in pak.m_Sprites)
            {
                m_Sprites[sprite.name] = sprite;
            }
            m_ResStat = 1;
        }

        /// <summary>
        /// Gives each sprite widget under the container the cached sprite of the widget's name.
        /// </summary>
        public void UpdateWidgetsImg(GameObject container)
        {
            Sprite sprite;
            foreach (SpriteRenderer widget in container.GetComponentsInChildren<SpriteRenderer>())
            {
                if (m_Sprites.TryGetValue(widget.gameObject.name, out sprite))
                {
                    widget.sprite = sprite;
                }
            }
        }
    }
}
