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
    /// Data/RemoteRes.
    /// </summary>
    [Serializable]
    public class ImageResInfo : BaseFileResInfo
    {
        internal ImageResInfo(ImageResInfo other)
            : base(other.m_ID, other.m_Desc, other.m_Ver, other.m_VerDesc, other.m_STORETYPE, other.m_FILEPATH)
        {
        }

        internal ImageResInfo(string id, string desc, int ver, string verdesc, short storetype, string mainfile)
            : base(id, desc, ver, verdesc, storetype, mainfile)
        {
        }

        internal ImageResInfo()
        {
        }

        /// <summary>
        /// Reads the fields in exactly the order Serialize writes them: ID, description, 4-byte
        /// version, version text, 2-byte store type, file path. Returns -1 as soon as any read
        /// comes up short, and 1 on success.
        /// </summary>
        internal override int DeSerialize(IInStream InputStream, byte[] tempbuffer)
        {
            int readret;
            // A caller's buffer smaller than 512 bytes is replaced with a fresh 512-byte one, so
            // the string and number reads always have room.
            byte[] buffer = tempbuffer.Length < 512 ? new byte[512] : tempbuffer;
            m_ID = ResourceHelperClass.DeSerializeString(InputStream, buffer, out readret);
            if (readret < 0)
            {
                return -1;
            }
            m_Desc = ResourceHelperClass.DeSerializeString(InputStream, buffer, out readret);
            if (readret < 0)
            {
                return -1;
            }
            if (4 != InputStream.Read(buffer, 4))
            {
                return -1;
            }
            m_Ver = BitConverter.ToInt32(buffer, 0);
            m_VerDesc = ResourceHelperClass.DeSerializeString(InputStream, buffer, out readret);
            if (readret < 0)
            {
                return -1;
            }
            if (2 != InputStream.Read(buffer, 2))
            {
                return -1;
            }
            m_STORETYPE = BitConverter.ToInt16(buffer, 0);
            m_FILEPATH = ResourceHelperClass.DeSerializeString(InputStream, buffer, out readret);
            if (readret < 0)
            {
                return -1;
            }
            // A freshly loaded record never starts out flagged for update.
            m_Stat = 0;
            return 1;
        }

        /// <summary>
        /// The field order and widths here must match DeSerialize. The numbers passed with each
        /// string are the limits handed to SerializeString.
        /// </summary>
        internal override int Serialize(IOutStream OutputStream)
        {
            ResourceHelperClass.SerializeString(m_ID, OutputStream, 128);
            ResourceHelperClass.SerializeString(m_Desc, OutputStream, 256);
            OutputStream.Write(BitConverter.GetBytes(m_Ver), 4);
            ResourceHelperClass.SerializeString(m_VerDesc, OutputStream, 256);
            OutputStream.Write(BitConverter.GetBytes(m_STORETYPE), 2);
            ResourceHelperClass.SerializeString(m_FILEPATH, OutputStream, 256);
            return 1;
        }

        /// <summary>
        /// A record is kept on load only if its path is non-blank. Bundled files (store type 0) are
        /// not checked on disk; persistent ones must exist.
        /// </summary>
        public bool CheckFileValidate()
        {
            // Throws if m_FILEPATH is null, because Trim is called before the emptiness test.
            if (string.IsNullOrEmpty(m_FILEPATH.Trim()))
            {
                return false;
            }
            if (m_STORETYPE == 0)
            {
                return true;
            }
            return System.IO.File.Exists(FilePath);
        }

        public string FilePath
        {
            get { return ImageResInfoManager.GetImgFilePath(m_FILEPATH, m_STORETYPE); }
        }

        public string FileURL
        {
            get { return ImageResInfoManager.GetImgFileURL(m_FILEPATH, m_STORETYPE); }
        }

        public int Stat
        {
            get { return m_Stat; }
        }

        public string ID
        {
            get { return m_ID; }
        }

        /// <summary>
        /// Marks the record as out of date (Stat 1) when the server version is strictly newer. An
        /// equal or older version leaves Stat as it is.
        /// </summary>
        public bool CheckUpdate(int ver)
        {
            if (ver > m_Ver)
            {
                m_Stat = 1;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Applies a finished download. The old persistent file is deleted only when the new path
        /// differs, so a download written to the same name is not removed. A bundled record is
        /// promoted to store type 1, since downloads always land in persistent storage.
        /// </summary>
        public bool Update(int ver, string desc, string verdesc, string path)
        {
            if (ver > m_Ver)
            {
                if ((m_STORETYPE >= 1)
                    && (string.Compare(FilePath, ImageResInfoManager.GetImgFilePath(path, m_STORETYPE)) != 0))
                {
                    System.IO.File.Delete(FilePath);
                }
                m_Ver = ver;
                m_Desc = desc;
                m_VerDesc = verdesc;
                if (m_STORETYPE < 1)
                {
                    m_STORETYPE = 1;
                }
                m_FILEPATH = path;
                m_Stat = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Applies a newer bundled record over this one. Any persistent copy is deleted before the
        /// fields are replaced, because the path then points at the bundled file.
        /// </summary>
        internal bool UpdateFromPerpack(ImageResInfo info)
        {
            if (info.m_Ver > m_Ver)
            {
                if (m_STORETYPE >= 1)
                {
                    System.IO.File.Delete(FilePath);
                }
                m_Ver = info.m_Ver;
                m_Desc = info.m_Desc;
                m_VerDesc = info.m_VerDesc;
                m_STORETYPE = info.m_STORETYPE;
                m_FILEPATH = info.m_FILEPATH;
                m_Stat = 0;
                return true;
            }
            return false;
        }

        internal bool DeleteFile()
        {
            if (IsDeletable)
            {
                System.IO.File.Delete(FilePath);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes whenever the file is in persistent storage, without checking IsDeletable.
        /// Bundled files are never touched.
        /// </summary>
        internal bool ForceDeleteFile()
        {
            if (m_STORETYPE > 0)
            {
                System.IO.File.Delete(FilePath);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only bundled records are copied. The destination uses store type 1, so the same file
        /// name is written under Data/RemoteRes.
        /// </summary>
        internal IEnumerator CopyToPersistentPath(MonoBehaviour parent, FileOpResultClass result)
        {
            if (m_STORETYPE != 0)
            {
                yield break;
            }
            yield return parent.StartCoroutine(BaseFileResInfo.CopyWWWFile(parent, FilePath, ImageResInfoManager.GetImgFilePath(m_FILEPATH, 1), result));
        }

        /// <summary>
        /// Loads the "PackInfo" asset from the bundle into result.m_ImgPak. m_ImgPak stays null on
        /// any failure.
        /// </summary>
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
                AssetBundleRequest abr = ab.LoadAssetAsync<ImageAssetBundlePackageInfo>("PackInfo");
                yield return abr;
                result.m_ImgPak = abr.asset as ImageAssetBundlePackageInfo;
                // Unload(false) frees the bundle but keeps the loaded PackInfo object alive for
                // the caller.
                ab.Unload(false);
            }
            else
            {
                WWW abwww = new WWW(FileURL);
                yield return abwww;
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
    /// Table of image package records keyed by ID, saved to Data/RemoteInfo.ifo.
    /// </summary>
    public class ImageResInfoManager
    {
        private Dictionary<string, ImageResInfo> m_ImgResTable;

        public ImageResInfoManager()
        {
            m_ImgResTable = new Dictionary<string, ImageResInfo>();
        }

        public static string GetLocalInfoPath()
        {
            if (!System.IO.Directory.Exists(Application.persistentDataPath + "/Data"))
            {
                System.IO.Directory.CreateDirectory(Application.persistentDataPath + "/Data");
            }
            return Application.persistentDataPath + "/Data/RemoteInfo.ifo";
        }

        private static string GetResourceStorePath()
        {
            return Application.persistentDataPath + "/Data/RemoteRes";
        }

        /// <summary>
        /// Store type 0 resolves to streamingAssets/QCAR; every other value resolves to persistent
        /// Data/RemoteRes.
        /// </summary>
        public static string GetImgFilePath(string fname, short storetype)
        {
            if (storetype == 0)
            {
                return Application.streamingAssetsPath + "/QCAR/" + fname;
            }
            return Application.persistentDataPath + "/Data/RemoteRes/" + fname;
        }

        public static string GetImgFileURL(string fname, short storetype)
        {
            if (storetype == 0)
            {
                return Application.streamingAssetsPath + "/QCAR/" + fname;
            }
            return "file://" + Application.persistentDataPath + "/Data/RemoteRes/" + fname;
        }

        /// <summary>
        /// Falls back to the bundled list only when loading fails (no info file, or a bad header or
        /// record). A valid but empty info file returns 0 and skips the sync.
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
            if (m_ImgResTable.ContainsKey(ID))
            {
                return m_ImgResTable[ID];
            }
            return null;
        }

        /// <summary>
        /// Keys are copied first because the loop yields, and the table could change while it
        /// waits. After each successful copy the record is switched to persistent storage and saved
        /// right away, so progress survives an interruption.
        /// </summary>
        public IEnumerator CopyAllStreamingAssetsRes(MonoBehaviour parent)
        {
            string[] itemkeys = new string[m_ImgResTable.Count];
            m_ImgResTable.Keys.CopyTo(itemkeys, 0);
            FileOpResultClass result = new FileOpResultClass();
            foreach (var imgid in itemkeys)
            {
                if (m_ImgResTable[imgid].m_STORETYPE == (short)FileResStoreType.StoreType_STAssets)
                {
                    // Preset to failure, so a copy that never reports back counts as failed.
                    result.m_Result = -1;
                    yield return parent.StartCoroutine(m_ImgResTable[imgid].CopyToPersistentPath(parent, result));
                    if (result.m_Result > 0)
                    {
                        m_ImgResTable[imgid].m_STORETYPE = (short)FileResStoreType.StoreType_PersistentDownloadedAsset;
                        SaveLocalResInfos();
                    }                    
                }
            }            
        }

        // Sync Perpack Data
        public bool SyncPerpackData(List<ImageResInfo> list)
        {
            HashSet<string> currlist = new HashSet<string>();
            List<string> removelist = new List<string>();
            currlist.Clear();
            removelist.Clear();
            bool needsave = false;

            for (int i = 0; i < list.Count; i++) // Add packs
            {
                ImageResInfo info = list[i];
                currlist.Add(info.ID);
                if (m_ImgResTable.ContainsKey(info.ID))
                {
                    needsave |= m_ImgResTable[info.ID].UpdateFromPerpack(info);
                }
                else
                {
                    m_ImgResTable.Add(info.ID, new ImageResInfo(info));
                    needsave = true;
                }
            }
            
            // Records missing from the bundled list are dropped only if they are bundled or
            // downloaded assets. Records with other store types stay.
            foreach (KeyValuePair<string, ImageResInfo> item in m_ImgResTable)
            {
                if (!currlist.Contains(item.Key))
                {
                    if ((item.Value.m_STORETYPE == (short)FileResStoreType.StoreType_STAssets)
                        || (item.Value.m_STORETYPE == (short)FileResStoreType.StoreType_PersistentDownloadedAsset))
                    {
                        removelist.Add(item.Key);
                    }
                }
            }

            // Removal happens after enumeration, because changing a Dictionary while iterating it
            // throws.
            for (int i = 0; i < removelist.Count; i++) // Remove packs
            {
                m_ImgResTable[removelist[i]].ForceDeleteFile();
                m_ImgResTable.Remove(removelist[i]);
                needsave = true;
            }

            if (needsave) // Save change
            {
                SaveLocalResInfos();
            }
            return needsave;
        }

        // Check if there's update pack
        public ImageResDownloadTask GenTask(WebFileInfo finfo)    
        {
            if (string.IsNullOrEmpty(finfo.m_ID.Trim()) || (finfo.m_Type != (byte)CommuDefineValues.Type_FileImg))
            {
                return null;
            }
            if (m_ImgResTable.ContainsKey(finfo.m_ID))
            {
                if (m_ImgResTable[finfo.m_ID].CheckUpdate(finfo.m_Ver))
                {
                    return new ImageResDownloadTask(this, finfo);
                }
                else
                {
                    return null;
                }
            }
            return new ImageResDownloadTask(this, finfo);
        }

        /// <summary>
        /// An error task is made only for IDs unknown locally. A known ID returns null, so the
        /// existing file keeps being used.
        /// </summary>
        public ImageResDownloadTask GenErrorTask(string id)
        {
            if (string.IsNullOrEmpty(id.Trim()) || m_ImgResTable.ContainsKey(id))
            {
                return null;
            }
            return new ImageResDownloadTask(id);
        }

        /// <summary>
        /// Writes a 2-byte count followed by each record. Convert.ToUInt16 throws if there are more
        /// than 65535 records.
        /// </summary>
        public void SaveLocalResInfos()
        {
            SecureFileWriter writer = new SecureFileWriter();
            writer.CreateFile(GetLocalInfoPath());
            ushort wsize = Convert.ToUInt16(m_ImgResTable.Count);
            writer.Write(BitConverter.GetBytes(wsize), 2);
            foreach (KeyValuePair<string, ImageResInfo> item in m_ImgResTable)
            {
                item.Value.Serialize(writer);
            }
            writer.SaveFile();
        }
        
        /// <summary>
        /// Returns -2 when there is no file, -1 for a bad header, a count over 8192, or any broken
        /// record (the table is cleared in that case), and otherwise the number of records kept.
        /// </summary>
        private int LoadLocalResInfos()
        {
            m_ImgResTable.Clear();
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
                    m_ImgResTable.Clear();
                    return -1;
                }

                // Records with a blank ID or a missing file are skipped instead of failing the
                // whole load.
                if (!string.IsNullOrEmpty(iitem.m_ID.Trim()) && (iitem.CheckFileValidate()))
                {
                    m_ImgResTable.Add(iitem.ID, iitem);
                }
            }
            reader.CloseFile();
            return m_ImgResTable.Count;            
        }

        /// <summary>
        /// A new ID is saved unconditionally. An existing ID is saved only if its version actually
        /// rose.
        /// </summary>
        internal void UpdateFromDownloadTask(string id, int ver, string desc, string verdesc, string filepath )
        {
            bool needsave = true;
            if (m_ImgResTable.ContainsKey(id))
            {
                needsave = m_ImgResTable[id].Update(ver, desc, verdesc, filepath);
            }
            else
            {
                m_ImgResTable.Add(id, new ImageResInfo(id, desc, ver, verdesc, (short)FileResStoreType.StoreType_PersistentDownloadedAsset, filepath));
            }
            if (needsave)
            {
                SaveLocalResInfos();
            }
        }

        /// <summary>
        /// Drops every unreferenced record from memory even when its file is not deletable. The
        /// table is not saved, and the method always returns false.
        /// </summary>
        public bool ClearWideAssets()
        {
            string[] datakeys = new string[m_ImgResTable.Count];
            m_ImgResTable.Keys.CopyTo(datakeys, 0);
            for (int i = 0; i < datakeys.Length; i++)
            {
                if (m_ImgResTable[datakeys[i]].RefCount <= 0)
                {
                    m_ImgResTable[datakeys[i]].DeleteFile();
                    m_ImgResTable.Remove(datakeys[i]);
                }    
            }
            return false;
        }

        public int AddRef(string id, int pid) // <=0  file not exist add res fail
        {
            if (m_ImgResTable.ContainsKey(id))
            {
                if (!m_ImgResTable[id].AddRefID(pid))
                {
                    return 0; // res already exist but add id fail
                }
                return 1;
            }
            return -1;
        }

        public int DecRef(string id, int pid) // <=0  file not exist or id not found dec fail
        { 
            if (m_ImgResTable.ContainsKey(id))
            {
                if (!m_ImgResTable[id].RemoveRefID(pid))
                {
                    return 0; // res found but del id fail
                }
                return 1;
            }
            return -1;
        }

        public int DecRef(int pid) // return the count dec id
        {
            string[] datakeys = new string[m_ImgResTable.Count];
            m_ImgResTable.Keys.CopyTo(datakeys, 0);
            int ret = 0;
            foreach (string addtr in datakeys)
            {
                ret += m_ImgResTable[addtr].RemoveRefID(pid) ? 1 : 0;
            }
            return ret;
        }

        // Clear all Ref to 0
        public void ClearRef()
        {
            string[] datakeys = new string[m_ImgResTable.Count];
            m_ImgResTable.Keys.CopyTo(datakeys, 0);
            foreach (string addtr in datakeys)
            {
                m_ImgResTable[addtr].ClearRef();
            }
        }

        // clear has ref = 0 but in file system (res manager managed)
        // clear remoteres folder for not managed files
        public IEnumerator ClearNoUseFiles(MonoBehaviour parent, FileOpResultClass result)
        {
            result.m_Result = 0;
            string[] itemkeys = new string[m_ImgResTable.Count];
            m_ImgResTable.Keys.CopyTo(itemkeys, 0);
            HashSet<string> allfiles = new HashSet<string>();
            allfiles.Clear();

            foreach (string ddr in itemkeys)
            {
                // The kept-file set is built before any deletion, so the names of files just
                // deleted are in it too.
                if (m_ImgResTable[ddr].m_STORETYPE > 0)
                {
                    allfiles.Add(BaseFileResInfo.GetBareFileName(m_ImgResTable[ddr].FilePath));
                }
                
                if ((m_ImgResTable[ddr].RefCount <= 0)
                    && m_ImgResTable[ddr].DeleteFile())
                {
                    m_ImgResTable.Remove(ddr);
                    result.m_Result ++;
                    yield return null;
                }
            }

            if (result.m_Result > 0)
            {
                SaveLocalResInfos();
            }
            yield return parent.StartCoroutine(BaseFileResInfo.ClearWideFiles(allfiles, GetResourceStorePath(), result));
        }

        public IEnumerator ClearWideFiles(MonoBehaviour parent, FileOpResultClass result)
        {
            result.m_Result = 0;
            string[] itemkeys = new string[m_ImgResTable.Count];
            m_ImgResTable.Keys.CopyTo(itemkeys, 0);
            HashSet<string> allfiles = new HashSet<string>();
            allfiles.Clear();
            foreach (string ddr in itemkeys)
            {
                if (m_ImgResTable[ddr].m_STORETYPE > 0)
                {
                    allfiles.Add(BaseFileResInfo.GetBareFileName(m_ImgResTable[ddr].FilePath));
                }
            }
            yield return parent.StartCoroutine(BaseFileResInfo.ClearWideFiles(allfiles, GetResourceStorePath(), result));

        }

        /// <summary>
        /// Only caches still in state 0 are loaded. m_ResID holds resource IDs separated by ';',
        /// and each known ID gets a reference from the prefab before its package is loaded.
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
                        if (m_ImgResTable.ContainsKey(resid))
                        {
                            m_ImgResTable[resid].AddRefID(cache.m_PrefabID);
                            result.m_ImgPak = null;
                            yield return parent.StartCoroutine(m_ImgResTable[resid].LoadResource(parent, result));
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
                // Waits until the end of the frame before widgets receive the cached images.
                yield return new WaitForEndOfFrame();
                cache.UpdateWidgetsImg(container);
            }

        }
    }

}
