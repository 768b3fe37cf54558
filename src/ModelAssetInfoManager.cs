using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using WebCommu;
using System;

namespace ResourceManager
{
    /// <summary>
    /// Management class for ModelAssetBundle Assets
    /// </summary>
    public class ModelAssetBundleInfoManager
    {
        /// <summary>
        /// Ensures the Data folder exists before the index path is returned, so the caller can
        /// create the file without checking first.
        /// </summary>
        public static string GetLocalInfoPath()
        {
            if (!Directory.Exists(Application.persistentDataPath + "/Data"))
            {
                Directory.CreateDirectory(Application.persistentDataPath + "/Data");
            }
            return Application.persistentDataPath + "/Data/ModelAssetsInfo.ifo";
        }
        private static string GetFileStorePath()
        {
            return Application.persistentDataPath + "/Data/ModelAsset";
        }
        /// <summary>
        /// Store type 0 resolves to the read-only StreamingAssets copy; any other value resolves to
        /// the persistent data folder.
        /// </summary>
        public static string GetModelFilePath(string fname, short storetype)
        {
            if (storetype == 0)
            {
                return Application.streamingAssetsPath + "/Data/ModelAsset/" + fname;
            }
            else
            {
                return Application.persistentDataPath + "/Data/ModelAsset/" + fname;
            }
        }

        public static string GetModelFileURL(string fname, short storetype)
        {
            if (storetype == 0)
            {
                return Application.streamingAssetsPath + "/Data/ModelAsset/" + fname;
            }
            else
            {
                return Application.persistentDataPath + "/Data/ModelAsset/" + fname;
            }
        }

        Dictionary<string, ModelAssetBundleInfo> m_ModelAssetBundleInfos;

        public ModelAssetBundleInfoManager()
        {
            m_ModelAssetBundleInfos = new Dictionary<string, ModelAssetBundleInfo>();
        }

        /// <summary>
        /// Builds the manager from the local index. When loading fails (a missing file gives -2, a
        /// corrupt one -1), the prepackaged list seeds the index instead. A valid but empty index
        /// returns 0 and skips the seeding.
        /// </summary>
        public static ModelAssetBundleInfoManager RetrieveLocalModelAssetInfos(List<ModelAssetBundleInfo> prepacklist)
        {
            if (!Directory.Exists(ModelAssetBundleInfoManager.GetFileStorePath()))
            {
                Directory.CreateDirectory(ModelAssetBundleInfoManager.GetFileStorePath());
            }
            ModelAssetBundleInfoManager tretinfo = new ModelAssetBundleInfoManager();
            // Only a negative result triggers the seeding, so an index that loads with zero
            // entries stays empty.
            if (tretinfo.LoadLocalModelAssetInfos() < 0)
            {
                tretinfo.SyncPerpackData(prepacklist);
            }

            return tretinfo;
        }

        public ModelAssetBundleInfo GetModelAssetInfo(string ID)
        {
            if (m_ModelAssetBundleInfos.ContainsKey(ID))
            {
                return m_ModelAssetBundleInfos[ID];
            }
            else
            {
                return null;
            }
        }
        
        // Copy all models in Streaming Assets to Persistent Data Path for future use
        public IEnumerator CopyAllStreamingAssetsRes(MonoBehaviour parent)
        {
            // The keys are copied first because the loop writes to the dictionary and yields, and
            // a live key enumerator would be invalidated.
            string[] tkeys = new string[m_ModelAssetBundleInfos.Count];
            m_ModelAssetBundleInfos.Keys.CopyTo(tkeys, 0);

            FileOpResultClass tresult = new FileOpResultClass();
            
            // Check the storetype of each target file info
            // If it is stored in streaming assets folder (0), copy it to persistent data folder
            foreach (string s in tkeys)
            {
                if (m_ModelAssetBundleInfos[s].m_STORETYPE == 0)
                {
                    // The result is reset before each copy, so a success left over from the
                    // previous entry cannot mark this one as copied.
                    tresult.m_Result = -1;
                    yield return parent.StartCoroutine(m_ModelAssetBundleInfos[s].CopyToPersistentPath(parent, tresult));
                    
                    if (tresult.m_Result > 0)
                    {
                        // Type 2 marks a prepackaged model that now lives in persistent storage.
                        // The index is saved after each copy, so progress survives an interruption
                        // partway through.
                        m_ModelAssetBundleInfos[s].m_STORETYPE = 2;
                        SaveLocalModelAssetInfos();
                    }
                }
            }
        }

