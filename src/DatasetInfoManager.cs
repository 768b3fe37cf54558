/*
 * Keeps a table of dataset records keyed by ID in memory and saves it to one info file under
 * persistent storage. RetrieveLocalDatasetInfos builds the manager and loads that file. If loading
 * fails, it rebuilds the table from the prepacked list. Download tasks made by GenTask report back
 * through UpdateFromDownloadTask. AddRef and DecRef track which users hold each record, and
 * ClearNoUseFiles removes records nobody holds. Methods that change the stored table call
 * SaveLocalDatasetInfos, which rewrites the whole file rather than appending to it.
 */
namespace ResourceManager
{
    using System.Collections.Generic;
    using System;
    using System.IO;
    using System.Collections;
    using UnityEngine;
    using UnityEngine.Events;

    public class DatasetInfoManager
    {
        /// <summary>
        /// Dataset records keyed by ID; SaveLocalDatasetInfos serializes every entry of this table.
        /// </summary>
        private Dictionary<string, DatasetInfo> m_DatasetInfos;
        
        public DatasetInfoManager()
        {
            m_DatasetInfos = new Dictionary<string, DatasetInfo>();
        }

        /// <summary>
        /// Creates the Data folder if needed before returning the file path, so
        /// SaveLocalDatasetInfos can create the file without setting up the directory itself.
        /// </summary>
        public static string GetLocalInfoPath()
        {
            if (!System.IO.Directory.Exists(Application.persistentDataPath + "/Data"))
            {
                System.IO.Directory.CreateDirectory(Application.persistentDataPath + "/Data");
            }
            return Application.persistentDataPath + "/Data/DataSetsInfo.ifo";
        }

        /// <summary>
        /// Folder for persistent .dat and .xml files and the folder handed to
        /// BaseFileResInfo.ClearWideFiles. It is not created here; RetrieveLocalDatasetInfos
        /// creates it.
        /// </summary>
        private static string GetFileStorePath()
        {
            return Application.persistentDataPath + "/Data/Dataset";
        }

        /// <summary>
        /// Store type 0 maps to the read-only streaming assets QCAR folder and any other value to
        /// the persistent Dataset folder; e.g. fname "abc" with type 2 gives persistentDataPath +
        /// "/Data/Dataset/abc.dat".
        /// </summary>
        public static string GetDatFilePath(string fname, short storetype)
        {
            if (storetype == 0)
            {
                return Application.streamingAssetsPath + "/QCAR/" + fname + ".dat";
            }
            return Application.persistentDataPath + "/Data/Dataset/" + fname + ".dat";
        }

        public static string GetXmlFilePath(string fname, short storetype)
        {
            if (storetype == 0)
            {
                return Application.streamingAssetsPath + "/QCAR/"+fname+".xml";
            }
            return Application.persistentDataPath + "/Data/Dataset/"+fname+".xml";
        }

        /// <summary>
        /// Unlike the two path helpers above, type 0 returns the bare name unchanged, while every
        /// other type gets the full persistent .xml path.
        /// </summary>
        public static string GetLoadPath(string fname, short storetype)
        {
            if (storetype == 0)
            {
                return fname;
            }
            return Application.persistentDataPath + "/Data/Dataset/"+fname+".xml";
        }

        /// <summary>
        /// Creates the Dataset folder first so later copies and downloads have a destination. The
        /// load returns -2 when no info file exists and -1 on a read error, and in both cases the
        /// table is empty and gets rebuilt from the prepacked list. A return of 0 (a file that
        /// holds no valid records) does not trigger the sync.
        /// </summary>
        public static DatasetInfoManager RetrieveLocalDatasetInfos(List<DatasetInfo> prepacklist)
        {
            if (!System.IO.Directory.Exists(GetFileStorePath()))
            {
                System.IO.Directory.CreateDirectory(GetFileStorePath());
            }
            DatasetInfoManager manager = new DatasetInfoManager();
            if (manager.LoadLocalDatasetInfos() < 0)
            {
                manager.SyncPerpackData(prepacklist);
            }
            return manager;
        }

        /// <summary>
        /// Returns null for an ID that is not in the table.
        /// </summary>
        public DatasetInfo GetDatasetInfo(string ID)
        {
            if (m_DatasetInfos.ContainsKey(ID))
            {
                return m_DatasetInfos[ID];
            }
            return null;
        }

