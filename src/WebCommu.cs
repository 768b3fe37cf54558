using System;
using System.Collections.Generic;
using ResourceManager;

namespace WebCommu
{
    /// <summary>
    /// One file of the content server's list. m_Type is a ResourceType code; m_Extra holds JSON
    /// that some types need (a video's VideoLength, VideoWidth and VideoHeight).
    /// </summary>
    [Serializable]
    public class WebFileInfo
    {
        public string m_ID;
        public int m_Type;
        public int m_Ver;
        public string m_Desc;
        public string m_VerDesc;
        public string m_FileURL;
        public long m_FileSize;
        public long m_FileCRC;
        public string m_Extra;
    }

    /// <summary>
    /// One product of the content server's list, and of the bundled list.
    /// </summary>
    [Serializable]
    public class WebProductInfo
    {
        public int m_ID;
        public string m_Name;
        public string m_Desc;
        public ProductInfoType m_Type;
        public int m_CategoryID;
        public int m_DisplayIndex;
        public int m_Ver;
        public string m_VerDesc;
        public string m_IconResID;
        public List<string> m_TargetAssets;
    }

    public class ActivateInfo
    {
        public enum ActivateStat
        {
            NotActivated,
            Activated,
        }
    }
}
