/*
 * Keeps image records in a dictionary keyed by ID and persists the whole set to
 * Data/ImageResInfo.ifo under persistentDataPath. The file is written through SecureFileWriter as
 * a 2-byte count followed by each record's Serialize output. RetrieveLocalImgResInfos builds the
 * manager by loading that file and falls back to the prepack list when loading fails. Later
 * changes come from prepack syncs, finished download tasks and the coroutine that copies
 * streamingAssets files into persistent storage, and each rewrites the whole file after a change.
 * Reference counts per product ID decide which files ClearNoUseFiles may delete.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using WebCommu;

namespace ResourceManager
{
    /// <summary>
    /// 留意这个结构中凡是存储路径的都使用相对路径
    /// </summary>
    public partial class ImageResInfoManager
    {
        /// <summary>
        /// Records keyed by ID. Dictionary.Add throws ArgumentException on a repeated ID, including
        /// one that appears twice in the info file being loaded.
        /// </summary>
        private Dictionary<string, ImageResInfo> m_ImageResInfos;

        public ImageResInfoManager()
        {
            this.m_ImageResInfos = new Dictionary<string, ImageResInfo>();
        }
        #region 静态函数
        /// <summary>
        /// Creates the Data folder on demand so SecureFileWriter.CreateFile can open the file; the
        /// path is returned whether or not the file exists.
        /// </summary>
        public static string GetLocalInfoPath()
        {
            if (!System.IO.Directory.Exists(Application.persistentDataPath + "/Data"))
            {
                System.IO.Directory.CreateDirectory(Application.persistentDataPath + "/Data");
            }
            return Application.persistentDataPath + "/Data/ImageResInfo.ifo";
        }
        /// <summary>
        /// 取得本机文件存储路径
        /// </summary>
        /// <returns>文件存储路径</returns>
        private static string GetFileStorePath()
        {
            return Application.persistentDataPath + "/Data/ImageRes";
        }

        /// <summary>
        /// 取得图片文件存储路径
        /// </summary>
        /// <param name="fname">文件名</param>
        /// <param name="storetype">存储类型</param>
        /// <returns>文件存储路径</returns>
        public static string GetImgFilePath(string fname, short storetype)
        {
            // Only store type 0 maps to streamingAssetsPath; any other value maps to
            // persistentDataPath. Example: ("a.png", 0) gives streamingAssetsPath +
            // "/Data/ImageRes/a.png".
            if (storetype == 0)
            {
                return Application.streamingAssetsPath + "/Data/ImageRes/" + fname;
            }
            else
            {
                return Application.persistentDataPath + "/Data/ImageRes/" + fname;
            }
        }
        /// <summary>
        /// 取得图片文件URL
        /// </summary>
        /// <param name="fname">文件名</param>
        /// <param name="storetype">文件存储类型</param>
        /// <returns>WWW加载文件URL</returns>
        public static string GetImgFileURL(string fname, short storetype)
        {
            // Uses the same mapping as GetImgFilePath, so the URL and the path are identical
            // strings.
            if (storetype == 0)
            {
                return Application.streamingAssetsPath + "/Data/ImageRes/" + fname;
            }
            else
            {
                return Application.persistentDataPath + "/Data/ImageRes/" + fname;
            }
        }
        #endregion
        #region 初始化方法
        //新建一个内存中的对象队列，这个时候还没有实际的更新过程发生呢
        public static ImageResInfoManager RetrieveLocalImgResInfos(List<ImageResInfo> prepacklist)
        {
            // The persistent image folder exists before any record is loaded or copied into it.
            if (!System.IO.Directory.Exists(GetFileStorePath()))
            {
                System.IO.Directory.CreateDirectory(GetFileStorePath());
            }
            ImageResInfoManager manager = new ImageResInfoManager();
            // The load returns -2 for a missing file and -1 for an unreadable one, and only then
            // is the prepack list applied. A readable file, even with zero valid records, is kept
            // as is, and the prepack list is not applied here.
            if (manager.LoadLocalImgResInfos() < 0)
            {
                //初始话的时候是没什么问题的。
                manager.SyncPerpackData(prepacklist);
            }
            return manager;
        }
        #endregion
        public ImageResInfo GetImgResInfo(string ID)
        {
            // Unknown IDs return null instead of throwing.
            if (m_ImageResInfos.ContainsKey(ID))
            {
                return m_ImageResInfos[ID];
            }
            else
            {
                return null;
            }
        }
        public System.Collections.IEnumerator CopyAllStreamingAssetsRes(MonoBehaviour parent)
        {
            // The keys are copied first because the loop yields between copies; enumerating the
            // dictionary across yields would throw if entries were added or removed in the
            // meantime.
            string[] keyarr = new string[m_ImageResInfos.Count];
            m_ImageResInfos.Keys.CopyTo(keyarr, 0);
            FileOpResultClass oresult = new FileOpResultClass();
            foreach(string key in keyarr)
            {
                if(m_ImageResInfos[key].m_STORETYPE== ((int)FILESTORETYPE.STREAMINGASSETS))
                {
                    // Reset before each copy so that a record the copy does not report on stays at
                    // -1 and is not marked.
                    oresult.m_Result = -1;
                    yield return parent.StartCoroutine(m_ImageResInfos[key].CopyToPersistentPath(parent, oresult));
                    //copy成功以后信息的更新机制
                    if (oresult.m_Result > 0)
                    {
                        // After a successful copy the file exists in both places. The info file is
                        // saved after each copy, so progress survives an interrupted run.
                        m_ImageResInfos[key].m_STORETYPE = (int)FILESTORETYPE.BOTH;
                        SaveLocalImgResInfos();
                    }
                }
            }
        }
        /// <summary>
        /// 将图片资源信息，覆盖写入硬盘文件
        /// </summary>
        public void SaveLocalImgResInfos()
        {
            SecureFileWriter writer = new SecureFileWriter();
            writer.CreateFile(GetLocalInfoPath());
            // Convert.ToUInt16 throws OverflowException above 65535 entries, while the loader
            // separately rejects counts above c_MaxResCount (8192).
            UInt16 headnum = Convert.ToUInt16(m_ImageResInfos.Count);

            // The count goes first, and LoadLocalImgResInfos reads exactly that many records back.
            writer.Write(System.BitConverter.GetBytes(headnum), 2);
            foreach (KeyValuePair<string, ImageResInfo> kvp in m_ImageResInfos)
            {
                // Records are written in dictionary enumeration order; the loader re-keys them by
                // ID, so the order does not matter.
                kvp.Value.Serialize(writer);
            }
            writer.SaveFile();
        }

        /// <summary>
        /// 从本地加载每个ImageResInfo信息
        /// </summary>
        /// <returns>存储中共有几个信息</returns>
        private int LoadLocalImgResInfos()
        {
            // Clearing first means every failure path below returns with the manager empty.
            m_ImageResInfos.Clear();
            if (!System.IO.File.Exists(GetLocalInfoPath()))
            {
                return -2;
            }
            // 512 bytes exceeds the 384 that ImageResInfo.DeSerialize requires, so this one buffer
            // is reused for every record.
            byte[] tempbuffer = new byte[512];
            SecureFileReader secfr = new SecureFileReader();
            secfr.LoadFile(GetLocalInfoPath());
            // Return codes: -2 for a missing file; -1 for an unreadable header, an oversized count
            // or a broken record; otherwise the number of records kept.
            if (2 != secfr.Read(tempbuffer, 2))
            {
                secfr.CloseFile();
                return -1;
            }
            ushort resnum = System.BitConverter.ToUInt16(tempbuffer, 0);
            // Counts above c_MaxResCount (8192) are rejected before any record is read.
            if (resnum > ResourceHelperClass.c_MaxResCount)
            {
                secfr.CloseFile();
                return -1;
            }
            for (int i = 0; i < resnum; ++i)
            {
                ImageResInfo info = new ImageResInfo();
                // One failed record aborts the load and empties the dictionary, which also drops
                // the records already added.
                if (1 > info.DeSerialize(secfr, tempbuffer))
                {
                    secfr.CloseFile();
                    m_ImageResInfos.Clear();
                    return -1;
                }
                // Records with a blank ID or a missing file are skipped, so the return value can
                // be lower than resnum. Skipped records disappear from disk on the next save.
                if (!string.IsNullOrEmpty(info.m_ID.Trim()) && info.CheckFileValidate())
                {
                    m_ImageResInfos.Add(info.ID, info);
                }
            }
            secfr.CloseFile();
            return m_ImageResInfos.Count;
        }
        /// <summary>
        /// 更新信息表（保存本地信息表）
        /// </summary>
        /// <param name="id">图片ID</param>
        /// <param name="ver">版本id</param>
        /// <param name="desc">描述</param>
        /// <param name="verdesc">版本描述</param>
        /// <param name="filepath">存储路径</param>
        internal void UpdateFromDownloadTask(string id, int ver, string desc, string verdesc, string filepath)
        {
            // Starts as true so that a brand-new ID is always saved; for an existing ID only a
            // newer version leads to a save.
            bool isupdate = true;
            if (m_ImageResInfos.ContainsKey(id))
            {
                isupdate = m_ImageResInfos[id].Update(ver, desc, verdesc, filepath);
            }
            else
            {
                // A record new to the manager is stored as PERSISTENTDATAPATH with the given
                // relative path.
                m_ImageResInfos.Add(id, new ImageResInfo(id, desc, ver, verdesc, (short)FILESTORETYPE.PERSISTENTDATAPATH, filepath));
            }
            //只有更新到了以后我们才会完成更新保存的过程。
            if (isupdate)
            {
                SaveLocalImgResInfos();
            }
        }
        public bool SyncPerpackData(List<ImageResInfo> list)
        {
            // Holds the IDs present in the prepack list; the second pass uses it to find records
            // the prepack no longer contains.
            HashSet<string> iurlhset = new HashSet<string>();
            List<string> delinfolist = new List<string>();
            iurlhset.Clear();
            delinfolist.Clear();
            bool hasupdate = false;
            for (int i = 0; i < list.Count; ++i)
            {
                ImageResInfo resinfo = list[i];
                iurlhset.Add(resinfo.ID);

                if (!m_ImageResInfos.ContainsKey(resinfo.ID))
                {
                    m_ImageResInfos.Add(resinfo.ID, new ImageResInfo(resinfo));
                    hasupdate = true;
                }
                else
                {
                    // The call sits before || so UpdateFromPerpack runs for every listed record
                    // even after hasupdate is already true.
                    hasupdate = m_ImageResInfos[resinfo.ID].UpdateFromPerpack(resinfo) || hasupdate;
                }
            }
            //查找需要删除的Image LIST
            foreach (KeyValuePair<string, ImageResInfo> kvp in m_ImageResInfos)
            {
                // Records missing from the prepack are dropped only when their store type is
                // STREAMINGASSETS or BOTH; records of other store types, such as those added from
                // downloads, are kept.
                if (!iurlhset.Contains(kvp.Key))
                {
                    if (kvp.Value.m_STORETYPE == (int)FILESTORETYPE.STREAMINGASSETS ||
                        kvp.Value.m_STORETYPE == (int)FILESTORETYPE.BOTH)
                    {
                        // Keys are collected here and removed in a separate loop, because removing
                        // from a Dictionary while enumerating it throws InvalidOperationException.
                        delinfolist.Add(kvp.Key);
                    }
                }
            }
            //删除PerPack中不存在的Image
            for (int i = 0; i < delinfolist.Count; ++i)
            {
                // ForceDeleteFile removes the file only for store types above STREAMINGASSETS; the
                // record is removed either way.
                m_ImageResInfos[delinfolist[i]].ForceDeleteFile();
                m_ImageResInfos.Remove(delinfolist[i]);
                hasupdate = true;
            }
            //只有更新到了以后我们才会完成更新保存的过程。
            if (hasupdate)
            {
                SaveLocalImgResInfos();
            }
            return hasupdate;
        }
        public ImageResDownloadTask GenTask(WebFileInfo finfo)
        {
            // Returns no task for a blank ID, a non-image entry, or a file size of zero or less.
            if (string.IsNullOrEmpty(finfo.m_ID.Trim())|| finfo.m_Type!=(int)WEBFILETYPE.IMAGE||finfo.m_FileSize <= 0)
            {
                return null;
            }
            if (m_ImageResInfos.ContainsKey(finfo.m_ID))
            {
                // When it returns true, CheckUpdate also sets the existing record's state to
                // UNCHECK.
                if (m_ImageResInfos[finfo.m_ID].CheckUpdate(finfo.m_Ver))
                {
                    return new ImageResDownloadTask(this, finfo);
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // Unknown IDs always get a download task.
                return new ImageResDownloadTask(this, finfo);
            }
        }

        /// <summary>
        /// 生成错误任务
        /// </summary>
        /// <param name="id">图片ID</param>
        /// <returns>图片下载任务</returns>
        public ImageResDownloadTask GenErrorTask(string id)
        {
            // Creates a task only for a non-blank ID that has no record yet; a known ID returns
            // null.
            if (string.IsNullOrEmpty(id.Trim()) || m_ImageResInfos.ContainsKey(id))
            {
                return null;
            }
            return new ImageResDownloadTask(id);
        }

        /// <summary>
        /// Returns 1 when AddRefID reports a change, 0 when it does not, and -1 for an unknown ID;
        /// DecRef(id, pid) uses the same codes.
        /// </summary>
        public int AddRef(string id, int pid)
        {
            if (m_ImageResInfos.ContainsKey(id))
            {
                if (m_ImageResInfos[id].AddRefID(pid))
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
            if (m_ImageResInfos.ContainsKey(id))
            {
                if (m_ImageResInfos[id].RemoveRefID(pid))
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
        /// Removes the product ID from every record and returns how many RemoveRefID calls returned
        /// true.
        /// </summary>
        public int DecRef(int pid)
        {
            string[] keyarr = new string[m_ImageResInfos.Count];
            m_ImageResInfos.Keys.CopyTo(keyarr, 0);
            int count = 0;
            foreach (string key in keyarr)
            {
                count += m_ImageResInfos[key].RemoveRefID(pid) ? 1 : 0;
            }
            return count;
        }
        /// <summary>
        /// 清除引用
        /// </summary>
        public void ClearRef()
        {
            string[] keyarr = new string[m_ImageResInfos.Count];
            m_ImageResInfos.Keys.CopyTo(keyarr, 0);
            foreach (string key in keyarr)
            {
                m_ImageResInfos[key].ClearRef();
            }
        }
        /// <summary>
        /// 清除没有引用的文件（用于清除缓存）
        /// </summary>
        /// <param name="parent">挂载对象</param>
        /// <param name="result">返回值类型（返回删掉文件的个数）</param>
        public System.Collections.IEnumerator ClearNoUseFiles(MonoBehaviour parent, FileOpResultClass result)
        {
            // result counts deleted records and is then passed on, holding that count, to
            // ClearWideFiles at the end.
            result.m_Result = 0;
            string[] keyarr = new string[m_ImageResInfos.Count];
            m_ImageResInfos.Keys.CopyTo(keyarr, 0);
            HashSet<string> allfiles = new HashSet<string>();
            allfiles.Clear();
            foreach (string key in keyarr)
            {
                // Names are gathered for records stored above STREAMINGASSETS before any deletion
                // in the same iteration, so the set also includes files deleted here.
                if (m_ImageResInfos[key].m_STORETYPE > (int)FILESTORETYPE.STREAMINGASSETS)
                {
                    allfiles.Add(BaseFileResInfo.GetBareFileName(m_ImageResInfos[key].FilePath));
                }
                // Only records with no references are candidates. DeleteFile also requires
                // IsDeletable, and the record is removed only after a successful delete.
                if (m_ImageResInfos[key].RefCount <= 0)
                {
                    if (m_ImageResInfos[key].DeleteFile())
                    {
                        // Removing here does not disturb the loop, which walks the copied key
                        // array rather than the dictionary.
                        m_ImageResInfos.Remove(key);
                        ++result.m_Result;
                        // Yields one frame after each deletion so the file work is spread across
                        // frames.
                        yield return null;
                    }
                }
            }
            // The info file is rewritten only if at least one record was removed.
            if (result.m_Result > 0)
            {
                SaveLocalImgResInfos();
            }
            // Passes the collected bare names and the image store folder to
            // BaseFileResInfo.ClearWideFiles, which runs as a nested coroutine sharing the same
            // result object.
            yield return parent.StartCoroutine(BaseFileResInfo.ClearWideFiles(allfiles, GetFileStorePath(), result));
        }
        public System.Collections.IEnumerator ClearWideFiles(MonoBehaviour parent, FileOpResultClass result)
        {
            // Collects names the same way as ClearNoUseFiles, but without reference checks or
            // record deletion.
            result.m_Result = 0;
            string[] keyarr = new string[m_ImageResInfos.Count];
            m_ImageResInfos.Keys.CopyTo(keyarr, 0);
            HashSet<string> allfiles = new HashSet<string>();
            allfiles.Clear();
            foreach (string key in keyarr)
            {
                if (m_ImageResInfos[key].m_STORETYPE > (int)FILESTORETYPE.STREAMINGASSETS)
                {
                    allfiles.Add(BaseFileResInfo.GetBareFileName(m_ImageResInfos[key].FilePath));
                }
            }
            yield return parent.StartCoroutine(BaseFileResInfo.ClearWideFiles(allfiles, GetFileStorePath(), result));
        }
    }
}