        /// <summary>
        /// Save Local ModelAssetBundle Info to local
        /// </summary>
        public void SaveLocalModelAssetInfos()
        {
            SecureFileWriter tfWriter = new SecureFileWriter();
            tfWriter.CreateFile(ModelAssetBundleInfoManager.GetLocalInfoPath());

            UInt16 tlen = Convert.ToUInt16(m_ModelAssetBundleInfos.Count);
            tfWriter.Write(BitConverter.GetBytes(tlen), 2);

            foreach (KeyValuePair<string, ModelAssetBundleInfo> tpair in m_ModelAssetBundleInfos)
            {
                tpair.Value.Serialize(tfWriter);
            }
            tfWriter.SaveFile();
        }

        /// <summary>
        /// Returns -2 when no file exists, -1 on a short or corrupt read (the dictionary is left
        /// empty), and otherwise the number of entries kept.
        /// </summary>
        private int LoadLocalModelAssetInfos()
        {
            m_ModelAssetBundleInfos.Clear();
            if (!File.Exists(ModelAssetBundleInfoManager.GetLocalInfoPath()))
            {
                return -2;
            }
            
            SecureFileReader tfReader = new SecureFileReader();
            tfReader.LoadFile(ModelAssetBundleInfoManager.GetLocalInfoPath());
            // This shared scratch buffer is handed to each entry's DeSerialize.
            byte[] tbuffer = new byte[512];

            if (2 != tfReader.Read(tbuffer, 2))
            {
                tfReader.CloseFile();
                return -1;
            }
            UInt16 tlen = BitConverter.ToUInt16(tbuffer, 0);
            // A count above 8192 is treated as corruption rather than being read.
            if (tlen > 8192)
            {
                tfReader.CloseFile();
                return -1;
            }
            for (int i = 0; i < tlen; i++)
            {
                ModelAssetBundleInfo ttkf = new ModelAssetBundleInfo();
                if (ttkf.DeSerialize(tfReader, tbuffer) < 1)
                {
                    // Recovery from Error
                    tfReader.CloseFile();
                    m_ModelAssetBundleInfos.Clear();
                    // ~Recovery from Error
                    return -1;
                }
                // Entries with a blank ID or a failed file check are skipped without failing the
                // load. The returned count can therefore be lower than the stored count.
                if (!string.IsNullOrEmpty(ttkf.m_ID.Trim()) && ttkf.CheckFileValidate())
                {
                    m_ModelAssetBundleInfos.Add(ttkf.ID, ttkf);
                }
            }
            tfReader.CloseFile();
            return m_ModelAssetBundleInfos.Count;
        }

        /// <summary>
        /// A new id is added with store type 1, meaning downloaded. The index is saved only when
        /// something changed.
        /// </summary>
        internal void UpdateFromDownloadTask(string id, int ver, string desc, string verdesc, string filepath, string prefabName, List<string> dependentVideo, int minScriptsVersion)
        {
            bool tchanged = true;

            if (m_ModelAssetBundleInfos.ContainsKey(id))
            {
                tchanged = m_ModelAssetBundleInfos[id].Update(ver, desc, verdesc, filepath, prefabName, dependentVideo, minScriptsVersion);
            }
            else
            {
                m_ModelAssetBundleInfos.Add(id, new ModelAssetBundleInfo(id, desc, ver, verdesc, (short)1, filepath, prefabName, dependentVideo, minScriptsVersion));
            }

            if (tchanged)
            {
                SaveLocalModelAssetInfos();
            }
        }

