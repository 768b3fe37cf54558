/*
 * Keeps a map of model bundle records keyed by ID and persists it as one info file, with the
 * bundles themselves stored under the persistent data folder. RetrieveLocalModelAssetInfos builds
 * a manager from that file, falling back to the prepacked list when the file is missing or
 * unreadable. GenTask compares a server file entry with the stored record and returns a download
 * task when one is needed. That task validates the downloaded bundle, moves it into place and, in
 * FinalAction, hands its results back through UpdateFromDownloadTask. Every change path ends in
 * SaveLocalModelAssetInfos, so the file tracks the map.
 */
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
    public partial class ModelAssetBundleInfoManager
    {
        /// <summary>
        /// Folder that holds the model bundle files; ClearWideFiles scans it and
        /// RetrieveLocalModelAssetInfos creates it.
        /// </summary>
        private static string GetFileStorePath()
        {
            return Application.persistentDataPath + "/Data/ModelRes";
        }
        /// <summary>
        /// The folder is created before loading so later writes into it find it in place. Any
        /// negative load result (-2 no file, -1 bad file) seeds the map from prepacklist; a
        /// readable file with zero records returns 0 and skips that sync.
        /// </summary>
        public static ModelAssetBundleInfoManager RetrieveLocalModelAssetInfos(List<ModelAssetBundleInfo> prepacklist)
        {
            if (!Directory.Exists(ModelAssetBundleInfoManager.GetFileStorePath()))
            {
                Directory.CreateDirectory(ModelAssetBundleInfoManager.GetFileStorePath());
            }
            ModelAssetBundleInfoManager tretinfo = new ModelAssetBundleInfoManager();
            if (tretinfo.LoadLocalModelAssetInfos() < 0)
            {
                tretinfo.SyncPerpackData(prepacklist);
            }

            return tretinfo;
        }

        /// <summary>
        /// Lookup that returns null for an unknown ID instead of throwing.
        /// </summary>
        public ModelAssetBundleInfo GetModelAssetInfo(string ID)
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
        
        /// <summary>
        /// Save Local ModelAssetBundle Info to local
        /// </summary>
        public void SaveLocalModelAssetInfos()
        {
            SecureFileWriter tfWriter = new SecureFileWriter();
            tfWriter.CreateFile(ModelAssetBundleInfoManager.GetLocalInfoPath());

            UInt16 tlen = Convert.ToUInt16(m_ABInfos.Count);
            tfWriter.Write(BitConverter.GetBytes(tlen), 2);

            foreach (KeyValuePair<string, ModelAssetBundleInfo> tpair in m_ABInfos)
            {
                tpair.Value.Serialize(tfWriter);
            }
            tfWriter.SaveFile();
        }

        /// <summary>
        /// Returns -2 if the file is missing, -1 if the count is unreadable, above 8192, or any
        /// record fails to parse, otherwise the number of records kept. Records with a blank ID or
        /// failing CheckFileValidate are skipped, so the result can be smaller than the stored
        /// count.
        /// </summary>
        private int LoadLocalModelAssetInfos()
        {
            m_ABInfos.Clear();
            if (!File.Exists(ModelAssetBundleInfoManager.GetLocalInfoPath()))
            {
                return -2;
            }
            
            SecureFileReader tfReader = new SecureFileReader();
            tfReader.LoadFile(ModelAssetBundleInfoManager.GetLocalInfoPath());
            // Scratch buffer passed to every record's DeSerialize.
            byte[] tbuffer = new byte[512];

            if (2 != tfReader.Read(tbuffer, 2))
            {
                tfReader.CloseFile();
                return -1;
            }
            UInt16 tlen = BitConverter.ToUInt16(tbuffer, 0);
            // Upper bound rejects a corrupt count before the loop tries to read thousands of
            // records.
            if (tlen > 8192)
            {
                tfReader.CloseFile();
                return -1;
            }
            for (int i = 0; i < tlen; i++)
            {
                ModelAssetBundleInfo info = new ModelAssetBundleInfo();
                // Any failed record voids the whole load, so records read so far are cleared and
                // the caller falls back to the prepack data.
                if (info.DeSerialize(tfReader, tbuffer) < 1)
                {
                    // Recovery from Error
                    tfReader.CloseFile();
                    m_ABInfos.Clear();
                    // ~Recovery from Error
                    return -1;
                }
                if (!string.IsNullOrEmpty(info.m_ID.Trim()) && info.CheckFileValidate())
                {
                    m_ABInfos.Add(info.ID, info);
                }
            }
            tfReader.CloseFile();
            return m_ABInfos.Count;
        }

        /// <summary>
        /// An existing record is updated in place and saved only when Update reports a change; a
        /// new record always triggers a save. The new record gets the constant 1 in the same
        /// position the download task passes to GetModelFilePath.
        /// </summary>
        internal void UpdateFromDownloadTask(string id, int ver, string desc, string verdesc, string filepath, string prefabName, List<string> dependentVideo, int minScriptsVersion)
        {
            bool tchanged = true;

            if (m_ABInfos.ContainsKey(id))
            {
                tchanged = m_ABInfos[id].Update(ver, desc, verdesc, filepath, prefabName, dependentVideo, minScriptsVersion);
            }
            else
            {
                m_ABInfos.Add(id, new ModelAssetBundleInfo(id, desc, ver, verdesc, 1, filepath, prefabName, dependentVideo, minScriptsVersion));
            }

            if (tchanged)
            {
                SaveLocalModelAssetInfos();
            }
        }

        /// <summary>
        /// Merges the prepack list into the map: listed IDs are added or updated, and unlisted
        /// records with m_STORETYPE 0 or 2 have their files deleted and are dropped. Saves once at
        /// the end if anything changed and returns that flag.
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

                if (m_ABInfos.ContainsKey(tfileinfo.ID))
                {
                    // Keeps the flag true once any earlier record has changed.
                    tdatachanged = m_ABInfos[tfileinfo.ID].UpdateFromPerpack(tfileinfo) ? true : tdatachanged;
                }
                else
                {
                    m_ABInfos.Add(tfileinfo.ID, new ModelAssetBundleInfo(tfileinfo));
                    tdatachanged = true;
                }
            }

            // Delete Old Local Only Files
            foreach (KeyValuePair<string, ModelAssetBundleInfo> tpair in m_ABInfos)
            {
                if (!tproductids.Contains(tpair.Key))
                {
                    // Example: an unlisted record with m_STORETYPE 1 stays in the map and keeps
                    // its file.
                    if (tpair.Value.m_STORETYPE == 0 || tpair.Value.m_STORETYPE == 2)
                    {
                        tDeleteids.Add(tpair.Key);
                    }
                }
            }
            for (int i = 0; i < tDeleteids.Count; i++)
            {
                // The file is deleted while the record still exists, since the record is what
                // locates it.
                m_ABInfos[tDeleteids[i]].ForceDeleteFile();
                m_ABInfos.Remove(tDeleteids[i]);
                tdatachanged = true;
            }

            if (tdatachanged)
            {
                // Save changed data
                SaveLocalModelAssetInfos();
            }

            return tdatachanged;
        }


        /// <summary>
        /// Rejects entries with a blank ID, a type other than ModelBundle, or a size of 0 or less.
        /// An unknown ID always gets a task; a known ID gets one only when its record's CheckUpdate
        /// accepts the server version.
        /// </summary>
        public ModelAssetBundleDownloadTask GenTask(WebFileInfo finfo)
        {
            if (string.IsNullOrEmpty(finfo.m_ID.Trim()) || finfo.m_Type != (int)ResourceType.ModelBundle || finfo.m_FileSize <= 0)
            {
                return null;
            }
            
            if (m_ABInfos.ContainsKey(finfo.m_ID))
            {
                if (m_ABInfos[finfo.m_ID].CheckUpdate(finfo.m_Ver))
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

        /// <summary>
        /// Placeholder task for a non-blank ID that has no local record; it carries no manager, URL
        /// or destination file.
        /// </summary>
        public ModelAssetBundleDownloadTask GenErrorTask(string id)
        {
            if(string.IsNullOrEmpty(id.Trim()) || m_ABInfos.ContainsKey(id))
            {
                return null;
            }
            else
            {
                return new ModelAssetBundleDownloadTask(id);
            }
        }
        


        /// <summary>
        /// Resets result.m_Result, then gathers the bare file names of all records with m_STORETYPE
        /// above 0 and runs BaseFileResInfo.ClearWideFiles over the store folder with that set as a
        /// child coroutine. Keys are copied to an array first so the loop does not enumerate the
        /// map directly.
        /// </summary>
        public IEnumerator ClearWideFiles(MonoBehaviour parent, FileOpResultClass result)
        {
            result.m_Result = 0;

            string[] tkeys = new string[m_ABInfos.Count];
            m_ABInfos.Keys.CopyTo(tkeys, 0);

            HashSet<string> allfiles = new HashSet<string>();
            allfiles.Clear();
            foreach (string s in tkeys)
            {
                if (m_ABInfos[s].m_STORETYPE > 0)
                {
                    allfiles.Add(BaseFileResInfo.GetBareFileName(m_ABInfos[s].FilePath));
                }
            }
            yield return parent.StartCoroutine(BaseFileResInfo.ClearWideFiles(allfiles, ModelAssetBundleInfoManager.GetFileStorePath(), result));

        }
        
    }





    /// <summary>
    /// DownloadTask of a ModelAssetBundle File
    /// </summary>
    public class ModelAssetBundleDownloadTask : WebClientDownloadBaseClass
    {
        /// <summary>
        /// Filled from the bundle's PackInfo asset in PostCRCCheckAction and passed to the manager
        /// in FinalAction.
        /// </summary>
        public List<string> m_DependentVideoAssets = new List<string>();
        int m_MinScriptsVersion = 0;
        /// <summary>
        /// Null for tasks built from an ID alone.
        /// </summary>
        ModelAssetBundleInfoManager m_Manager;
        /// <summary>
        /// Bare file name that is later stored in the record.
        /// </summary>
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

        /// <summary>
        /// A fresh GUID-based name gives each download its own file, so an older version's file is
        /// not overwritten. The temp path is the destination path plus ".tmp", placing both in the
        /// same folder.
        /// </summary>
        internal ModelAssetBundleDownloadTask(ModelAssetBundleInfoManager manager, WebFileInfo fileinfo)
        {
            m_Manager = manager;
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
        /// Opens the verified temp file as an AssetBundle and reads its PackInfo asset. If the
        /// bundle or PackInfo is missing, the temp file is deleted and the status becomes
        /// ERR_MODELASSET. Otherwise the prefab name, dependent video IDs and minimum scripts
        /// version are kept, the bundle is unloaded, the temp file replaces the destination, and
        /// the status becomes REG_INFILEINFO.
        /// </summary>
        protected override IEnumerator PostCRCCheckAction()
        {
            AssetBundleCreateRequest abr = AssetBundle.LoadFromFileAsync(m_tempFilename);

            yield return abr;

            AssetBundle ab = abr.assetBundle;
            if (ab == null)
            {
                yield return null;
                File.Delete(m_tempFilename);
                m_StatInt = (int)DWLDStatEnum.ERR_MODELASSET;
                yield break;
            }
            
            // Get Package Info
            ModelAssetBundlePackageInfo tpackinfo = ab.LoadAsset<ModelAssetBundlePackageInfo>("PackInfo");
            if (tpackinfo == null)
            {
                // Recovery from Error
                ab.Unload(false);
                yield return null;
                File.Delete(m_tempFilename);
                m_StatInt = (int)DWLDStatEnum.ERR_MODELASSET;
                yield break;
                // ~Recovery from Error
            }
            // Values are copied out before the bundle is unloaded below.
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
            // Unload(false) frees the bundle but leaves objects already loaded from it alive; it
            // must happen before the file is moved.
            ab.Unload(false);
            yield return null;
            // Copy temp file to dest file
            string dfile = ModelAssetBundleInfoManager.GetModelFilePath(m_DestFilename, 1);
            // File.Move throws when the destination exists, so any earlier file there is removed
            // first.
            if (File.Exists(dfile))
            {
                File.Delete(dfile);
            }
            File.Move(m_tempFilename, dfile);
            // ~Copy temp file to dest file
            m_StatInt = (int)DWLDStatEnum.REG_INFILEINFO;
        }

        /// <summary>
        /// Passes the results to the manager, which creates or updates the record and saves the
        /// info file, then marks the task STORED.
        /// </summary>
        protected override IEnumerator FinalAction(MonoBehaviour parent)
        {
            m_Manager.UpdateFromDownloadTask(m_ID, m_NewVer, m_Desc, m_VerDesc, m_DestFilename, m_PrefabName, m_DependentVideoAssets, m_MinScriptsVersion);

            m_StatInt = (int)DWLDStatEnum.STORED;
            yield return null;
        }

    }
}
