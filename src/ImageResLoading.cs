/*
 * Loads image packages from AssetBundles and keeps the table of image package records behind them.
 * RetrieveLocalResInfo builds the manager from the saved table and falls back to the prepacked
 * list. CarryImagePkgs and CheckImageCache look up records by ID, register the requesting prefab
 * as a reference, load each package's "PackInfo" asset and hand it to an ImageAssetCacheClass. The
 * table is saved and loaded in the same count-prefixed record format as the dataset table.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Events;
using WebCommu;

namespace ResourceManager
{
    /// <summary>
    /// Record for one image package kept on the device. m_STORETYPE 0 means the file sits in the
    /// read-only streaming assets; any value of 1 or more means it sits under persistent storage in
    /// Data/ImageRes.
    /// </summary>
    public partial class ImageResInfo : BaseFileResInfo
    {
        public IEnumerator LoadResource(MonoBehaviour parent, ImageAssetLoadResult result)
        {
            result.m_ImgPak = null;
            if (LoadType == LoadMethod.FileSystem)
            {
                AssetBundle ab = AssetBundle.LoadFromFile(FileURL);
                if (ab == null)
                {
                    yield break;
                }
                // The bundle must hold an asset named "PackInfo"; the as cast gives null if the
                // asset has another type.
                AssetBundleRequest abr = ab.LoadAssetAsync<ImageAssetBundlePackageInfo>("PackInfo");
                yield return abr;
                result.m_ImgPak = abr.asset as ImageAssetBundlePackageInfo;
                // Unload(false) releases the bundle but keeps already-loaded assets alive, so
                // m_ImgPak stays usable.
                ab.Unload(false);
            }
            else
            {
                WWW abwww = new WWW(FileURL);
                yield return abwww;
                // A WWW error disposes the request and leaves m_ImgPak null.
                if (!string.IsNullOrEmpty(abwww.error))
                {
                    abwww.Dispose();
                    yield break;
                }
                AssetBundle ab = abwww.assetBundle;
                if (ab == null)
                {
                    abwww.Dispose();
                    yield break;
                }
                AssetBundleRequest abr = ab.LoadAssetAsync<ImageAssetBundlePackageInfo>("PackInfo");
                yield return abr;
                result.m_ImgPak = abr.asset as ImageAssetBundlePackageInfo;
                ab.Unload(false);
                abwww.Dispose();
            }
        }
    }

    /// <summary>
    /// Table of image package records keyed by ID, saved to Data/ImageResInfo.ifo.
    /// </summary>
    public partial class ImageResInfoManager
    {
        private static string GetResourceStorePath()
        {
            return Application.persistentDataPath + "/Data/ImageRes";
        }

        /// <summary>
        /// Creates the ImageRes folder, then loads the table. A negative result (missing or
        /// unreadable file) rebuilds it from the prepacked list.
        /// </summary>
        public static ImageResInfoManager RetrieveLocalResInfo(List<ImageResInfo> prepacklist)
        {
            if (!System.IO.Directory.Exists(GetResourceStorePath()))
            {
                System.IO.Directory.CreateDirectory(GetResourceStorePath());
            }
            ImageResInfoManager manager = new ImageResInfoManager();
            if (manager.LoadLocalResInfos() < 0)
            {
                manager.SyncPerpackData(prepacklist);
            }
            return manager;
        }

        public ImageResInfo GetImgInfo(string ID)
        {
            if (m_ImageResInfos.ContainsKey(ID))
            {
                return m_ImageResInfos[ID];
            }
            return null;
        }

        /// <summary>
        /// Writes a 2-byte count followed by each record. Convert.ToUInt16 throws above 65535
        /// entries.
        /// </summary>
        public void SaveLocalResInfos()
        {
            SecureFileWriter writer = new SecureFileWriter();
            writer.CreateFile(GetLocalInfoPath());
            ushort wsize = Convert.ToUInt16(m_ImageResInfos.Count);
            writer.Write(BitConverter.GetBytes(wsize), 2);
            foreach (KeyValuePair<string, ImageResInfo> item in m_ImageResInfos)
            {
                item.Value.Serialize(writer);
            }
            writer.SaveFile();
        }
        
        /// <summary>
        /// Returns -2 for a missing file, -1 for a bad header, a count over 8192 or any unreadable
        /// record (which also empties the table), and otherwise the number of records kept. Blank
        /// IDs and records that fail CheckFileValidate are skipped.
        /// </summary>
        private int LoadLocalResInfos()
        {
            m_ImageResInfos.Clear();
            if (!System.IO.File.Exists(GetLocalInfoPath()))
            {
                return -2;
            }
            SecureFileReader reader = new SecureFileReader();
            reader.LoadFile(GetLocalInfoPath());
            byte[] tempbuffer = new byte[512];
            if (2 != reader.Read(tempbuffer, 2))
            {
                reader.CloseFile();
                return -1;
            }
            ushort hpool = System.BitConverter.ToUInt16(tempbuffer, 0);
            if (hpool > 8192)
            {
                reader.CloseFile();
                return -1;
            }
            for (int i = 0; i < hpool; i++)
            {
                ImageResInfo iitem = new ImageResInfo();
                if (1 > iitem.DeSerialize(reader, tempbuffer))
                {
                    reader.CloseFile();
                    m_ImageResInfos.Clear();
                    return -1;
                }

                if (!string.IsNullOrEmpty(iitem.m_ID.Trim()) && (iitem.CheckFileValidate()))
                {
                    m_ImageResInfos.Add(iitem.ID, iitem);
                }
            }
            reader.CloseFile();
            return m_ImageResInfos.Count;            
        }

        /// <summary>
        /// Removes every record whose RefCount is 0 or less, whatever DeleteFile returns. The table
        /// is not saved here, and the method always returns false.
        /// </summary>
        public bool ClearWideAssets()
        {
            string[] datakeys = new string[m_ImageResInfos.Count];
            m_ImageResInfos.Keys.CopyTo(datakeys, 0);
            for (int i = 0; i < datakeys.Length; i++)
            {
                if (m_ImageResInfos[datakeys[i]].RefCount <= 0)
                {
                    m_ImageResInfos[datakeys[i]].DeleteFile();
                    m_ImageResInfos.Remove(datakeys[i]);
                }    
            }
            return false;
        }

        /// <summary>
        /// Only caches with m_ResStat 0 are processed. m_ResID is split on ';', e.g. "a;b" loads a
        /// and then b into the same cache, and unknown IDs are skipped. The reference is added
        /// before loading, so it stays even if the load fails.
        /// </summary>
        public IEnumerator CarryImagePkgs(List<ImageAssetCacheClass> cachelist, MonoBehaviour parent)
        {
            foreach (ImageAssetCacheClass cache in cachelist)
            {
                if (cache.m_ResStat == 0)
                {
                    ImageAssetLoadResult result = new ImageAssetLoadResult();
                    string[] resids = cache.m_ResID.Split(new char[]{';'});
                    foreach (var resid in resids)
                    {
                        if (m_ImageResInfos.ContainsKey(resid))
                        {
                            m_ImageResInfos[resid].AddRefID(cache.m_PrefabID);
                            // The same result object is reused for every ID, so it is cleared
                            // before each load.
                            result.m_ImgPak = null;
                            yield return parent.StartCoroutine(m_ImageResInfos[resid].LoadResource(parent, result));
                            if (result.m_ImgPak != null)
                            {
                                cache.CacheImage(result.m_ImgPak);
                            }
                        }
                    }
                }
                
            }
            yield break;
        }

        /// <summary>
        /// Loads the packages when the cache is still at status 0, then refreshes the container's
        /// widgets only if m_ResStat reads 1 after that step.
        /// </summary>
        public IEnumerator CheckImageCache(MonoBehaviour parent, ImageAssetCacheClass cache, GameObject container)
        {
            // if cache not found, cache first.
            if (cache.m_ResStat == 0)
            {
                yield return parent.StartCoroutine(CarryImagePkgs(new List<ImageAssetCacheClass>(new ImageAssetCacheClass[] { cache }), parent));
            }

            // if cache loaded , update sprite material
            if (cache.m_ResStat == 1)
            {
                // Waits until the end of the current frame before updating the widgets.
                yield return new WaitForEndOfFrame();
                cache.UpdateWidgetsImg(container);
            }

        }
    }

}
