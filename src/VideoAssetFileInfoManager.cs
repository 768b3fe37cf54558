/*
 * Keeps a persistent catalog of video resources keyed by ID, each mapped to a file in streaming
 * assets or the persistent data path. RetrieveLocalVideoAssetInfos builds the manager by loading
 * the catalog from VideoResInfo.ifo, seeding it from the prepacked list only when loading returns
 * an error code. Changes to entries are written back through SaveLocalVideoAssetInfos. GenTask
 * decides whether a server file entry needs a VideoAssetDownloadTask, and finished downloads
 * report back through UpdateFromDownloadTask. Per-product reference counts decide which entries
 * ClearNoUseFiles deletes before it passes the collected persistent file names to
 * BaseFileResInfo.ClearWideFiles.
 */
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using WebCommu;
using UnityJsonInterface;
using System;




namespace ResourceManager
{
    public class VideoAssetFileInfoManager
    {
        /// <summary>
        /// Creates the Data folder if it is missing, so callers can create or check the catalog
        /// file at the returned path directly.
        /// </summary>
        public static string GetLocalInfoPath()
        {
            if (!Directory.Exists(Application.persistentDataPath + "/Data"))
            {
                Directory.CreateDirectory(Application.persistentDataPath + "/Data");
            }
            return Application.persistentDataPath + "/Data/VideoResInfo.ifo";
        }
        /// <summary>
        /// Folder for downloaded or copied video files; RetrieveLocalVideoAssetInfos creates it,
        /// and both cleanup routines pass it to BaseFileResInfo.ClearWideFiles.
        /// </summary>
        private static string GetFileStorePath()
        {
            return Application.persistentDataPath + "/Data/VideoRes";
        }
        /// <summary>
        /// Path for direct file access: BuildIn entries resolve under streaming assets, and every
        /// other store type resolves under the persistent data path.
        /// </summary>
        public static string GetVideoFilePath(string fname, Int16 storetype)
        {
            if (storetype == (short)StorageType.BuildIn)
            {
                return Application.streamingAssetsPath + "/Data/VideoRes/" + fname;
            }
            else
            {
                return Application.persistentDataPath + "/Data/VideoRes/" + fname;
            }
        }
        /// <summary>
        /// Works like GetVideoFilePath, except that on Android a built-in file comes back relative
        /// to the streaming assets root, because that root is not a plain folder on Android.
        /// </summary>
        public static string GetVideoLoadPath(string fname, Int16 storetype)
        {
            if (storetype == (short)StorageType.BuildIn)
            {
                if (Application.platform == RuntimePlatform.Android)
                {
                    return "Data/VideoRes/" + fname;
                }
                else
                {
                    return Application.streamingAssetsPath + "/Data/VideoRes/" + fname;
                }
            }
            else
            {
                return Application.persistentDataPath + "/Data/VideoRes/" + fname;
            }
        }
        /// <summary>
        /// Creates the store folder and loads the saved catalog, seeding it from the prepacked list
        /// only on a negative load code (missing or unreadable file); a catalog that loads with
        /// zero valid entries is kept and the prepack list is ignored.
        /// </summary>
        public static VideoAssetFileInfoManager RetrieveLocalVideoAssetInfos(List<VideoAssetFileInfo> prepacklist)
        {
            VideoAssetFileInfoManager videomng;

            if (!Directory.Exists(VideoAssetFileInfoManager.GetFileStorePath()))
            {
                Directory.CreateDirectory(VideoAssetFileInfoManager.GetFileStorePath());
            }

            videomng = new VideoAssetFileInfoManager();
            if (0 > videomng.LoadLocalVideoAssetInfos())
            {
                videomng.SyncPerpackData(prepacklist);
            }
            return videomng;
        }

        #region members
        /// <summary>
        /// Video metadata parsed from a server entry's extra JSON; GenTask rejects a length, width
        /// or height that is zero or negative.
        /// </summary>
        [Serializable]
        public class ExtraParams
        {
            public float VideoLength;
            public int VideoWidth;
            public int VideoHeight;
            public ExtraParams()
            {
                VideoLength = 0;
                VideoWidth = 0;
                VideoHeight = 0;

            }
        }

        /// <summary>
        /// Catalog of video entries keyed by resource ID; every method here reads or changes it,
        /// and it is the data written to the info file.
        /// </summary>
        private Dictionary<string, VideoAssetFileInfo> m_VideoAssetInfos;

        public VideoAssetFileInfoManager()
        {
            m_VideoAssetInfos = new Dictionary<string, VideoAssetFileInfo>();
        }