        /// <summary>
        /// Coroutine that copies streaming-assets records into persistent storage one at a time,
        /// waiting for each copy to finish before starting the next. Keys are copied to an array
        /// first and the table is read through that array.
        /// </summary>
        public IEnumerator CopyAllStreamingAssetsRes(MonoBehaviour parent)
        {
            string[] itemkeys = new string[m_DatasetInfos.Count];
            m_DatasetInfos.Keys.CopyTo(itemkeys, 0);
            FileOpResultClass result = new FileOpResultClass();
            foreach (var imgid in itemkeys)
            {
                if (m_DatasetInfos[imgid].m_STORETYPE == (short)FileResStoreType.StoreType_STAssets)
                {
                    // Reset to -1 before each copy, so only a positive value written by
                    // CopyToPersistentPath counts as success.
                    result.m_Result = -1;
                    yield return parent.StartCoroutine(m_DatasetInfos[imgid].CopyToPersistentPath(parent, result));
                    if (result.m_Result > 0)
                    {
                        // Store type 2 makes the path helpers point at Data/Dataset. The table is
                        // saved after each successful copy, so finished copies stay recorded even
                        // if a later one is interrupted.
                        m_DatasetInfos[imgid].m_STORETYPE = 2;
                        SaveLocalDatasetInfos();
                    }
                }
            }
        }

        /// <summary>
        /// File layout is a 2-byte count in BitConverter's platform byte order, followed by each
        /// record's own serialized bytes. Convert.ToUInt16 throws OverflowException if the table
        /// holds more than 65535 entries.
        /// </summary>
        public void SaveLocalDatasetInfos()
        {
            SecureFileWriter writer = new SecureFileWriter();
            writer.CreateFile(GetLocalInfoPath());
            ushort wsize = Convert.ToUInt16(m_DatasetInfos.Count);
            writer.Write(BitConverter.GetBytes(wsize), 2);
            foreach (KeyValuePair<string, DatasetInfo> item in m_DatasetInfos)
            {
                item.Value.Serialize(writer);
            }
            writer.SaveFile();
        }

        /// <summary>
        /// Returns -2 if the file is missing. Returns -1 if the header or any record can't be read,
        /// or if the count is over 8192. Otherwise it returns the number of records kept. That
        /// number can be lower than the stored count, because records with a blank ID or a failed
        /// file check are skipped.
        /// </summary>
        private int LoadLocalDatasetInfos()
        {
            m_DatasetInfos.Clear();
            if (!System.IO.File.Exists(GetLocalInfoPath()))
            {
                return -2;
            }
            SecureFileReader reader = new SecureFileReader();
            reader.LoadFile(GetLocalInfoPath());
            // One 512-byte scratch buffer serves the header read and is passed to every record's
            // DeSerialize.
            byte[] tempbuffer = new byte[512];
            if (2 != reader.Read(tempbuffer, 2))
            {
                reader.CloseFile();
                return -1;
            }
            ushort hpool = System.BitConverter.ToUInt16(tempbuffer, 0);
            // The 8192 cap rejects an implausible header count before any record is read.
            if (hpool > 8192)
            {
                reader.CloseFile();
                return -1;
            }
            for (int i = 0; i < hpool; i++)
            {
                DatasetInfo iitem = new DatasetInfo();
                // One unreadable record abandons the whole load and empties the table, which makes
                // RetrieveLocalDatasetInfos fall back to the prepacked list.
                if (1 > iitem.DeSerialize(reader, tempbuffer))
                {
                    reader.CloseFile();
                    m_DatasetInfos.Clear();
                    return -1;
                }

                if (!string.IsNullOrEmpty(iitem.m_ID.Trim()) && (iitem.CheckFileValidate()))
                {
                    m_DatasetInfos.Add(iitem.ID, iitem);
                }
            }
            reader.CloseFile();
            return m_DatasetInfos.Count;
        }

