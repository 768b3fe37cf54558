/*
 * Keeps a catalog of target asset bundles keyed by ID and stores it as one binary index file under
 * persistentDataPath/Data. The catalog is reconciled against a prepackaged list, finished
 * downloads and reference counts. RetrieveLocalTargetAssetInfos is the entry point: it loads the
 * index and seeds it from the prepackaged list only when loading fails. Store type 0 resolves
 * under streamingAssetsPath and any other value under persistentDataPath, so copying and cleanup
 * treat type 0 entries differently. Adding, updating, copying or removing entries rewrites the
 * whole index through SaveLocalTargetAssetInfos, while the reference-count methods change memory
 * only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using WebCommu;

namespace ResourceManager {
    public class TargetAssetBundleInfoManager {
        /// <summary>
        /// Catalog keyed by bundle ID. SaveLocalTargetAssetInfos writes every value in it, and
        /// LoadLocalTargetAssetInfos rebuilds it from the file.
        /// </summary>
        private Dictionary<string, TargetAssetBundleInfo> m_TargetAssetBundleInfos;

        public TargetAssetBundleInfoManager() {
            m_TargetAssetBundleInfos = new Dictionary<string, TargetAssetBundleInfo>();
        }

        /// <summary>
        /// Creates the Data folder before returning the index path, so a following file write does
        /// not fail on a missing directory.
        /// </summary>
        public static string GetLocalInfoPath() {
            if(!Directory.Exists(Application.persistentDataPath + "/Data")) {
                Directory.CreateDirectory(Application.persistentDataPath + "/Data");
            }
            return Application.persistentDataPath + "/Data/TargetAssetsInfo.ifo";
        }

        private static string GetFileStorePath() {
            return Application.persistentDataPath + "/Data/TargetAsset";
        }

        /// <summary>
        /// Store type 0 maps under streamingAssetsPath and any other value under
        /// persistentDataPath; e.g. fname "a.bundle" with store type 2 gives persistentDataPath +
        /// "/Data/TargetAsset/a.bundle".
        /// </summary>
        public static string GetTargetFilePath(string fname, short storetype) {
            if (storetype == 0) {
                return Application.streamingAssetsPath + "/Data/TargetAsset/" + fname;
            } else {
                return Application.persistentDataPath + "/Data/TargetAsset/" + fname;
            }
        }

        public static string GetTargetFileURL(string fname, short storetype) {
            if (storetype == 0) {
                return Application.streamingAssetsPath + "/Data/TargetAsset/" + fname;
            } else {
                return Application.persistentDataPath + "/Data/TargetAsset/" + fname;
            }
        }

        /// <summary>
        /// Creates the download folder, then loads the saved index. The prepackaged list is applied
        /// only on a negative load result (missing file or unreadable data), so an index that loads
        /// with zero usable entries is kept as is.
        /// </summary>
        public static TargetAssetBundleInfoManager RetrieveLocalTargetAssetInfos(List<TargetAssetBundleInfo> prepacklist) {
            if (!Directory.Exists(GetFileStorePath())) {
                Directory.CreateDirectory(GetFileStorePath());
            }
            TargetAssetBundleInfoManager result = new TargetAssetBundleInfoManager();
            if (0 > result.LoadLocalTargetAssetInfos()) {
                result.SyncPerpackData(prepacklist);
            }
            return result;
        }

        public TargetAssetBundleInfo GetTargetAssetInfo(string ID) {
            if (m_TargetAssetBundleInfos.ContainsKey(ID)) { return m_TargetAssetBundleInfos[ID]; }
            return null;
        }

        /// <summary>
        /// Coroutine that copies each store-type-0 bundle into persistent storage one after
        /// another, working from a snapshot of the keys.
        /// </summary>
        public System.Collections.IEnumerator CopyAllStreamingAssetsRes(MonoBehaviour parent) {
            string[] keylist = new string[m_TargetAssetBundleInfos.Count];
            m_TargetAssetBundleInfos.Keys.CopyTo(keylist, 0);
            FileOpResultClass result = new FileOpResultClass();
            foreach (string id in keylist) {
                if (m_TargetAssetBundleInfos[id].m_STORETYPE == 0) {
                    // Reset to -1 before each copy so a success value left by the previous bundle
                    // cannot be read as this one's.
                    result.m_Result = -1;
                    yield return parent.StartCoroutine(m_TargetAssetBundleInfos[id].CopyToPersistentPath(parent, result));
                    if (result.m_Result > 0) {
                        // Only a positive result moves the entry to store type 2, and it is saved
                        // at once, so finished copies stay recorded even if a later copy fails.
                        m_TargetAssetBundleInfos[id].m_STORETYPE = 2;
                        SaveLocalTargetAssetInfos();
                    }
                }
            }
        }

        public void SaveLocalTargetAssetInfos() {
            // records all BundleInfo data
            SecureFileWriter infowriter = new SecureFileWriter();
            infowriter.CreateFile(GetLocalInfoPath());
            // The header is the entry count as two unsigned bytes in machine byte order; three
            // entries write 2 header bytes and then three records. Convert.ToUInt16 throws
            // OverflowException above 65535, and loading rejects counts above 8192.
            UInt16 datasize = Convert.ToUInt16(m_TargetAssetBundleInfos.Count);
            infowriter.Write(BitConverter.GetBytes(datasize), BitConverter.GetBytes(datasize).Length);
            foreach (var element in m_TargetAssetBundleInfos) {
                element.Value.Serialize(infowriter);
            }
            infowriter.SaveFile();
        }

        /// <summary>
        /// Returns -2 when the file is missing. Returns -1 for a short header, a count above 8192
        /// or a record that fails to deserialize, leaving the catalog empty. Otherwise returns the
        /// number of entries kept.
        /// </summary>
        private int LoadLocalTargetAssetInfos() {
            m_TargetAssetBundleInfos.Clear();
            if (!File.Exists(GetLocalInfoPath())) {
                return -2;
            }

            SecureFileReader infoinput = new SecureFileReader();
            infoinput.LoadFile(GetLocalInfoPath());

            // One 512-byte scratch buffer is shared by the header read and every record's
            // DeSerialize call.
            byte[] tempshortbuffer = new byte[512];
            if (2 != infoinput.Read(tempshortbuffer, 2)) {
                infoinput.CloseFile();
                return -1;
            }
            UInt16 infocount = BitConverter.ToUInt16(tempshortbuffer, 0);
            if (infocount > 8192) {
                infoinput.CloseFile();
                return -1;
            }
            for (int ec = 0; ec < infocount; ++ec) {
                TargetAssetBundleInfo newres = new TargetAssetBundleInfo();
                if (1 > newres.DeSerialize(infoinput, tempshortbuffer)) {
                    infoinput.CloseFile();
                    m_TargetAssetBundleInfos.Clear();
                    return -1;
                }
                // A record with a blank ID, or whose file fails CheckFileValidate, is dropped but
                // reading continues, so the returned count can be below the header count, even
                // zero.
                if ((!string.IsNullOrEmpty(newres.m_ID.Trim())) && newres.CheckFileValidate()) {
                    m_TargetAssetBundleInfos.Add(newres.ID, newres);
                }
            }
            infoinput.CloseFile();

            return m_TargetAssetBundleInfos.Count;
        }

        /// <summary>
        /// An existing entry is updated and reports whether it changed, while an unknown ID is
        /// added with store type 1; the index is saved only on a change, and a new entry always
        /// counts as one.
        /// </summary>
        internal void UpdateFromDownloadTask(string id, int ver, string desc, string verdesc, string filepath,
                                             string prefabName, List<string> dependentModel, List<string> dependentDataset, int minScriptsVersion) {
            bool changed = true;
            if (m_TargetAssetBundleInfos.ContainsKey(id)) {
                changed = m_TargetAssetBundleInfos[id].Update(ver, desc, verdesc, 
                                                              filepath, prefabName,
                                                              dependentModel, dependentDataset, 
                                                              minScriptsVersion);
            } else {
                m_TargetAssetBundleInfos.Add(id, new TargetAssetBundleInfo(id, desc, ver, verdesc, 
                                      1, 
                                      filepath, prefabName, dependentModel, 
                                      dependentDataset, minScriptsVersion));
            }
            if (changed) {
                SaveLocalTargetAssetInfos();
            }
        }

        /// <summary>
        /// Listed IDs are added or updated; unlisted entries of store type 0 or 2 have their files
        /// force-deleted and are removed, while other unlisted store types stay. Returns true, and
        /// saves once, if anything was added, updated or removed.
        /// </summary>
        public bool SyncPerpackData(List<TargetAssetBundleInfo> list) {
            HashSet<string> allinfo = new HashSet<string>();
            List<string> deletelist = new List<string>();
            allinfo.Clear();
            deletelist.Clear();
            bool result = false;
            for (int ec = 0; ec < list.Count; ++ec) {
                TargetAssetBundleInfo thisinfo = list[ec];
                allinfo.Add(thisinfo.ID);
                if (m_TargetAssetBundleInfos.ContainsKey(thisinfo.ID)) {
                    // The ternary keeps result true once any earlier update has reported a change.
                    result = m_TargetAssetBundleInfos[thisinfo.ID].UpdateFromPerpack(thisinfo) ? true : result;
                } else {
                    m_TargetAssetBundleInfos.Add(thisinfo.ID, new TargetAssetBundleInfo(thisinfo));
                    result = true;
                }
            }

            foreach (var kvpair in m_TargetAssetBundleInfos) {
                if (!allinfo.Contains(kvpair.Key)) {
                    if ((kvpair.Value.m_STORETYPE == 0) ||
                        (kvpair.Value.m_STORETYPE == 2)) {
                        deletelist.Add(kvpair.Key);
                    }
                }
            }
            // Removal runs after the enumeration because removing from a Dictionary inside its
            // foreach throws InvalidOperationException.
            for (int ec = 0; ec < deletelist.Count; ++ec) {
                m_TargetAssetBundleInfos[deletelist[ec]].ForceDeleteFile();
                m_TargetAssetBundleInfos.Remove(deletelist[ec]);
                result = true;
            }
            if (result) {
                SaveLocalTargetAssetInfos();
            }

            return result;
        }

        /// <summary>
        /// Returns a task only for a non-blank ID of type TargetBundle with a positive size, and
        /// for a known ID only when its CheckUpdate accepts the server version.
        /// </summary>
        public TargetAssetDownloadTask GenTask(WebCommu.WebFileInfo finfo) {
            if ((string.IsNullOrEmpty(finfo.m_ID.Trim())) || (finfo.m_Type != (int)ResourceType.TargetBundle)
                || (finfo.m_FileSize <= 0)) {
                return null;
            } else {
                if (m_TargetAssetBundleInfos.ContainsKey(finfo.m_ID)) {
                    if (m_TargetAssetBundleInfos[finfo.m_ID].CheckUpdate(finfo.m_Ver)) {
                        return new TargetAssetDownloadTask(this, finfo);
                    } else {
                        return null;
                    }
                } else {
                    return new TargetAssetDownloadTask(this, finfo);
                }
            }
        }

        /// <summary>
        /// Builds an ID-only task for a non-blank ID that is not in the catalog; blank or known IDs
        /// get null.
        /// </summary>
        public TargetAssetDownloadTask GenErrorTask(string id) {
            if ((string.IsNullOrEmpty(id.Trim())) || (m_TargetAssetBundleInfos.ContainsKey(id))) {
                return null;
            } else {
                return new TargetAssetDownloadTask(id);
            }
        }

        /// <summary>
        /// Returns -1 for an unknown ID, otherwise 1 or 0 from the entry's own result.
        /// </summary>
        public int AddRef(string id, int pid) {
            if (m_TargetAssetBundleInfos.ContainsKey(id)) {
                return m_TargetAssetBundleInfos[id].AddRefID(pid) ? 1 : 0;
            } else { return -1; }
        }

        public int DecRef(string id, int pid) {
            if (m_TargetAssetBundleInfos.ContainsKey(id)) {
                return m_TargetAssetBundleInfos[id].RemoveRefID(pid) ? 1 : 0;
            } else { return -1; }
        }

        /// <summary>
        /// Removes pid from every entry and counts the entries that reported a removal.
        /// </summary>
        public int DecRef(int pid) {
            string[] keylist = new string[m_TargetAssetBundleInfos.Count];
            m_TargetAssetBundleInfos.Keys.CopyTo(keylist, 0);
            int result = 0;
            foreach (string id in keylist) {
                result += m_TargetAssetBundleInfos[id].RemoveRefID(pid) ? 1 : 0;
            }
            return result;
        }

        public void ClearRef() {
            string[] keylist = new string[m_TargetAssetBundleInfos.Count];
            m_TargetAssetBundleInfos.Keys.CopyTo(keylist, 0);
            foreach (string id in keylist) {
                m_TargetAssetBundleInfos[id].ClearRef();
            }
        }

        /// <summary>
        /// Removes unreferenced entries whose DeleteFile succeeds, counts each in result.m_Result
        /// and yields a frame after each removal. It saves if anything was removed, then hands the
        /// collected names and store folder to BaseFileResInfo.ClearWideFiles. The key snapshot is
        /// needed because entries are removed inside the loop.
        /// </summary>
        public System.Collections.IEnumerator ClearNoUseFiles(MonoBehaviour parent, FileOpResultClass result) {
            result.m_Result = 0;
            string[] keylist = new string[m_TargetAssetBundleInfos.Count];
            m_TargetAssetBundleInfos.Keys.CopyTo(keylist, 0);
            HashSet<string> allfiles = new HashSet<string>();
            allfiles.Clear();
            foreach (string id in keylist) {
                if (m_TargetAssetBundleInfos[id].m_STORETYPE > 0) {
                    // The name is collected before the delete check, so an entry removed below
                    // still has its name in the set.
                    allfiles.Add(BaseFileResInfo.GetBareFileName(m_TargetAssetBundleInfos[id].FilePath));
                }
                if ((m_TargetAssetBundleInfos[id].RefCount <= 0) &&
                    m_TargetAssetBundleInfos[id].DeleteFile()) {
                    m_TargetAssetBundleInfos.Remove(id);
                    result.m_Result += 1;

                    yield return null;
                }
            }
            // save step
            if (result.m_Result > 0) {
                SaveLocalTargetAssetInfos();
            }

            yield return parent.StartCoroutine(
                BaseFileResInfo.ClearWideFiles(allfiles, GetFileStorePath(), result));
        }

        /// <summary>
        /// Collects the same names as ClearNoUseFiles without removing entries, after resetting
        /// result.m_Result to 0.
        /// </summary>
        public System.Collections.IEnumerator ClearWideFiles(MonoBehaviour parent, FileOpResultClass result) {
            result.m_Result = 0;
            string[] keylist = new string[m_TargetAssetBundleInfos.Count];
            m_TargetAssetBundleInfos.Keys.CopyTo(keylist, 0);
            HashSet<string> allfiles = new HashSet<string>();
            allfiles.Clear();
            foreach (string id in keylist) {
                if (m_TargetAssetBundleInfos[id].m_STORETYPE > 0) {
                    allfiles.Add(BaseFileResInfo.GetBareFileName(m_TargetAssetBundleInfos[id].FilePath));
                }
            }
            yield return parent.StartCoroutine(BaseFileResInfo.ClearWideFiles(allfiles, GetFileStorePath(), result));
        }
    }
}
