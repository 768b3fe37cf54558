using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using UnityEngine;
using ResourceManager;

namespace AssetBundles
{
    /// <summary>
    /// The model pack list of ModelAssetBundleMan.ids:
    /// &lt;ModelAssetBundleMan&gt;&lt;Pack ID="..."/&gt;&lt;/ModelAssetBundleMan&gt;.
    /// </summary>
    public class ModelResMan
    {
        public List<string> m_PackIDs = new List<string>();

        /// <summary>
        /// An empty string gives an empty list.
        /// </summary>
        public static ModelResMan Init(string xml)
        {
            ModelResMan man = new ModelResMan();
            if (!string.IsNullOrEmpty(xml))
            {
                foreach (XElement pack in XElement.Parse(xml).Elements("Pack"))
                {
                    man.m_PackIDs.Add((string)pack.Attribute("ID"));
                }
            }
            return man;
        }
    }

    public class ModelResCoroutine
    {
        /// <summary>
        /// Removes the pack from the list and writes the list to
        /// persistentDataPath/Data/ModelAssetBundleMan.ids.
        /// </summary>
        public IEnumerator DelModelABPack(string id)
        {
            ModelResMan man = ModelAssetBundleInfoManager.RetriveModelResMan();
            if (man.m_PackIDs.Remove(id))
            {
                XElement root = new XElement("ModelAssetBundleMan");
                foreach (string pack in man.m_PackIDs)
                {
                    root.Add(new XElement("Pack", new XAttribute("ID", pack)));
                }
                File.WriteAllText(Application.persistentDataPath + "/Data/ModelAssetBundleMan.ids", root.ToString());
            }
            yield return null;
        }
    }
}
