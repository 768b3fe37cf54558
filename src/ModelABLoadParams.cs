/*
 * Plain data holder pairing a load type integer with two name strings.
 */
using UnityEngine;

namespace ResourceManager
{
    public class ModelABLoadParams
    {
        public int m_LoadType;
        public string m_ABName;
        public string m_PrefabName;
    }
}