        /// <summary>
        /// Called when a download finishes. For a known ID, the record's Update decides whether
        /// anything changed and so whether to save. A new ID is always added as a downloaded
        /// persistent asset and saved.
        /// </summary>
        internal void UpdateFromDownloadTask(string id, int ver, string desc, string verdesc, string filepath)
        {
            bool needsave = true;
            if (m_DatasetInfos.ContainsKey(id))
            {
                needsave = m_DatasetInfos[id].Update(ver, desc, verdesc, filepath);
            }
            else
            {
                m_DatasetInfos.Add(id, new DatasetInfo(id, desc, ver, verdesc, (short)FileResStoreType.StoreType_PersistentDownloadedAsset, filepath));
            }
            if (needsave)
            {
                SaveLocalDatasetInfos();
            }            
        }

        // Sync Perpack Data
        public bool SyncPerpackData(List<DatasetInfo> list)
        {
            // Reconciles the table with the prepacked list. Listed IDs are updated or added.
            // Unlisted records are dropped only when their store type is StoreType_STAssets or 2,
            // the value CopyAllStreamingAssetsRes gives copied files. Records of any other store
            // type are kept. Returns whether anything changed, and saves when it did.
            HashSet<string> currlist = new HashSet<string>();
            List<string> removelist = new List<string>();
            currlist.Clear();
            removelist.Clear();
            bool needsave = false;

            for (int i = 0; i < list.Count; i++) // Add packs
            {
                DatasetInfo info = list[i];
                currlist.Add(info.ID);
                if (m_DatasetInfos.ContainsKey(info.ID))
                {
                    // The |= keeps needsave true once any earlier record reported a change.
                    needsave |= m_DatasetInfos[info.ID].UpdateFromPerpack(info);
                }
                else
                {
                    m_DatasetInfos.Add(info.ID, new DatasetInfo(info));
                    needsave = true;
                }
            }

            // Removals are gathered into removelist first, because removing from a Dictionary
            // while enumerating it with foreach throws InvalidOperationException.
            foreach (KeyValuePair<string, DatasetInfo> item in m_DatasetInfos)
            {
                if (!currlist.Contains(item.Key))
                {
                    if ((item.Value.m_STORETYPE == (short)FileResStoreType.StoreType_STAssets)
                        || (item.Value.m_STORETYPE == 2))
                    {
                        removelist.Add(item.Key);
                    }
                }
            }

            for (int i = 0; i < removelist.Count; i++) // Remove packs
            {
                // ForceDeleteFile runs before Remove, because the record is needed to know which
                // files to delete.
                m_DatasetInfos[removelist[i]].ForceDeleteFile();
                m_DatasetInfos.Remove(removelist[i]);
                needsave = true;
            }

            if (needsave) // Save change
            {
                SaveLocalDatasetInfos();
            }
            return needsave;
        }

        // Check if there's update pack
        public DatasetDownloadTask GenTask(WebCommu.WebFileInfo finfo)    
        {
            // Rejects entries with a blank ID, a type other than DatasetPak, or a size under 8
            // bytes. A known ID gets a task only when its record's CheckUpdate accepts the server
            // version. An unknown ID always gets a task.
            if (string.IsNullOrEmpty(finfo.m_ID.Trim()) 
                || (finfo.m_Type != (int)ResourceType.DatasetPak)
                || (finfo.m_FileSize < 8))
            {
                return null;
            }
            if (m_DatasetInfos.ContainsKey(finfo.m_ID))
            {
                if (m_DatasetInfos[finfo.m_ID].CheckUpdate(finfo.m_Ver))
                {
                    return new DatasetDownloadTask(this, finfo);
                }
                else
                {
                    return null;
                }
            }
            return new DatasetDownloadTask(this, finfo);
        }

        public DatasetDownloadTask GenErrorTask(string id)
        {
            // Returns a task built from the ID alone only for a non-blank ID that is absent from
            // the table; blank or known IDs give null.
            if (string.IsNullOrEmpty(id.Trim()) || m_DatasetInfos.ContainsKey(id))
            {
                return null;
            }
            return new DatasetDownloadTask(id);
        }

        public int AddRef(string id, int pid) // <=0  file not exist add res fail
        {
            // Return codes: 1 means pid was added, 0 means the record exists but AddRefID refused
            // pid, and -1 means no record has this ID.
            if (m_DatasetInfos.ContainsKey(id))
            {
                if (!m_DatasetInfos[id].AddRefID(pid))
                {
                    return 0; // res already exist but add id fail
                }
                return 1;
            }
            return -1;
        }