        /// <summary>
        /// Returns null rather than throwing for an unknown ID.
        /// </summary>
        public VideoAssetFileInfo GetVideoAssetInfo(string ID)
        {
            if (m_VideoAssetInfos.ContainsKey(ID))
            {
                return (m_VideoAssetInfos[ID]);
            }
            else
            {
                return (null);
            }
        }
        /// <summary>
        /// Copies built-in files one at a time through nested coroutines; after each successful
        /// copy the entry is marked CopyFromAssetsDone and the catalog is saved, so completed
        /// copies persist even if a later one is interrupted.
        /// </summary>
        public IEnumerator CopyAllStreamingAssetsRes(MonoBehaviour parent)
        {
            string[] IDarray = new string[this.m_VideoAssetInfos.Count];
            this.m_VideoAssetInfos.Keys.CopyTo(IDarray, 0);
            FileOpResultClass result = new FileOpResultClass();

            foreach (string id in IDarray)
            {
                if (this.m_VideoAssetInfos[id].m_STORETYPE == (short)StorageType.BuildIn)
                {
                    // Preset to -1 so a copy that never sets the result counts as failed; only a
                    // positive result marks success.
                    result.m_Result = -1;
                    yield return parent.StartCoroutine(m_VideoAssetInfos[id].CopyToPersistentPath(parent, result));
                    if (result.m_Result > 0)
                    {
                        this.m_VideoAssetInfos[id].m_STORETYPE = (short)StorageType.CopyFromAssetsDone;
                        this.SaveLocalVideoAssetInfos();
                    }

                }
            }
        }
        public void SaveLocalVideoAssetInfos()
        {
            SecureFileWriter writer = new SecureFileWriter();
            writer.CreateFile(VideoAssetFileInfoManager.GetLocalInfoPath());
            // The file layout is a 2-byte entry count followed by each entry's own serialized
            // record; Convert.ToUInt16 throws once the catalog holds more than 65535 entries.
            UInt16 number = System.Convert.ToUInt16(m_VideoAssetInfos.Count);
            writer.Write(System.BitConverter.GetBytes(number), 2);
            foreach (var temp in m_VideoAssetInfos)
            {
                temp.Value.Serialize(writer);
            }
            writer.SaveFile();
        }
        /// <summary>
        /// Rebuilds the catalog from disk and returns -2 if the file is missing, or -1 on a short
        /// header, a count above 8192, or an unreadable record (which also empties the catalog);
        /// otherwise it returns the number of entries kept.
        /// </summary>
        private int LoadLocalVideoAssetInfos()
        {
            m_VideoAssetInfos.Clear();
            if (!File.Exists(VideoAssetFileInfoManager.GetLocalInfoPath()))
            {
                return (-2);
            }
            SecureFileReader reader = new SecureFileReader();
            reader.LoadFile(VideoAssetFileInfoManager.GetLocalInfoPath());
            // Scratch buffer passed to each entry's DeSerialize as well as used for the header.
            byte[] i_buffer = new byte[512];

            if (2 != reader.Read(i_buffer, 2))
            {
                reader.CloseFile();
                return (-1);
            }
            UInt16 count = System.BitConverter.ToUInt16(i_buffer, 0);
            // Caps the count read from disk at 8192, so a corrupt header cannot drive a very long
            // loop.
            if (count > 8192)
            {
                reader.CloseFile();
                return (-1);
            }
            for (int i = 0; i < count; ++i)
            {
                VideoAssetFileInfo tempinfo = new VideoAssetFileInfo();
                if (1 > tempinfo.DeSerialize(reader, i_buffer))
                {
                    reader.CloseFile();
                    m_VideoAssetInfos.Clear();
                    return (-1);
                }
                // A record with a blank ID, or whose file fails CheckFileValidate, is skipped
                // instead of failing the whole load.
                if (!string.IsNullOrEmpty(tempinfo.m_ID.Trim()))
                {
                    if (tempinfo.CheckFileValidate())
                    {
                        m_VideoAssetInfos.Add(tempinfo.ID, tempinfo);
                    }
                }
            }
            reader.CloseFile();
            return (m_VideoAssetInfos.Count);
        }
        /// <summary>
        /// Runs after a download finishes: an existing entry is saved only when its Update reports
        /// a change, while a new ID is added with store type Download and always saved.
        /// </summary>
        internal void UpdateFromDownloadTask(string id, int ver, string desc, string verdesc, string filepath, float videolength, int videowidth, int videoheight)
        {
            bool bneedsave = true;

            if (m_VideoAssetInfos.ContainsKey(id))
            {
                bneedsave = m_VideoAssetInfos[id].Update(ver, desc, verdesc, filepath, videolength, videowidth, videoheight);
            }
            else
            {
                m_VideoAssetInfos.Add(id, new VideoAssetFileInfo(id, desc, ver, verdesc, (short)StorageType.Download, 
                    filepath,videolength, videowidth, videoheight));
            }

            if (bneedsave)
            {
                SaveLocalVideoAssetInfos();
            }
        }
        /// <summary>
        /// Merges the prepacked list into the catalog: known IDs are updated from it and unknown
        /// IDs are added as copies. Catalog entries absent from the list are force-deleted and
        /// removed only if they came from the package (BuildIn or CopyFromAssetsDone), so
        /// downloaded entries stay. Saves, and returns true, only if something changed.
        /// </summary>
        public bool SyncPerpackData(List<VideoAssetFileInfo> list)
        {
            HashSet<string> templist = new HashSet<string>();
            List<string> deletelist = new List<string>();

            templist.Clear();
            deletelist.Clear();
            bool bneedsave = false;
            for (int i = 0; i < list.Count; ++i)
            {
                VideoAssetFileInfo newone = list[i];
                templist.Add(newone.ID);
                if (m_VideoAssetInfos.ContainsKey(newone.ID))
                {
                    // The ternary keeps bneedsave true once any earlier entry has set it.
                    bneedsave = m_VideoAssetInfos[newone.ID].UpdateFromPerpack(newone) ? true : bneedsave;
                }
                else
                {
                    this.m_VideoAssetInfos.Add(newone.ID, new VideoAssetFileInfo(newone));
                    bneedsave = true;
                }

            }
            foreach (KeyValuePair<string, VideoAssetFileInfo> temp in m_VideoAssetInfos)
            {
                if (!templist.Contains(temp.Key))
                {
                    if (temp.Value.m_STORETYPE == (int)StorageType.BuildIn ||
                        temp.Value.m_STORETYPE == (int)StorageType.CopyFromAssetsDone)
                    {
                        deletelist.Add(temp.Key);

                    }
                }
            }
            // Removal happens after the enumeration, because changing a dictionary while iterating
            // it throws.
            for (int i = 0; i < deletelist.Count; ++i)
            {

                m_VideoAssetInfos[deletelist[i]].ForceDeleteFile();
                m_VideoAssetInfos.Remove(deletelist[i]);
                bneedsave = true;
            }
            if (bneedsave)
            {
                SaveLocalVideoAssetInfos();
            }
            return (bneedsave);
        }
        /// <summary>
        /// Returns a task only for a non-blank ID of type VideoRes with a positive size, and, for
        /// an ID already known, only if CheckUpdate accepts the server version. The extra JSON must
        /// give positive length, width and height; a parse exception or a bad value yields null.
        /// </summary>
        public VideoAssetDownloadTask GenTask(WebFileInfo finfo, JsonInterface json)
        {
            if(String.IsNullOrEmpty(finfo.m_ID.Trim()) || finfo.m_Type != (short)ResourceType.VideoRes ||finfo.m_FileSize<=0)
            {
                return null;
            }
            if (this.m_VideoAssetInfos.ContainsKey(finfo.m_ID))
            {
                if (this.m_VideoAssetInfos[finfo.m_ID].CheckUpdate(finfo.m_Ver))
                {
                    try
                    {

                        ExtraParams exparams = json.DeserializeObject<ExtraParams>(finfo.m_Extra);
                        if (exparams.VideoHeight <=0 || exparams.VideoLength<=0 || exparams.VideoWidth<=0)
                        {
                            return null;
                        }


                        return new VideoAssetDownloadTask(this, finfo, exparams.VideoLength,
                            exparams.VideoWidth, exparams.VideoHeight);

                    }
                    catch
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
            else
            {
                try
                {

                    ExtraParams exparams = json.DeserializeObject<ExtraParams>(finfo.m_Extra);
                    if (exparams.VideoHeight <= 0 || exparams.VideoLength <= 0 || exparams.VideoWidth <= 0)
                    {
                        return null;
                    }
                    return new VideoAssetDownloadTask(this, finfo, exparams.VideoLength,
                        exparams.VideoWidth, exparams.VideoHeight );

                }
                catch
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// Builds a task through the ID-only constructor for an ID absent from the catalog; a blank
        /// or known ID yields null.
        /// </summary>
        public VideoAssetDownloadTask GenErrorTask(string id)
        {
            if (String.IsNullOrEmpty(id.Trim()) || this.m_VideoAssetInfos.ContainsKey(id))
            {
                return null;
            }
            return new VideoAssetDownloadTask(id);



        }
        /// <summary>
        /// Returns 1 if AddRefID accepted the product ID, 0 if it did not, and -1 if the resource
        /// ID is unknown.
        /// </summary>
        public int AddRef(string id, int pid)
        {
            if (m_VideoAssetInfos.ContainsKey(id))
            {
                if (m_VideoAssetInfos[id].AddRefID(pid))
                {
                    return 1;
                }
                else
                { return 0; }
            }
            return (-1);

        }
        /// <summary>
        /// Uses the same return codes as AddRef, for removing one product's reference.
        /// </summary>
        public int DecRef(string id, int pid)
        {
            if (m_VideoAssetInfos.ContainsKey(id))
            {
                if (m_VideoAssetInfos[id].RemoveRefID(pid))
                {
                    return 1;
                }
                else
                { return 0; }
            }
            return (-1);
        }
        /// <summary>
        /// Removes one product's reference from all entries and returns how many entries had
        /// RemoveRefID report true.
        /// </summary>
        public int DecRef(int pid)
        {
            string[] i_list = new string[this.m_VideoAssetInfos.Count];
            m_VideoAssetInfos.Keys.CopyTo(i_list, 0);
            int result = 0;
            foreach (string id in i_list)
            {
                result += m_VideoAssetInfos[id].RemoveRefID(pid) ? 1 : 0;

            }
            return result;

        }

        /// <summary>
        /// Changes reference state in memory only; the catalog file is not saved.
        /// </summary>
        public void ClearRef()
        {
            string[] i_list = new string[this.m_VideoAssetInfos.Count];

            m_VideoAssetInfos.Keys.CopyTo(i_list, 0);
            foreach (string id in i_list)
            {
                this.m_VideoAssetInfos[id].ClearRef();
            }
        }

        /// <summary>
        /// Deletes entries that have no references and whose DeleteFile succeeds, counting them in
        /// result.m_Result. It saves the catalog if any were removed, then passes the collected
        /// file names and the store folder to BaseFileResInfo.ClearWideFiles.
        /// </summary>
        public IEnumerator ClearNoUseFiles(MonoBehaviour parent, FileOpResultClass result)
        {
            result.m_Result = 0;
            string[] i_list = new string[this.m_VideoAssetInfos.Count];
            m_VideoAssetInfos.Keys.CopyTo(i_list, 0);
            HashSet<string> allfiles = new HashSet<string>();
            allfiles.Clear();
            foreach (string id in i_list)
            {
                // A store type above 0 (Download or CopyFromAssetsDone) means the file lives in
                // the persistent store; built-in files are not collected.
                if (m_VideoAssetInfos[id].m_STORETYPE > 0)
                {

                    allfiles.Add(BaseFileResInfo.GetBareFileName(m_VideoAssetInfos[id].FilePath));
                }
                if (this.m_VideoAssetInfos[id].RefCount <= 0)
                {
                    if (this.m_VideoAssetInfos[id].DeleteFile())
                    {
                        m_VideoAssetInfos.Remove(id);
                        ++result.m_Result;
                        // Yields one frame after each deletion, spreading the file work across
                        // frames.
                        yield return null;
                    }
                }

            }
            if (result.m_Result > 0)
                this.SaveLocalVideoAssetInfos();

            yield return parent.StartCoroutine(BaseFileResInfo.
                ClearWideFiles( allfiles, GetFileStorePath(), result));


        }

        /// <summary>
        /// Performs the same ClearWideFiles pass as the end of ClearNoUseFiles, without removing
        /// catalog entries or looking at reference counts.
        /// </summary>
        public IEnumerator ClearWideFiles(MonoBehaviour parent, FileOpResultClass result)
        {
            result.m_Result = 0;
            string[] i_list = new string[this.m_VideoAssetInfos.Count];


            m_VideoAssetInfos.Keys.CopyTo(i_list, 0);
            HashSet<string> allfiles = new HashSet<string>();
            allfiles.Clear();
            foreach (string id in i_list)
            {
                if (m_VideoAssetInfos[id].m_STORETYPE > 0)
                {

                    allfiles.Add(BaseFileResInfo.GetBareFileName(m_VideoAssetInfos[id].FilePath));
                }
            }

            yield return parent.StartCoroutine(BaseFileResInfo.ClearWideFiles(allfiles,
                GetFileStorePath(), result));


        }

        #endregion
    }
}
