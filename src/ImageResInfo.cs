/*
 * Keeps one image resource's record (ID, description, version, version text, store type and
 * relative file path) and converts it to and from the field order used by the image info file.
 * ImageResInfoManager creates these records and calls DeSerialize and Serialize while loading and
 * saving. It drives version changes through CheckUpdate, Update and UpdateFromPerpack. Store type
 * decides whether FilePath resolves under streamingAssetsPath or persistentDataPath, and several
 * methods delete the persistent copy when a newer version replaces it. CopyToPersistentPath is the
 * coroutine step the manager runs before marking a record as held in both places.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using UnityEngine;

namespace ResourceManager
{
    /// <summary>
    /// 图片资源信息结构
    /// </summary>
    [System.Serializable]
    public partial class ImageResInfo : BaseFileResInfo
    {
        /// <summary>
        /// Copies only the fields stored in the info file from another record into a new instance,
        /// so SyncPerpackData keeps its own object rather than the one in the prepack list.
        /// </summary>
        internal ImageResInfo(ImageResInfo info)
            : base(info.ID, info.m_Desc,info.m_Ver, info.m_VerDesc, info.m_STORETYPE, info.m_FILEPATH)
        {
        }
        internal  ImageResInfo(string id, string desc, int ver, string verdesc, short storetype, string mainfile)
            : base(id, desc, ver, verdesc, storetype, mainfile)
        {
        }
        internal ImageResInfo()
        {
        }
        /// <summary>
        /// 反序列化(一条信息)
        /// </summary>
        /// <param name="InputStream">输入流</param>
        /// <param name="tempbuffer">缓冲区</param>		
        /// <returns>完成的动作</returns>
        internal override int DeSerialize(IInStream InputStream, byte[] tempbuffer)
        {
            // Every DeSerializeString call overwrites this; after each string, a negative value
            // means the stream ran short or the length prefix was rejected.
            int length = 4;
            // The caller's buffer is reused only when it holds at least 384 bytes; otherwise a
            // local 384-byte buffer is allocated. Both branches read the same field order, and
            // strings longer than the buffer still load because DeSerializeString allocates its
            // own array for them.
            if (tempbuffer.Length < 384)
            {
                byte[] buffer = new byte[384];
                // Record layout, written in the same order by Serialize: ID, description, 4-byte
                // version, version text, 2-byte store type, file path. Each string is a 4-byte
                // length followed by UTF-8 bytes.
                m_ID = ResourceHelperClass.DeSerializeString(InputStream, buffer, out length);
                if (length < 0)
                {
                    return -1;
                }
                m_Desc = ResourceHelperClass.DeSerializeString(InputStream, buffer, out length);
                if (length < 0)
                {
                    return -1;
                }
                if (4 != InputStream.Read(buffer, (ushort)4))
                {
                    return -1;
                }
                // BitConverter uses the machine's byte order, matching the GetBytes call in
                // Serialize.
                m_Ver = System.BitConverter.ToInt32(buffer, 0);
                m_VerDesc = ResourceHelperClass.DeSerializeString(InputStream, buffer, out length);
                if (length < 0)
                {
                    return -1;
                }
                if (2 != InputStream.Read(buffer, (ushort)2))
                {
                    return -1;
                }
                m_STORETYPE = System.BitConverter.ToInt16(buffer, 0);
                m_FILEPATH = ResourceHelperClass.DeSerializeString(InputStream, buffer, out length);
                if (length < 0)
                {
                    return -1;
                }
                // Reached only when every field was read; a short read above returns -1 and keeps
                // whatever fields were already assigned.
                m_Stat = (int)OBJECTSTATE.OK;
                return 1;
            }
            else
            {
                m_ID = ResourceHelperClass.DeSerializeString(InputStream, tempbuffer, out length);
                if (length < 0)
                {
                    return -1;
                }
                m_Desc = ResourceHelperClass.DeSerializeString(InputStream, tempbuffer, out length);
                if (length < 0)
                {
                    return -1;
                }
                if (4 != InputStream.Read(tempbuffer, (ushort)4))
                {
                    return -1;
                }
                m_Ver = System.BitConverter.ToInt32(tempbuffer, 0);
                m_VerDesc = ResourceHelperClass.DeSerializeString(InputStream, tempbuffer, out length);
                if (length < 0)
                {
                    return -1;
                }
                if (2 != InputStream.Read(tempbuffer, (ushort)2))
                {
                    return -1;
                }
                m_STORETYPE = System.BitConverter.ToInt16(tempbuffer, 0);
                m_FILEPATH = ResourceHelperClass.DeSerializeString(InputStream, tempbuffer, out length);
                if (length < 0)
                {
                    return -1;
                }
                m_Stat = (int)OBJECTSTATE.OK;
                return 1;
            }
        }
        /// <summary>
        /// 序列化(一条信息)
        /// </summary>
        /// <param name="OutputStream">输出流</param>
        /// <returns></returns>
        internal override int Serialize(IOutStream OutputStream)
        {
            // Each string is trimmed and cut to at most 128 characters by SerializeString; the
            // bytes written can exceed 128 when characters take several UTF-8 bytes.
            ResourceHelperClass.SerializeString(m_ID, OutputStream, 128);
            ResourceHelperClass.SerializeString(m_Desc, OutputStream, 128);
            OutputStream.Write(System.BitConverter.GetBytes(m_Ver), (ushort)4);
            ResourceHelperClass.SerializeString(m_VerDesc, OutputStream, 128);
            // Written as 2 bytes to match the ToInt16 read in DeSerialize.
            OutputStream.Write(System.BitConverter.GetBytes(m_STORETYPE), (ushort)2);
            ResourceHelperClass.SerializeString(m_FILEPATH, OutputStream, 128);
            return 1;
        }
        /// <summary>
        /// 判断文件是否存在
        /// </summary>
        /// <returns>文件正确存在或者在perpack中</returns>
        public bool CheckFileValidate()
        {
            // A blank path makes the record invalid, and LoadLocalImgResInfos drops records that
            // fail this check.
            if (string.IsNullOrEmpty(m_FILEPATH.Trim()))
            {
                return false;
            }
            // Records in streamingAssets pass without a File.Exists check; any other store type
            // needs the file at FilePath.
            if (m_STORETYPE == (int)FILESTORETYPE.STREAMINGASSETS)
            {
                return true;
            }
            else
            {
                if (System.IO.File.Exists(this.FilePath))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Builds an absolute path from the relative m_FILEPATH: store type 0 resolves under
        /// streamingAssetsPath, and any other value resolves under persistentDataPath.
        /// </summary>
        public string FilePath
        {
            get
            {
                return ImageResInfoManager.GetImgFilePath(m_FILEPATH, m_STORETYPE);
            }
        }
        /// <summary>
        /// Built by GetImgFileURL, which returns the same string as GetImgFilePath for the same
        /// path and store type.
        /// </summary>
        public string FileURL
        {
            get
            {
                return ImageResInfoManager.GetImgFileURL(m_FILEPATH, m_STORETYPE);
            }
        }
        /// <summary>
        /// 返回状态
        /// </summary>
        public int Stat
        {
            get
            {
                return m_Stat;
            }
        }
        public string ID
        {
            get
            {
                return m_ID;
            }
        }
        /// <summary>
        /// 检查更新
        /// </summary>
        /// <param name="ver"></param>
        /// <returns></returns>
        public bool CheckUpdate(int ver)
        {
            // Only a strictly higher version counts. With m_Ver 3, ver 4 returns true and ver 3
            // returns false.
            if (ver > m_Ver)
            {
                // Sets the state to UNCHECK as a side effect of a positive check; GenTask relies
                // on this call, and Update later sets the state back to OK.
                m_Stat = (int)OBJECTSTATE.UNCHECK;
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// 更新
        /// </summary>
        /// <param name="ver">版本id</param>
        /// <param name="desc">剧情描述</param>
        /// <param name="verdesc">版本描述</param>
        /// <param name="path">存储路径</param>
        /// <returns>影响记录条数</returns>
        public bool Update(int ver, string desc, string verdesc, string path)
        {
            // Equal or older versions return false, so UpdateFromDownloadTask skips saving.
            if (ver > m_Ver)
            {
                // The old file is removed only when it lives at PERSISTENTDATAPATH or above and
                // the new relative path resolves to a different file. This check must run before
                // m_FILEPATH is replaced, because the old location cannot be computed afterwards.
                if (m_STORETYPE >= (int)FILESTORETYPE.PERSISTENTDATAPATH)
                {
                    if (string.Compare(this.FilePath, ImageResInfoManager.GetImgFilePath(path, m_STORETYPE)) != 0)
                    {
                        System.IO.File.Delete(this.FilePath);
                    }
                }
                m_Ver = ver;
                m_Desc = desc;
                m_VerDesc = verdesc;
                // Raising a lower store type to PERSISTENTDATAPATH makes FilePath resolve the new
                // path under persistentDataPath; store types already at or above it are kept.
                if (m_STORETYPE < (int)FILESTORETYPE.PERSISTENTDATAPATH)
                {
                    m_STORETYPE = (int)FILESTORETYPE.PERSISTENTDATAPATH;
                }
                m_FILEPATH = path;
                m_Stat = (int)OBJECTSTATE.OK;
                return true;
            }
            return false;
        }
        /// <summary>
        /// 根据文件信息更新记录
        /// </summary>
        /// <param name="info">图片文件信息</param>
        /// <returns>影响记录条数</returns>
        internal bool UpdateFromPerpack(ImageResInfo info)
        {
            // Uses the same strict version rule as Update. Unlike Update, it deletes the
            // persistent file even when the prepack path is unchanged, and it copies the store
            // type from the prepack record.
            if (info.m_Ver > m_Ver)
            {
                if (m_STORETYPE >= (int)FILESTORETYPE.PERSISTENTDATAPATH)
                {
                    System.IO.File.Delete(this.FilePath);
                }
                m_Ver = info.m_Ver;
                m_Desc = info.m_Desc;
                m_VerDesc = info.m_VerDesc;
                m_STORETYPE = info.m_STORETYPE;
                m_FILEPATH = info.m_FILEPATH;
                m_Stat = (int)OBJECTSTATE.OK;
                return true;
            }
            return false;
        }
        /// <summary>
        /// 仅删除手机上的文件，当没有任何对象引用的时候才可以删除文件
        /// </summary>
        /// <returns>成功或失败</returns>
        internal bool DeleteFile()
        {
            // IsDeletable is decided by BaseFileResInfo; when it is false nothing is deleted and
            // the manager keeps the record.
            if (IsDeletable)
            {
                System.IO.File.Delete(this.FilePath);
                return true;
            }
            return false;
        }
        /// <summary>
        /// 强制删除份文件（当从perpack里面更新信息是由用到）
        /// </summary>
        /// <returns>成功或失败</returns>
        internal bool ForceDeleteFile()
        {
            // Only store types above STREAMINGASSETS have their file at FilePath deleted;
            // otherwise it returns false so the caller can tell nothing was removed.
            if (m_STORETYPE > (int)FILESTORETYPE.STREAMINGASSETS)
            {
                System.IO.File.Delete(this.FilePath);
                return true;
            }
            return false;
        }
        /// <summary>
        /// 从StreamingAssets拷贝到PersistentDataPath的过程
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="result">拷贝成功失败</param>
        internal IEnumerator CopyToPersistentPath(MonoBehaviour parent, FileOpResultClass result)
        {
            // Other store types do nothing and leave result as the caller set it;
            // CopyAllStreamingAssetsRes presets it to -1, so that case reads as not copied.
            if (m_STORETYPE == (int)FILESTORETYPE.STREAMINGASSETS)
            {
                // Copies from the streamingAssets location to the same relative path under
                // persistentDataPath. CopyWWWFile is inherited from BaseFileResInfo and reports
                // through result, and m_STORETYPE is left for the manager to change.
                yield return parent.StartCoroutine(CopyWWWFile(parent, this.FilePath, ImageResInfoManager.GetImgFilePath(m_FILEPATH, (short)FILESTORETYPE.PERSISTENTDATAPATH), result));
            }
        }
    }
    public class ImageAssetLoadResult
    {
        public ImageAssetBundlePackageInfo m_ImgPak;
    }
}
