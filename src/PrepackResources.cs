/*
 * ScriptableObject asset, created from an editor menu entry, bundling prepacked resource records
 * as lists per kind: products, targets, datasets, images, models and videos.
 */
using UnityEngine;
using System.Collections.Generic;
using WebCommu;

namespace ResourceManager
{
    [CreateAssetMenu(fileName = "PrepackRes", menuName = "Create Prepack ResInfo")]
    public class PrepackResources : ScriptableObject
    {   
        public List<WebProductInfo> m_PrepackProductInfos;
        public List<TargetAssetBundleInfo> m_PrepackTargetFiles;
        public List<DatasetInfo> m_PrepackDatasetFiles;
        public List<ImageResInfo> m_PrepackImgResFiles;
        public List<ModelAssetBundleInfo> m_PrepackModelFiles;
        public List<VideoAssetFileInfo> m_PrepackVideoFiles;
    }
}