        public int DecRef(string id, int pid) // <=0  file not exist or id not found dec fail
        {
            // Same codes as AddRef: 1 removed, 0 record found but RemoveRefID refused, -1 unknown
            // ID.
            if (m_DatasetInfos.ContainsKey(id))
            {
                if (!m_DatasetInfos[id].RemoveRefID(pid))
                {
                    return 0; // res found but del id fail
                }
                return 1;
            }
            return -1;
        }

        public int DecRef(int pid) // return the count dec id
        {
            // Calls RemoveRefID on every record and counts the records that accepted it; e.g. pid
            // held by two of five records returns 2.
            string[] datakeys = new string[m_DatasetInfos.Count];
            m_DatasetInfos.Keys.CopyTo(datakeys, 0);
            int ret = 0;
            foreach (string key in datakeys)
            {
                ret += m_DatasetInfos[key].RemoveRefID(pid) ? 1 : 0;
            }
            return ret;
        }

        // Clear all Ref to 0
        public void ClearRef()
        {
            // Calls ClearRef on every record, going through a copied key array; the table is not
            // saved.
            string[] datakeys = new string[m_DatasetInfos.Count];
            m_DatasetInfos.Keys.CopyTo(datakeys, 0);
            foreach (string key in datakeys)
            {
                m_DatasetInfos[key].ClearRef();
            }
        }

        // clear has ref = 0 but in file system (res manager managed)
        // clear remoteres folder for not managed files
        public IEnumerator ClearNoUseFiles(MonoBehaviour parent, FileOpResultClass result)
        {
            // m_Result counts the records removed in this pass. A record is removed only when its
            // RefCount is 0 or less and its DeleteFile succeeds, and each removal yields one
            // frame.
            result.m_Result = 0;
            string[] itemkeys = new string[m_DatasetInfos.Count];
            // Keys are copied because the loop removes entries from the dictionary, which would
            // break a live enumeration.
            m_DatasetInfos.Keys.CopyTo(itemkeys, 0);
            HashSet<string> allfiles = new HashSet<string>();
            allfiles.Clear();

            foreach (string key in itemkeys)
            {
                // Only records with a store type above StoreType_STAssets add names to allfiles.
                // Names are gathered before the deletion check, so a record removed below still
                // has its names in the set.
                if (m_DatasetInfos[key].m_STORETYPE > (short)FileResStoreType.StoreType_STAssets)
                {
                    allfiles.Add(BaseFileResInfo.GetBareFileName(m_DatasetInfos[key].DatFilePath));
                    allfiles.Add(BaseFileResInfo.GetBareFileName(m_DatasetInfos[key].XmlFilePath));
                }

                if ((m_DatasetInfos[key].RefCount <= 0)
                    && m_DatasetInfos[key].DeleteFile())
                {
                    m_DatasetInfos.Remove(key);
                    result.m_Result++;
                    yield return null;
                }
            }

            // Saves only when at least one record was removed.
            if (result.m_Result > 0)
            {
                SaveLocalDatasetInfos();
            }
            // The collected bare names, the Dataset folder and the same result object go to
            // BaseFileResInfo.ClearWideFiles.
            yield return parent.StartCoroutine(BaseFileResInfo.ClearWideFiles(allfiles, GetFileStorePath(), result));
        }

        public IEnumerator ClearWideFiles(MonoBehaviour parent, FileOpResultClass result)
        {
            // Same name gathering as ClearNoUseFiles, but it tests store type > 0, removes no
            // records and never saves the table before delegating.
            result.m_Result = 0;
            string[] itemkeys = new string[m_DatasetInfos.Count];
            m_DatasetInfos.Keys.CopyTo(itemkeys, 0);
            HashSet<string> allfiles = new HashSet<string>();
            allfiles.Clear();
            foreach (string key in itemkeys)
            {
                if (m_DatasetInfos[key].m_STORETYPE > 0)
                {
                    allfiles.Add(BaseFileResInfo.GetBareFileName(m_DatasetInfos[key].DatFilePath));
                    allfiles.Add(BaseFileResInfo.GetBareFileName(m_DatasetInfos[key].XmlFilePath));
                }
            }
            yield return parent.StartCoroutine(BaseFileResInfo.ClearWideFiles(allfiles, GetFileStorePath(), result));
        }
    }
}
