/*
 * Tracks model asset bundle records in a dictionary keyed by ID, together with a map of bundle
 * packages keyed by prefab name that is supplied when the manager is built.
 * RetriveLocalModelAssetBundleInfo creates the manager from a prepack list through
 * SyncPerPackData. Data/ModelResInfo.ifo is written by SaveLocal3DModelAssetBundleInfo and read by
 * Load3DModelAssetBundleInfo, using the same layout as images: a 2-byte count followed by the
 * records. A coroutine copies streamingAssets bundles into persistent storage, and product
 * reference counts decide which bundles ClearNoUseFiles may delete. That clean-up also reports
 * when the remaining bundles need a newer app version.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using AssetBundles;
using WebCommu;
namespace ResourceManager
{
    /// <summary>
    /// 子产品资源集合类
    /// 每个子产品每时每刻都不允许加载超过两个ModelAssetBundleInfo中的物体
    /// </summary>
    public partial class ModelAssetBundleInfoManager
    {
        /// <summary>
        /// Model records keyed by ID; loading and syncing use Dictionary.Add, which throws on a
        /// repeated ID.
        /// </summary>
        private Dictionary<string, ModelAssetBundleInfo> m_ABInfos;
        /// <summary>
        /// Stays null until RetriveLocalModelAssetBundleInfo sets it. SyncPerPackData looks up
        /// prefab names in it whenever a listed ID already has a record, so it must be set before
        /// then.
        /// </summary>
        private Dictionary<string, ModelAssetBundlePackageInfo> m_PackAbInfos = null;
        private ModelAssetBundlePackageInfo m_ModelAssetBundlePackageInfo;
        public ModelAssetBundleInfoManager()
        {
            this.m_ABInfos = new Dictionary<string, ModelAssetBundleInfo>();
        }
        #region 静态函数
        /// <summary>
        /// Creates persistentDataPath/Data if needed and returns the path of the model info file
        /// inside it.
        /// </summary>
        public static string GetLocalInfoPath()
        {
            if (!System.IO.Directory.Exists(Application.persistentDataPath + "/Data"))
            {
                System.IO.Directory.CreateDirectory(Application.persistentDataPath + "/Data");
            }
            return Application.persistentDataPath + "/Data/ModelResInfo.ifo";
        }
        /// <summary>
        /// Prefers the copy under persistentDataPath and falls back to streamingAssetsPath; if
        /// neither exists, ModelResMan.Init receives an empty string.
        /// </summary>
        public static ModelResMan RetriveModelResMan()
        {
            string xml = "";
            if(System.IO.File.Exists(Application.persistentDataPath + "/Data/ModelAssetBundleMan.ids"))
            {
                xml = System.IO.File.ReadAllText(Application.persistentDataPath + "/Data/ModelAssetBundleMan.ids");
            }
            else if(System.IO.File.Exists(Application.streamingAssetsPath + "/Data/ModelAssetBundleMan.ids"))
            {
                xml = System.IO.File.ReadAllText(Application.streamingAssetsPath + "/Data/ModelAssetBundleMan.ids");
            }
            return ModelResMan.Init(xml);
        }
        /// <summary>
        /// 取得本机文件存储路径
        /// </summary>
        /// <returns>文件存储路径</returns>
        public static string GetModelFileStorePath()
        {
            return Application.persistentDataPath + "/Data/ModelRes";
        }

        /// <summary>
        /// 取得ModelAssetBundle文件存储路径
        /// </summary>
        /// <param name="fname">文件名</param>
        /// <param name="storetype">存储类型</param>
        /// <returns>文件存储路径</returns>
        public static string GetModelFilePath(string fname, short storetype)
        {
            // Store type 0 maps to streamingAssetsPath and any other value to persistentDataPath.
            // Example: ("m.ab", 0) gives streamingAssetsPath + "/Data/ModelRes/m.ab".
            switch (storetype)
            {
                case 0:
                    return Application.streamingAssetsPath + "/Data/ModelRes/" + fname;
                default:
                    return Application.persistentDataPath + "/Data/ModelRes/" + fname;
            }
        }
        /// <summary>
        /// 取得ModelAssetBundle文件URL
        /// </summary>
        /// <param name="fname">文件名</param>
        /// <param name="storetype">文件存储类型</param>
        /// <returns>WWW加载文件URL</returns>
        public static string GetModelFileURL(string fname, short storetype)
        {
            // Uses the same mapping as GetModelFilePath and produces the same string.
            switch (storetype)
            {
                case 0:
                    return Application.streamingAssetsPath + "/Data/ModelRes/" + fname;
                default:
                    return Application.persistentDataPath + "/Data/ModelRes/" + fname;
            }
        }
        //新建一个内存中的对象队列，这个时候还没有实际的更新过程发生呢
        public static ModelAssetBundleInfoManager RetriveLocalModelAssetBundleInfo(List<ModelAssetBundleInfo> list, Dictionary<string, ModelAssetBundlePackageInfo> packAbInfos)
        {
            ModelAssetBundleInfoManager manager = new ModelAssetBundleInfoManager();
            // Set before syncing because SyncPerPackData reads it for any ID that already has a
            // record; on this new manager that happens only when the list repeats an ID.
            manager.m_PackAbInfos = packAbInfos;
            // The dictionary starts empty, so each listed ID becomes a record, nothing is removed,
            // and this call saves nothing.
            manager.SyncPerPackData(list, null);
            return manager;
        }
        #endregion
        public ModelAssetBundleInfo GetModelAssetBundleInfo(string ID)
        {
            if (m_ABInfos.ContainsKey(ID))
            {
                return m_ABInfos[ID];
            }
            else
            {
                return null;
            }
        }

        public IEnumerator CopyAllStreamingAssetsRes(MonoBehaviour parent)
        {
            // The keys are copied because the loop yields between copies.
            string[] keyarr = new string[m_ABInfos.Count];
            m_ABInfos.Keys.CopyTo(keyarr, 0);
            FileOpResultClass oresult = new FileOpResultClass();
            foreach(string key in keyarr)
            {
                if(m_ABInfos[key].m_STORETYPE== ((int)FILESTORETYPE.STREAMINGASSETS))
                {
                    // Preset to -1 so that a record the copy does not report on stays unmarked.
                    oresult.m_Result = -1;
                    yield return parent.StartCoroutine(m_ABInfos[key].CopyToPersistentPath(parent, oresult));
                    //copy成功以后信息的更新机制
                    if (oresult.m_Result > 0)
                    {
                        // After a successful copy, the record is marked BOTH and the whole info
                        // file is rewritten.
                        m_ABInfos[key].m_STORETYPE = (int)FILESTORETYPE.BOTH;
                        SaveLocal3DModelAssetBundleInfo();
                    }
                }
            }
        }
        /// <summary>
        /// 将模型资源信息，覆盖写入硬盘文件
        /// </summary>
        public void SaveLocal3DModelAssetBundleInfo()
        {
            SecureFileWriter writer = new SecureFileWriter();
            writer.CreateFile(GetLocalInfoPath());
            // Throws OverflowException above 65535 records, while the loader rejects counts above
            // c_MaxResCount (8192).
            ushort headnum = Convert.ToUInt16(this.m_ABInfos.Count);

            writer.Write(System.BitConverter.GetBytes(headnum), 2);
            foreach (KeyValuePair<string, ModelAssetBundleInfo> kvp in this.m_ABInfos)
            {
                kvp.Value.Serialize(writer);
            }
            writer.SaveFile();
        }

        /// <summary>
        /// 从本地加载每个ModelAssetBundleInfo信息
        /// </summary>
        /// <returns>存储中共有几个ModelAssetBundleInfo</returns>
        public int Load3DModelAssetBundleInfo()
        {
            // Every failure path below returns with the dictionary empty.
            m_ABInfos.Clear();
            if (!System.IO.File.Exists(GetLocalInfoPath()))
            {
                return -2;
            }
            // 512 bytes meets the minimum that ModelAssetBundleInfo.DeSerialize checks for, so
            // this buffer is reused for each record.
            byte[] tempbuffer = new byte[512];
            SecureFileReader secfr = new SecureFileReader();
            secfr.LoadFile(GetLocalInfoPath());
            // Return codes match the image loader: -2 for a missing file; -1 for a bad header, too
            // many records or a broken record; otherwise the number of records kept.
            if (2 != secfr.Read(tempbuffer, 2))
            {
                secfr.CloseFile();
                return -1;
            }
            ushort resnum = System.BitConverter.ToUInt16(tempbuffer, 0);
            if (resnum > ResourceHelperClass.c_MaxResCount)
            {
                secfr.CloseFile();
                return -1;
            }
            // The ushort counter matches the ushort count, which is at most 8192 after the check
            // above.
            for (ushort i = 0; i < resnum; ++i)
            {
                ModelAssetBundleInfo info = new ModelAssetBundleInfo();
                if (1 > info.DeSerialize(secfr, tempbuffer))
                {
                    secfr.CloseFile();
                    m_ABInfos.Clear();
                    return -1;
                }
                // Records with a blank ID or a missing file are dropped and vanish from disk on
                // the next save.
                if (!string.IsNullOrEmpty(info.m_ID.Trim()) && info.CheckFileValidate())
                {
                    m_ABInfos.Add(info.ID, info);
                }
            }
            secfr.CloseFile();
            return m_ABInfos.Count;
        }
        /// <summary>
        /// Returns whether any record was added, updated or removed. Unlike the image version, it
        /// does not write the info file.
        /// </summary>
        public bool SyncPerPackData(List<ModelAssetBundleInfo> list ,ModelResMan modelresman)
        {
            HashSet<string> imodelhset = new HashSet<string>();
            List<string> delinfolist = new List<string>();
            imodelhset.Clear();
            delinfolist.Clear();
            bool hasupdate = false;
            foreach(ModelAssetBundleInfo abInfo in list)
            {
                imodelhset.Add(abInfo.ID);
                // New IDs get a copied record. An existing record is updated only when the prepack
                // record's main prefab name is a key in m_PackAbInfos; otherwise the prepack
                // version is ignored for it.
                if (!m_ABInfos.ContainsKey(abInfo.ID))
                {
                    m_ABInfos.Add(abInfo.ID, new ModelAssetBundleInfo(abInfo));
                    hasupdate = true;
                }
                else if (m_PackAbInfos.ContainsKey(abInfo.m_MainPrefabName))
                {//如果里面哪个prefab改变了类型，这个过程不可控
                    // The update call comes first so it runs even when hasupdate is already true.
                    hasupdate = m_ABInfos[abInfo.ID].UpdateFromPerpack(abInfo) || hasupdate;
                }
            }
            //查找需要删除的Model list
            foreach (KeyValuePair<string, ModelAssetBundleInfo> kvp in m_ABInfos)
            {
                // Records the prepack no longer lists are dropped only if their store type is
                // STREAMINGASSETS or BOTH; records of other store types remain.
                if (!imodelhset.Contains(kvp.Key))
                {
                    if(kvp.Value.m_STORETYPE==(int)FILESTORETYPE.STREAMINGASSETS||
                        kvp.Value.m_STORETYPE == (int)FILESTORETYPE.BOTH)
                    {
                        // Keys are collected here and removed afterwards, because a Dictionary
                        // cannot be changed while it is being enumerated.
                        delinfolist.Add(kvp.Key);
                    }
                }
            }
            //删除PerPack中不存在的Model
            for(int i=0;i< delinfolist.Count;++i)
            {
                // Deletes the persistent file when the store type is above STREAMINGASSETS, then
                // removes the record in either case.
                m_ABInfos[delinfolist[i]].ForceDeleteFile();
                m_ABInfos.Remove(delinfolist[i]);
                hasupdate = true;
            }
            return hasupdate;
        }
        /// <summary>
        /// Returns 1 when AddRefID reports a change, 0 when it does not, and -1 for an unknown ID;
        /// DecRef(id, pid) uses the same codes.
        /// </summary>
        public int AddRef(string id, int pid)
        {
            if (m_ABInfos.ContainsKey(id))
            {
                if (m_ABInfos[id].AddRefID(pid))
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            return -1;
        }
        public int DecRef(string id, int pid)
        {
            if (m_ABInfos.ContainsKey(id))
            {
                if (m_ABInfos[id].RemoveRefID(pid))
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            return -1;
        }
        /// <summary>
        /// 删除ref
        /// </summary>
        /// <param name="pid">产品id</param>
        /// <returns>影响条数</returns>
        public int DecRef(int pid)
        {
            // Counts the records whose RemoveRefID returned true for this product.
            string[] keyarr = new string[m_ABInfos.Count];
            m_ABInfos.Keys.CopyTo(keyarr, 0);
            int count = 0;
            foreach (string key in keyarr)
            {
                count += m_ABInfos[key].RemoveRefID(pid) ? 1 : 0;
            }
            return count;
        }

        public void ClearRef()
        {
            string[] keyarr = new string[m_ABInfos.Count];
            m_ABInfos.Keys.CopyTo(keyarr, 0);

            foreach (string key in keyarr)
            {
                m_ABInfos[key].ClearRef();
            }
        }
        /// <summary>
        /// 清除没有引用的缓存文件
        /// </summary>
        /// <param name="parent">挂载类</param>
        /// <param name="result">影响条数</param>
        /// <returns></returns>
        public IEnumerator ClearNoUseFiles(MonoBehaviour parent, FileOpResultClass result)
        {
            result.m_Result = 0;
            string[] keyarr = new string[m_ABInfos.Count];
            m_ABInfos.Keys.CopyTo(keyarr, 0);
            ModelResCoroutine rescoroutine = new ModelResCoroutine();
            HashSet<string> allfiles = new HashSet<string>();
            allfiles.Clear();
            // Holds the IDs of persistent-side records whose minimum scripts version is above the
            // running app's ScriptsVersion.
            HashSet<string> needscripts = new HashSet<string>();
            needscripts.Clear();
            foreach (string key in keyarr)
            {
                // Names and version checks cover only records stored above STREAMINGASSETS. They
                // are gathered before deletion in the same iteration, so deleted records are
                // included.
                if (m_ABInfos[key].m_STORETYPE > (int)FILESTORETYPE.STREAMINGASSETS)
                {
                    allfiles.Add(BaseFileResInfo.GetBareFileName(m_ABInfos[key].FilePath));
                    if (m_ABInfos[key].m_MinScriptsVersion > global::ResourceManager.ResourceManager.inst.ScriptsVersion)
                    {
                        needscripts.Add(key);
                    }
                }
                // An unreferenced record is deleted only when DeleteFile succeeds; then the record
                // is removed, counted, and its package is deleted.
                if (m_ABInfos[key].RefCount <= 0)
                {
                    if (m_ABInfos[key].DeleteFile())
                    {
                        m_ABInfos.Remove(key);
                        ++result.m_Result;
                        // DelModelABPack runs as a nested coroutine for the deleted key, and the
                        // loop then continues on the next frame.
                        yield return parent.StartCoroutine(rescoroutine.DelModelABPack(key));
                        yield return null;
                    }
                }
            }
            // The info file is rewritten only after at least one deletion.
            if (result.m_Result > 0)
            {
                SaveLocal3DModelAssetBundleInfo();
            }
            // Passes the collected names and the model store folder to
            // BaseFileResInfo.ClearWideFiles, which shares the same result object.
            yield return parent.StartCoroutine(BaseFileResInfo.ClearWideFiles(allfiles, GetModelFileStorePath(), result));
            // Only records still present count toward the required version. Example: needs of 12
            // and 15, with the 15 record deleted, leave maxs at 12, which
            // GetVersionNameByCodeVersion turns into the version name shown.
            if (needscripts.Count > 0)
            {
                int maxs = 0;
                foreach (string key in needscripts)
                {
                    if (m_ABInfos.ContainsKey(key) && maxs < m_ABInfos[key].m_MinScriptsVersion)
                    {
                        maxs = m_ABInfos[key].m_MinScriptsVersion;
                    }
                }
                ErrorHandling.DisplayError("For some new demonstration needs, a new app version (v." + global::ResourceManager.ResourceManager.inst.GetVersionNameByCodeVersion(maxs) + " or newer) will be required to use.");
            }
        }

        public IEnumerator ClearWideStoreTypeFiles(MonoBehaviour parent, FileOpResultClass result)
        {
            // Collects names without reference checks or record deletion, then runs only
            // ClearWideFiles.
            result.m_Result = 0;
            string[] keyarr = new string[m_ABInfos.Count];
            m_ABInfos.Keys.CopyTo(keyarr, 0);
            HashSet<string> allfiles = new HashSet<string>();
            allfiles.Clear();
            foreach (string key in keyarr)
            {
                if (m_ABInfos[key].m_STORETYPE > (int)FILESTORETYPE.STREAMINGASSETS)
                {
                    allfiles.Add(BaseFileResInfo.GetBareFileName(m_ABInfos[key].FilePath));
                }
            }
            yield return parent.StartCoroutine(BaseFileResInfo.ClearWideFiles(allfiles, GetModelFileStorePath(), result));
        }
    }
}
