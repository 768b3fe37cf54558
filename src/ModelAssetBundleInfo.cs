/*
 * Holds one model asset bundle's record: the fields shared with image records, plus the main
 * prefab name, a list of dependent video asset names and the minimum scripts version the bundle
 * needs. DeSerialize and Serialize convert the record to and from the layout of
 * Data/ModelResInfo.ifo, which extends the image layout with those three fields.
 * ModelAssetBundleInfoManager creates records from prepack lists, changes versions through
 * CheckUpdate, Update and UpdateFromPerpack, and removes files through DeleteFile and
 * ForceDeleteFile. Store type decides whether FilePath and FileURL resolve under
 * streamingAssetsPath or persistentDataPath, and LoadParmas packages the URL and prefab name for
 * loading.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ResourceManager
{
    [System.Serializable]
    public class ModelAssetBundleInfo : BaseFileResInfo
    {
        /// <summary>
        /// Each constructor creates a new list, and InitDependencies copies items into it rather
        /// than storing the caller's list.
        /// </summary>
        public List<string> m_DependentVideoAssets; 
        public string m_MainPrefabName;          // 输入主体名字
        /// <summary>
        /// ModelAssetBundleInfoManager.ClearNoUseFiles compares this with
        /// ResourceManager.inst.ScriptsVersion to warn that a newer app version is needed.
        /// </summary>
        public int m_MinScriptsVersion;
        /// <summary>
        /// Copy constructor used by SyncPerPackData; dependencies are copied item by item through
        /// InitDependencies.
        /// </summary>
        internal ModelAssetBundleInfo(ModelAssetBundleInfo info)
            : base(info.ID, info.m_Desc,info.m_Ver, info.m_VerDesc, info.m_STORETYPE, info.m_FILEPATH)
        {
            m_DependentVideoAssets = new List<string>();
            m_MainPrefabName = info.m_MainPrefabName;
            m_MinScriptsVersion = info.m_MinScriptsVersion;
            this.InitDependencies(info.m_DependentVideoAssets);
        }
        internal  ModelAssetBundleInfo(string id, string desc,int ver, string verdesc,short storetype, string mainfile,string prefabName, List<string> dependentVideo,int minScriptsVersion)
            :base(id, desc, ver, verdesc, storetype, mainfile)
        {
            m_DependentVideoAssets = new List<string>();
            m_MainPrefabName = prefabName;
            m_MinScriptsVersion = minScriptsVersion;
            this.InitDependencies(dependentVideo);
        }
        /// <summary>
        /// Used before DeSerialize, which fills in the remaining fields.
        /// </summary>
        internal ModelAssetBundleInfo()
        {
            m_DependentVideoAssets = new List<string>();
        }
        /// <summary>
        /// 反序列化(一条信息)
        /// </summary>
        /// <param name="InputStream">输入流</param>
        /// <param name="tempbuffer">缓冲区</param>		
        /// <returns>完成的动作</returns>
        internal override int DeSerialize(IInStream InputStream, byte[] tempbuffer)
        {
            // Cleared first so a record that is deserialized again does not keep dependencies from
            // an earlier read.
            this.m_DependentVideoAssets.Clear();
            int length = 4;
            // The caller's buffer is used when it has at least 512 bytes, otherwise a local
            // 512-byte one. The manager passes exactly 512, so its buffer is reused.
            if (tempbuffer.Length < 2 * 256)
            {
                byte[] buffer = new byte[2*256];
                // Layout: ID, description, 4-byte version, version text, 2-byte store type, file
                // path, main prefab name, 2-byte dependency count, that many strings, then the
                // 4-byte minimum scripts version. Each string is a 4-byte length followed by UTF-8
                // bytes.
                m_ID = ResourceHelperClass.DeSerializeString(InputStream, buffer, out length);
                if (length < 0)
                {
                    return -1;
                }
                this.m_Desc = ResourceHelperClass.DeSerializeString(InputStream, buffer, out length);
                if (length < 0)
                {
                    return -1;
                }
                if (4 != InputStream.Read(buffer, (ushort)4))
                {
                    return -1;
                }
                this.m_Ver = System.BitConverter.ToInt32(buffer, 0);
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
                this.m_FILEPATH = ResourceHelperClass.DeSerializeString(InputStream, buffer, out length);
                if (length < 0)
                {
                    return -1;
                }
                m_MainPrefabName = ResourceHelperClass.DeSerializeString(InputStream, buffer, out length);
                if (length < 0)
                {
                    return -1;
                }
                if (2 != InputStream.Read(buffer, (ushort)2))
                {
                    return -1;
                }
                // A count of zero or less reads no dependency strings, and reading continues with
                // the scripts version.
                short dependentVideoCount = System.BitConverter.ToInt16(buffer, 0);
                for (short i = 0; i < dependentVideoCount; i++)
                {
                    string dependentVideoAsset = ResourceHelperClass.DeSerializeString(InputStream, buffer, out length);
                    if (length < 0)
                    {
                        return -1;
                    }
                    this.m_DependentVideoAssets.Add(dependentVideoAsset);
                }
                // The scripts version is the last field, so a stream that ends before it fails the
                // whole record.
                if (4 != InputStream.Read(buffer, (ushort)4))
                {
                    return -1;
                }
                m_MinScriptsVersion = System.BitConverter.ToInt32(buffer, 0);
            }
            else
            {
                m_ID = ResourceHelperClass.DeSerializeString(InputStream, tempbuffer, out length);
                if (length < 0)
                {
                    return -1;
                }
                this.m_Desc = ResourceHelperClass.DeSerializeString(InputStream, tempbuffer, out length);
                if (length < 0)
                {
                    return -1;
                }
                if (4 != InputStream.Read(tempbuffer, (ushort)4))
                {
                    return -1;
                }
                this.m_Ver = System.BitConverter.ToInt32(tempbuffer, 0);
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
                this.m_FILEPATH = ResourceHelperClass.DeSerializeString(InputStream, tempbuffer, out length);
                if (length < 0)
                {
                    return -1;
                }

                m_MainPrefabName = ResourceHelperClass.DeSerializeString(InputStream, tempbuffer, out length);
                if (length < 0)
                {
                    return -1;
                }
                if (2 != InputStream.Read(tempbuffer, (ushort)2))
                {
                    return -1;
                }
                short dependentVideoCount = System.BitConverter.ToInt16(tempbuffer, 0);
                for (short i = 0; i < dependentVideoCount; i++)
                {
                    string dependentVideoAsset = ResourceHelperClass.DeSerializeString(InputStream, tempbuffer, out length);
                    if (length < 0)
                    {
                        return -1;
                    }
                    this.m_DependentVideoAssets.Add(dependentVideoAsset);
                }
                if (4 != InputStream.Read(tempbuffer, (ushort)4))
                {
                    return -1;
                }
                m_MinScriptsVersion = System.BitConverter.ToInt32(tempbuffer, 0);
            }
            // Reached only after every field was read; a failure above returns -1 and keeps the
            // fields read so far.
            this.m_Stat = 0;
            return 1;
        }
        /// <summary>
        /// 序列化(一条信息)
        /// </summary>
        /// <param name="OutputStream">输出流</param>
        /// <returns></returns>
        internal override int Serialize(IOutStream OutputStream)
        {
            ResourceHelperClass.SerializeString(m_ID, OutputStream, 128);
            // The description, version text, path, prefab name and dependency names are capped at
            // 256 characters each, and the ID at 128.
            ResourceHelperClass.SerializeString(m_Desc, OutputStream, 256);
            OutputStream.Write(System.BitConverter.GetBytes(m_Ver), (ushort)4);
            ResourceHelperClass.SerializeString(m_VerDesc, OutputStream, 256);
            OutputStream.Write(System.BitConverter.GetBytes(m_STORETYPE), (ushort)2);
            ResourceHelperClass.SerializeString(m_FILEPATH, OutputStream, 256);
            ResourceHelperClass.SerializeString(m_MainPrefabName, OutputStream, 256);
            // Convert.ToInt16 throws OverflowException if there are more than 32767 dependencies,
            // before any of them is written.
            short dependentVideoCount = Convert.ToInt16(m_DependentVideoAssets.Count);
            OutputStream.Write(System.BitConverter.GetBytes(dependentVideoCount), (ushort)2);
            // Dependencies are written in list order, and DeSerialize reads them back in the same
            // order.
            for (int i = 0; i < this.m_DependentVideoAssets.Count; ++i)
            {
                ResourceHelperClass.SerializeString(m_DependentVideoAssets[i], OutputStream, 256);
            }
            OutputStream.Write(System.BitConverter.GetBytes(m_MinScriptsVersion), (ushort)4);
            return 1;
        }
        
        /// <summary>
        /// Replaces the list contents with a copy of dependentVideo; a null list leaves it empty.
        /// </summary>
        private void InitDependencies(List<string> dependentVideo)
        {
            m_DependentVideoAssets.Clear();
            if (dependentVideo != null)
            {
                for (int i = 0; i < dependentVideo.Count; ++i)
                {
                    m_DependentVideoAssets.Add(dependentVideo[i]);
                }
            }
        }
        /// <summary>
        /// 判断文件是否存在
        /// </summary>
        /// <returns>文件正确存在或者在perpack中</returns>
        public bool CheckFileValidate()
        {
            // Uses the same validity rule as image records: a blank path fails, streamingAssets
            // records pass without a file check, and others need the file at FilePath.
            if (string.IsNullOrEmpty(m_FILEPATH.Trim()))
            {
                return false;
            }
            else if (m_STORETYPE == (int)FILESTORETYPE.STREAMINGASSETS)
            {
                return true;
            }
            else
            {
                if (System.IO.File.Exists(this.FilePath))
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// 3D模型路径
        /// </summary>
        public string FilePath
        {
            // Resolved through GetModelFilePath: store type 0 maps under
            // streamingAssetsPath/Data/ModelRes, and any other value under
            // persistentDataPath/Data/ModelRes.
            get
            {
                return ModelAssetBundleInfoManager.GetModelFilePath(m_FILEPATH, m_STORETYPE); 
            }
        }
        public string FileURL
        {
            get
            {
                return ModelAssetBundleInfoManager.GetModelFileURL(m_FILEPATH, m_STORETYPE);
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
            // Only a strictly greater version counts, and a true result also marks the record
            // UNCHECK.
            if (ver > m_Ver)
            {
                m_Stat = (int)OBJECTSTATE.UNCHECK;
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// 根据下载的文件的信息更新记录
        /// </summary>
        /// <param name="ver">版本id</param>
        /// <param name="desc">剧情描述</param>
        /// <param name="verdesc">版本描述</param>
        /// <param name="path">存储路径</param>
        /// <returns>影响记录条数</returns>
        public bool Update(int ver, string desc, string verdesc, string path,string prefabName, List<string> dependentVideo,int minScriptsVersion)
        {
            // On a newer version, the old persistent file is deleted only if the new path resolves
            // elsewhere, and the store type is raised to at least PERSISTENTDATAPATH. The prefab
            // name, scripts version and dependencies are replaced together with the version
            // fields.
            if (ver > m_Ver)
            {
                if (m_STORETYPE >= (int)FILESTORETYPE.PERSISTENTDATAPATH)
                {
                    // The old path is compared before m_FILEPATH changes, because it cannot be
                    // computed afterwards.
                    if (string.Compare(this.FilePath, ModelAssetBundleInfoManager.GetModelFilePath(path, m_STORETYPE)) != 0)
                    {
                        System.IO.File.Delete(this.FilePath);
                    }
                }
                m_Ver = ver;
                m_Desc = desc;
                m_VerDesc = verdesc;
                if (m_STORETYPE < (int)FILESTORETYPE.PERSISTENTDATAPATH)
                {
                    m_STORETYPE = (int)FILESTORETYPE.PERSISTENTDATAPATH;
                }
                m_FILEPATH = path;
                m_Stat = (int)OBJECTSTATE.OK;
                m_MainPrefabName = prefabName;
                m_MinScriptsVersion = minScriptsVersion;
                this.InitDependencies(dependentVideo);
                return true;
            }
            return false;
        }
        /// <summary>
        /// 根据文件信息更新记录
        /// </summary>
        /// <param name="info">模型文件信息</param>
        /// <returns>影响记录条数</returns>
        internal bool UpdateFromPerpack(ModelAssetBundleInfo info)
        {
            // Unlike Update, the persistent file is deleted whenever the store type is
            // PERSISTENTDATAPATH or above, and the store type and path are taken directly from the
            // prepack record.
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
                m_MainPrefabName = info.m_MainPrefabName;
                m_MinScriptsVersion = info.m_MinScriptsVersion;
                this.InitDependencies(info.m_DependentVideoAssets);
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
            // IsDeletable comes from BaseFileResInfo, and the file at FilePath is deleted only
            // when it is true.
            if (this.IsDeletable)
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
            // Deletes only for store types above STREAMINGASSETS and returns false otherwise.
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
            // Copies only streamingAssets records, to the same relative path under
            // persistentDataPath; the manager marks the record BOTH after a positive result.
            if (m_STORETYPE == (int)FILESTORETYPE.STREAMINGASSETS)
            {
                yield return parent.StartCoroutine(BaseFileResInfo.CopyWWWFile(parent, this.FilePath, ModelAssetBundleInfoManager.GetModelFilePath(m_FILEPATH, (short)FILESTORETYPE.PERSISTENTDATAPATH), result));
            }
        }
        /// <summary>
        /// 获得模型加载参数
        /// </summary>
        public ModelABLoadParams LoadParmas
        {
            get
            {
                // m_LoadType is 2 when the inherited LoadType is LoadMethod.FileSystem and 3 for
                // any other method. A new parameter object is built on each read.
                return new ModelABLoadParams()
                {
                    m_ABName = this.FileURL,
                    m_LoadType = this.LoadType == LoadMethod.FileSystem ? 2 : 3,
                    m_PrefabName = this.m_MainPrefabName
                };
            }
        }
    }
}