        /// <summary>
        /// Merges the prepackaged list into the index and removes local entries of type 0 or 2 that
        /// no longer appear in that list. Downloaded entries (type 1) are kept. Returns whether
        /// anything changed, and saves when it did.
        /// </summary>
        public bool SyncPerpackData(List<ModelAssetBundleInfo> list)
        {
            HashSet<string> tproductids = new HashSet<string>();
            List<string> tDeleteids = new List<string>();

            tproductids.Clear();
            tDeleteids.Clear();

            bool tdatachanged = false;
            for (int i = 0; i < list.Count; i++)
            {
                ModelAssetBundleInfo tfileinfo = list[i];
                tproductids.Add(tfileinfo.ID);

                if (m_ModelAssetBundleInfos.ContainsKey(tfileinfo.ID))
                {
                    // The ternary keeps the flag true once any entry has changed.
                    tdatachanged = m_ModelAssetBundleInfos[tfileinfo.ID].UpdateFromPerpack(tfileinfo) ? true : tdatachanged;
                }
                else
                {
                    m_ModelAssetBundleInfos.Add(tfileinfo.ID, new ModelAssetBundleInfo(tfileinfo));
                    tdatachanged = true;
                }
            }

            // Delete Old Local Only Files
            foreach (KeyValuePair<string, ModelAssetBundleInfo> tpair in m_ModelAssetBundleInfos)
            {
                if (!tproductids.Contains(tpair.Key))
                {
                    if (tpair.Value.m_STORETYPE == 0 || tpair.Value.m_STORETYPE == 2)
                    {
                        tDeleteids.Add(tpair.Key);
                    }
                }
            }
            // Deletion is deferred to this second loop because removing keys while enumerating the
            // dictionary would throw.
            for (int i = 0; i < tDeleteids.Count; i++)
            {
                m_ModelAssetBundleInfos[tDeleteids[i]].ForceDeleteFile();
                m_ModelAssetBundleInfos.Remove(tDeleteids[i]);
                tdatachanged = true;
            }

            if (tdatachanged)
            {
                // Save changed data
                SaveLocalModelAssetInfos();
            }

            return tdatachanged;
        }


