/*
 * Loads the catalogues once at startup and runs server updates through them. Awake hands each
 * catalogue's Retrieve call the matching bundled list from the PrepackRes asset. UpdateFromServer
 * sends every listed file to the catalogue for its type code and waits for each download before
 * taking the next file.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityJsonInterface;
using WebCommu;

namespace ResourceManager
{
    /// <summary>
    /// The start: on Awake it builds the six catalogues from their index files, or from the
    /// bundled lists of the PrepackRes asset, and UpdateFromServer brings them up to the server's
    /// lists.
    /// </summary>
    public class ResourceManager : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this, so it points at the most recently awakened ResourceManager.
        /// </summary>
        public static ResourceManager inst;
        public int ScriptsVersion;

        public ProductInfoManager m_ProductInfoManager;
        public TargetAssetBundleInfoManager m_TargetAssetBundleInfoManager;
        public ModelAssetBundleInfoManager m_ModelAssetBundleInfoManager;
        public DatasetInfoManager m_DatasetInfoManager;
        public ImageResInfoManager m_ImageResInfoManager;
        public VideoAssetFileInfoManager m_VideoAssetFileInfoManager;

        void Awake()
        {
            inst = this;
            // The same asset supplies all six bundled lists, one per catalogue.
            PrepackResources prepack = Resources.Load<PrepackResources>("PrepackRes");
            m_ProductInfoManager = ProductInfoManager.RetrieveLocalProductInfos(prepack.m_PrepackProductInfos);
            m_TargetAssetBundleInfoManager = TargetAssetBundleInfoManager.RetrieveLocalTargetAssetInfos(prepack.m_PrepackTargetFiles);
            m_ModelAssetBundleInfoManager = ModelAssetBundleInfoManager.RetrieveLocalModelAssetInfos(prepack.m_PrepackModelFiles);
            m_DatasetInfoManager = DatasetInfoManager.RetrieveLocalDatasetInfos(prepack.m_PrepackDatasetFiles);
            m_ImageResInfoManager = ImageResInfoManager.RetrieveLocalImgResInfos(prepack.m_PrepackImgResFiles);
            m_VideoAssetFileInfoManager = VideoAssetFileInfoManager.RetrieveLocalVideoAssetInfos(prepack.m_PrepackVideoFiles);
        }

        /// <summary>
        /// A code MMmmpp reads M.m.p: 10203 gives "1.2.3".
        /// </summary>
        public string GetVersionNameByCodeVersion(int code)
        {
            // Each field takes two decimal digits, so the minor and patch parts stay within 0 to
            // 99: 10010 gives "1.0.10".
            return (code / 10000) + "." + (code / 100 % 100) + "." + (code % 100);
        }

        /// <summary>
        /// Syncs the products, then downloads, one after another, each file that its catalogue
        /// makes a task for; finishcallback gets each task's finish code and ID.
        /// </summary>
        public IEnumerator UpdateFromServer(List<WebProductInfo> products, List<WebFileInfo> files, UnityAction<int, string> finishcallback)
        {
            // Products are synced before any file downloads.
            m_ProductInfoManager.SyncFromWebData(products);
            // One CRC helper and one JSON parser are shared by every task in this run.
            MyCRCClass crc = new MyCRCClass();
            JsonInterface json = new JsonInterface();
            foreach (WebFileInfo finfo in files)
            {
                IDownloadInterf task = null;
                // A type code outside these five cases leaves task null, so that file is skipped.
                switch ((ResourceType)finfo.m_Type)
                {
                    case ResourceType.TargetBundle:
                        task = m_TargetAssetBundleInfoManager.GenTask(finfo);
                        break;
                    case ResourceType.ModelBundle:
                        task = m_ModelAssetBundleInfoManager.GenTask(finfo);
                        break;
                    case ResourceType.DatasetPak:
                        task = m_DatasetInfoManager.GenTask(finfo);
                        break;
                    case ResourceType.VideoRes:
                        // Only video tasks get the parser, because a video's m_Extra holds JSON.
                        task = m_VideoAssetFileInfoManager.GenTask(finfo, json);
                        break;
                    case ResourceType.ImageRes:
                        task = m_ImageResInfoManager.GenTask(finfo);
                        break;
                }
                if (task != null)
                {
                    // Waiting on the started coroutine means the next file's task is not made or
                    // started until this download ends.
                    yield return StartCoroutine(task.StartDownload(this, crc, finishcallback));
                }
            }
        }
    }
}