        public ModelAssetBundleDownloadTask GenTask(WebFileInfo finfo)
        {
            // Only type-2 entries with an ID and a positive size become tasks.
            if (string.IsNullOrEmpty(finfo.m_ID.Trim()) || finfo.m_Type != 2 || finfo.m_FileSize <= 0)
            {
                return null;
            }
            
            if (m_ModelAssetBundleInfos.ContainsKey(finfo.m_ID))
            {
                // A known ID gets a task only when CheckUpdate accepts the offered version.
                if (m_ModelAssetBundleInfos[finfo.m_ID].CheckUpdate(finfo.m_Ver))
                {
                    return new ModelAssetBundleDownloadTask(this, finfo);
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return new ModelAssetBundleDownloadTask(this, finfo);
            }
        }

        public ModelAssetBundleDownloadTask GenErrorTask(string id)
        {
            // An error task is made only for IDs not already in the index.
            if(string.IsNullOrEmpty(id.Trim()) || m_ModelAssetBundleInfos.ContainsKey(id))
            {
                return null;
            }
            else
            {
                return new ModelAssetBundleDownloadTask(id);
            }
        }
        
        /// <summary>
        /// Returns 1 if the reference was added, 0 if AddRefID refused it, and -1 if the id is
        /// unknown. DecRef uses the same codes.
        /// </summary>
        public int AddRef(string id, int pid)
        {
            if (m_ModelAssetBundleInfos.ContainsKey(id))
            {
                if (m_ModelAssetBundleInfos[id].AddRefID(pid))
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
            if (m_ModelAssetBundleInfos.ContainsKey(id))
            {
                if (m_ModelAssetBundleInfos[id].RemoveRefID(pid))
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
        /// Removes the product from every model and returns how many models held it.
        /// </summary>
        public int DecRef(int pid)
        {
            string[] tkeys = new string[m_ModelAssetBundleInfos.Count];
            m_ModelAssetBundleInfos.Keys.CopyTo(tkeys, 0);

            int tcount = 0;
            foreach (string s in tkeys)
            {
                tcount += m_ModelAssetBundleInfos[s].RemoveRefID(pid) ? 1 : 0;
            }
            return tcount;
        }

        public void ClearRef()
        {
            string[] tkeys = new string[m_ModelAssetBundleInfos.Count];
            m_ModelAssetBundleInfos.Keys.CopyTo(tkeys, 0);

            foreach (string s in tkeys)
            {
                m_ModelAssetBundleInfos[s].ClearRef();
            }
        }

        /// <summary>
        /// Removes entries with no references whose file delete succeeded, then clears stray files
        /// in the store folder. The file set is collected before any removal, so the files of
        /// entries removed in this pass are also absent from it.
        /// </summary>
        public IEnumerator ClearNoUseFiles(MonoBehaviour parent, FileOpResultClass result)
        {
            result.m_Result = 0;
            string[] tkeys = new string[m_ModelAssetBundleInfos.Count];
            m_ModelAssetBundleInfos.Keys.CopyTo(tkeys, 0);

            HashSet<string> allfiles = new HashSet<string>();
            allfiles.Clear();

            foreach (string s in tkeys)
            {
                // Only non-streaming entries have files under the persistent store, so only those
                // are kept off the wide clean.
                if (m_ModelAssetBundleInfos[s].m_STORETYPE > 0)
                {
                    allfiles.Add(BaseFileResInfo.GetBareFileName(m_ModelAssetBundleInfos[s].FilePath));
                }
                if (m_ModelAssetBundleInfos[s].RefCount <= 0 && m_ModelAssetBundleInfos[s].DeleteFile())
                {
                    m_ModelAssetBundleInfos.Remove(s);
                    // The result is counted here and then reset by ClearWideFiles, because this
                    // method sets m_Result to 0 before it runs.
                    result.m_Result += 1;
                    yield return null;
                }
            }
            if (result.m_Result > 0)
            {
                // Save changed data
                SaveLocalModelAssetInfos();
            }

            yield return parent.StartCoroutine(BaseFileResInfo.ClearWideFiles(allfiles, ModelAssetBundleInfoManager.GetFileStorePath(), result));
        }



        /// <summary>
        /// Deletes files in the store folder that no indexed entry of type above 0 refers to.
        /// </summary>
        public IEnumerator ClearWideFiles(MonoBehaviour parent, FileOpResultClass result)
        {
            result.m_Result = 0;

            string[] tkeys = new string[m_ModelAssetBundleInfos.Count];
            m_ModelAssetBundleInfos.Keys.CopyTo(tkeys, 0);

            HashSet<string> allfiles = new HashSet<string>();
            allfiles.Clear();
            foreach (string s in tkeys)
            {
                if (m_ModelAssetBundleInfos[s].m_STORETYPE > 0)
                {
                    allfiles.Add(BaseFileResInfo.GetBareFileName(m_ModelAssetBundleInfos[s].FilePath));
                }
            }
            yield return parent.StartCoroutine(BaseFileResInfo.ClearWideFiles(allfiles, ModelAssetBundleInfoManager.GetFileStorePath(), result));

        }
        
    }





    /// <summary>
    /// DownloadTask of a ModelAssetBundle File
    /// </summary>
    public class ModelAssetBundleDownloadTask : DownloadBaseClass_2
    {
        public List<string> m_DependentVideoAssets = new List<string>();
        int m_MinScriptsVersion = 0;
        ModelAssetBundleInfoManager m_Manager;
        string m_DestFilename;
        string m_Desc;
        int m_NewVer;
        string m_VerDesc;
        string m_PrefabName;
        /// <summary>
        /// Note that this constructor results in an task with FilePath & FileCRC not valid
        /// </summary>
        internal ModelAssetBundleDownloadTask(string id)
        {
            m_Manager = null;
            m_DestFilename = "";

            m_URL = "";
            m_Size = 0;
            m_CRCCode = 0;
            m_NewVer = 0;

            m_ID = id;
            m_Desc = "";
            m_VerDesc = "";
        }

        internal ModelAssetBundleDownloadTask(ModelAssetBundleInfoManager manager, WebFileInfo fileinfo)
        {
            m_Manager = manager;
            // A GUID name keeps a new download from overwriting a file that is still referenced by
            // an older version.
            m_DestFilename = "mod_" + ResourceHelperClass.GetGUIDName() + ".bundle";
            m_tempFilename = ModelAssetBundleInfoManager.GetModelFilePath(m_DestFilename, 1) + ".tmp";

            m_URL = fileinfo.m_FileURL;
            m_Size = fileinfo.m_FileSize;
            m_CRCCode = fileinfo.m_FileCRC;
            m_NewVer = fileinfo.m_Ver;

            m_ID = fileinfo.m_ID;
            m_Desc = fileinfo.m_Desc;
            m_VerDesc = fileinfo.m_VerDesc;
        }

        /// <summary>
        /// Checks that the downloaded file is a loadable bundle that holds a PackInfo asset. It
        /// then reads the metadata and moves the temp file into place. On failure the temp file is
        /// deleted and the status is set to ERR_MODELASSET.
        /// </summary>
        protected override IEnumerator PostCRCCheckAction()
        {
            AssetBundleCreateRequest tformsync = AssetBundle.LoadFromFileAsync(m_tempFilename);

            yield return tformsync;

            AssetBundle tserret = tformsync.assetBundle;
            if (tserret == null)
            {
                yield return null;
                File.Delete(m_tempFilename);
                m_StatInt = (int)DWLDStatEnum.ERR_MODELASSET;
                yield break;
            }
            
            // Get Package Info
            ModelAssetBundlePackageInfo tpackinfo = tserret.LoadAsset<ModelAssetBundlePackageInfo>("PackInfo");
            if (tpackinfo == null)
            {
                // Recovery from Error
                tserret.Unload(false);
                yield return null;
                File.Delete(m_tempFilename);
                m_StatInt = (int)DWLDStatEnum.ERR_MODELASSET;
                yield break;
                // ~Recovery from Error
            }
            m_PrefabName = string.Copy(tpackinfo.m_MainPrefabName);
            // Get Dependent AssetBundles (Video AssetBundles, etc.)
            m_DependentVideoAssets.Clear();
            for (int i = 0; i < tpackinfo.m_DependentVideoID.Length; i++)
            {
                m_DependentVideoAssets.Add(string.Copy(tpackinfo.m_DependentVideoID[i]));
            }
            m_MinScriptsVersion = tpackinfo.m_MinScriptsVersion;
            

            // Unload File
            yield return null;
            // The bundle must be unloaded before File.Move, or the open file could block the move.
            tserret.Unload(false);
            yield return null;
            // Copy temp file to dest file
            string dfile = ModelAssetBundleInfoManager.GetModelFilePath(m_DestFilename, 1);
            if (File.Exists(dfile))
            {
                File.Delete(dfile);
            }
            File.Move(m_tempFilename, dfile);
            // ~Copy temp file to dest file
            m_StatInt = (int)DWLDStatEnum.REG_INFILEINFO;
        }

        /// <summary>
        /// Registers the finished download with the manager, which saves the index when it changed.
        /// </summary>
        protected override IEnumerator FinalAction(MonoBehaviour parent)
        {
            m_Manager.UpdateFromDownloadTask(m_ID, m_NewVer, m_Desc, m_VerDesc, m_DestFilename, m_PrefabName, m_DependentVideoAssets, m_MinScriptsVersion);

            m_StatInt = (int)DWLDStatEnum.STORED;
            yield return null;
        }

    }
}
