/*
 * Holds the records that describe file resources, plus the file helpers those records use.
 * BaseFileResInfo stores an id, descriptions, a version, a store type and a file path, and reads
 * and writes them in a fixed field order through IInStream and IOutStream. It also tracks
 * referencing ids in a set and offers coroutines that copy a WWW-readable file to disk, delete
 * files missing from a registered set, and instantiate a GameObject from an asset bundle.
 * DatasetInfo adds the .dat/.xml pair: it checks that both files exist, moves to a newer version's
 * files, deletes them, or copies an embedded pair (store type 0) into persistent storage (store
 * type 1). FileOpResultClass and AssetLoadResultClass carry results out of coroutines.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace ResourceManager
{
    /// <summary>
    /// Carries a coroutine's outcome. It starts at -1; the copy helpers set 1 on success, -1 for
    /// empty data and -2 for a WWW error, and the clear helpers add one per deleted file.
    /// </summary>
    public class FileOpResultClass
    {
		public int m_Result;
        public FileOpResultClass()
        {
			m_Result = -1;
        }
    }

	/// <summary>
	/// Holds the instantiated object, or null when loading failed.
	/// </summary>
	public class AssetLoadResultClass
	{
		public GameObject m_GameObj;
		public AssetLoadResultClass()
		{
		}
	}
	
	/// <summary>
	/// Shared record for a stored file resource. m_Stat is 0 after construction or loading, and
	/// DatasetInfo sets it to 1 while an update is pending.
	/// </summary>
	[Serializable]
	public abstract class BaseFileResInfo
	{
		public string m_ID;
		public string m_Desc;
		public int m_Ver;
		public string m_VerDesc;
		/// <summary>
		/// 0 means the files come with the application (loaded as a JAR file on Android); any value
		/// above 0 counts as a persistent path, and only 1 counts as deletable.
		/// </summary>
		public short m_STORETYPE;
		public string m_FILEPATH;
		protected int m_Stat;
		/// <summary>
		/// Ids of current referrers, held as a set so each id is counted once.
		/// </summary>
		protected HashSet<int> m_Ref;

        internal BaseFileResInfo(string id, string desc, int ver, string verdesc, short storetype, string mainfile)
		{
			m_ID = id;
			m_Desc = desc;
			m_Ver = ver;
			m_VerDesc = verdesc;
			m_STORETYPE = storetype;
			m_FILEPATH = mainfile;
			m_Stat = 0;
			m_Ref = new HashSet<int>();
			m_Ref.Clear();
		}
        /// <summary>
        /// Leaves the fields unset so that DeSerialize can fill them.
        /// </summary>
        internal BaseFileResInfo()
		{
			m_Ref = new HashSet<int>();
			m_Ref.Clear();
		}

		/// <summary>
		/// Returns false when the id is already present, so RefCount stays the number of distinct
		/// ids.
		/// </summary>
		internal bool AddRefID(int id)
		{
			return m_Ref.Add(id);
		}
		internal bool RemoveRefID(int id)
		{
			return m_Ref.Remove(id);
		}
		internal int RefCount { get { return m_Ref.Count; } }
		internal bool HasRefID(int id)
		{
			return m_Ref.Contains(id);
		}
		internal void ClearRef()
		{
			m_Ref.Clear();
		}
		
		
		/// <summary>
		/// Reads the fields in the same order Serialize writes them: id, description, 4-byte
		/// version, version description, 2-byte store type, path. It returns -1 at the first short
		/// read or string failure (len below 0), leaving earlier fields already set, and returns 1
		/// on success.
		/// </summary>
		internal virtual int DeSerialize(IInStream InputStream, byte[] tempbuffer)
		{
			int len = 4; 
			// A scratch buffer under 512 bytes is replaced with a local 512-byte one; both
			// branches otherwise read identically.
			if(tempbuffer.Length < 512)
			{
				byte[] buffer = new byte[512];
				m_ID = ResourceHelperClass.DeSerializeString(InputStream, buffer, out len);
				if(len < 0) {return -1;}
				
				m_Desc = ResourceHelperClass.DeSerializeString(InputStream, buffer, out len);
				if(len < 0) {return -1;}
				
				
				if(4 != InputStream.Read(buffer, 4))
				{return -1;}
				m_Ver = System.BitConverter.ToInt32(buffer, 0);
				
				m_VerDesc = ResourceHelperClass.DeSerializeString(InputStream, buffer, out len);
				if(len < 0) {return -1;}
				
				
				if(2 != InputStream.Read(buffer, 2))
				{ return -1;}
				m_STORETYPE = BitConverter.ToInt16(buffer, 0);
				
				m_FILEPATH = ResourceHelperClass.DeSerializeString(InputStream, buffer, out len);
				if(len < 0) {return -1;}
			}
			else
			{
				m_ID = ResourceHelperClass.DeSerializeString(InputStream, tempbuffer, out len);
				if(len < 0) {return -1;}
				
				m_Desc = ResourceHelperClass.DeSerializeString(InputStream, tempbuffer, out len);
				if(len < 0) {return -1;}
				
				
				if(4 != InputStream.Read(tempbuffer, 4))
				{return -1;}
				m_Ver = System.BitConverter.ToInt32(tempbuffer, 0);
				
				m_VerDesc = ResourceHelperClass.DeSerializeString(InputStream, tempbuffer, out len);
				if(len < 0) {return -1;}
				
				
				if(2 != InputStream.Read(tempbuffer, 2))
				{ return -1;}
				m_STORETYPE = BitConverter.ToInt16(tempbuffer, 0);
				
				m_FILEPATH = ResourceHelperClass.DeSerializeString(InputStream, tempbuffer, out len);
				if(len < 0) {return -1;}
			}
			
			
			m_Stat = 0;
			
			return 1;
			
		}
		
		/// <summary>
		/// The field order here must match DeSerialize, or records read back will be misaligned.
		/// </summary>
		internal virtual int Serialize(IOutStream OutputStream)
		{
			ResourceHelperClass.SerializeString(this.m_ID, OutputStream, 128);
			ResourceHelperClass.SerializeString(this.m_Desc, OutputStream, 256);
			OutputStream.Write( BitConverter.GetBytes(this.m_Ver), 4);
			ResourceHelperClass.SerializeString(this.m_VerDesc, OutputStream, 256);
			OutputStream.Write( BitConverter.GetBytes(this.m_STORETYPE), 2);
			ResourceHelperClass.SerializeString(this.m_FILEPATH, OutputStream, 256);
			return 1;
		}

        internal bool IsDeletable { get { return (m_STORETYPE == 1); } }
        /// <summary>
        /// Embedded files on Android have to be read through WWW rather than through the file
        /// system.
        /// </summary>
        internal LoadMethod LoadType
        {
            get
            {
                if ((Application.platform == RuntimePlatform.Android) && (m_STORETYPE == 0))
                {
                    return LoadMethod.JARFile;
                }
                return LoadMethod.FileSystem;
            }
        }

        /// <summary>
        /// Downloads wwwpath, checks its CRC against crccode, and writes the bytes to fspath 1 MiB
        /// per frame. It reports through cb: -2 for a WWW error, -1 for a CRC mismatch (no file
        /// written), 1 after writing. For example, 2.5 MiB takes three frames.
        /// </summary>
        protected static IEnumerator CopyWWWFile(MonoBehaviour parent, MyCRCClass crc, long crccode, string wwwpath, string fspath, UnityAction<int> cb)
        {
            int loopbytes = 1024*1024;
            WWW www = new WWW(wwwpath);
            yield return www;
            if(!string.IsNullOrEmpty(www.error))
            {
                www.Dispose();
                cb.Invoke(-2);
                yield break;
            }
            MyCRCClass.CRCResultClass result = new MyCRCClass.CRCResultClass();
            yield return parent.StartCoroutine(crc.ComputeCRC(www.bytes, result));
            if(crccode != result.m_Result)
            {
                www.Dispose();
                cb(-1);
                yield break;
            }
            int fsize = www.bytes.Length;
            int i = 0;
            if(File.Exists(fspath))
            {
                File.Delete(fspath);
            }
            FileStream fs = new FileStream(fspath, FileMode.CreateNew, FileAccess.Write);
            int pos = 0;
            while(fsize > 0)
            {
                i = (fsize > loopbytes) ? loopbytes : fsize;
                fs.Write(www.bytes, pos, i);
                fsize -= i;
                pos += i;
                yield return null;
            }
            fs.Flush();
            fs.Dispose();
            www.Dispose();
            cb(1);
        }

        /// <summary>
        /// Copies without a CRC and reports through result. An empty download counts as failure
        /// (-1) and writes no file; a WWW error gives -2; a completed write gives 1.
        /// </summary>
        protected static IEnumerator CopyWWWFile(MonoBehaviour parent, string wwwpath, string fspath, FileOpResultClass result)
		{
			int loopbytes = 1024*1024;
			WWW www = new WWW(wwwpath);
			yield return www;
			if(!string.IsNullOrEmpty(www.error))
			{
				www.Dispose();
				result.m_Result = -2;
				yield break;
			}
			int fsize = www.bytes.Length;
			if(fsize <= 0)
			{
				www.Dispose();
				result.m_Result = -1;
                yield break;
			}
			int i = 0;
			
			if(File.Exists(fspath))
			{
				File.Delete(fspath);
			}
			FileStream fs = new FileStream(fspath, FileMode.CreateNew, FileAccess.Write);
			int pos = 0;
			while(fsize > 0)
			{
				i = (fsize > loopbytes) ? loopbytes : fsize;
				fs.Write(www.bytes, pos, i);
				fsize -= i;
				pos += i;
				yield return null;
			}
			fs.Flush();
			fs.Dispose();
			www.Dispose();
			
			result.m_Result = 1;
			
		}
		
		/// <summary>
		/// Deletes every file in folder whose bare file name is not in registeredfiles, adding one
		/// to result.m_Result and yielding once per deletion. ArrayFiles and barefilenames share
		/// indexes. An empty folder ends at once and leaves result unchanged.
		/// </summary>
		internal static IEnumerator ClearWideFiles(HashSet<string> registeredfiles, string folder, FileOpResultClass result)
		{
			string[] ArrayFiles = Directory.GetFiles(folder, "*.*");
			if(ArrayFiles.Length < 1)
			{
				yield break;
			}
			List<string> barefilenames = new List<string>();
			for(int ti = 0; ti < ArrayFiles.Length; ti++)
			{
				barefilenames.Add(GetBareFileName(ArrayFiles[ti]));
			}
			yield return null;
			for(int i = 0; i < barefilenames.Count; i++)
			{
				if(!(registeredfiles.Contains(barefilenames[i])))
				{
					File.Delete(ArrayFiles[i]);
					result.m_Result++;
					
					yield return null;
				}
			}
		}
		/// <summary>
		/// Splits on both separator kinds, so "a/b\\c.dat" gives "c.dat"; a path ending in a
		/// separator gives an empty string.
		/// </summary>
		internal static string GetBareFileName(string fullpath)
		{
			string[] namesegs = fullpath.Split(new char[]{'\\', '/'});
			return namesegs[namesegs.Length-1];
		}
		
		/// <summary>
		/// Same clean-up, but it matches full paths as Directory.GetFiles returns them and returns
		/// the deletion count directly.
		/// </summary>
		internal static int ClearWideFilesByFullPath(HashSet<string> registeredfiles, string folder)
		{
			int ret = 0;
			string[] ArrayFiles = Directory.GetFiles(folder, "*.*");
			for(int i = 0; i < ArrayFiles.Length; i++)
			{
				if(!(registeredfiles.Contains(ArrayFiles[i])))
				{
					File.Delete(ArrayFiles[i]);
					ret++;
				}
			}
			return ret;
		}
		/// <summary>
		/// Coroutine form of the full-path clean-up; it yields after listing the files and after
		/// each deletion, and counts into result.m_Result.
		/// </summary>
		internal static IEnumerator ClearWideFilesByFullPath(HashSet<string> registeredfiles, string folder, FileOpResultClass result)
		{
			string[] ArrayFiles = Directory.GetFiles(folder, "*.*");
			yield return null;
				
			for(int i = 0; i < ArrayFiles.Length; i++)
			{
				if(!(registeredfiles.Contains(ArrayFiles[i])))
				{
					File.Delete(ArrayFiles[i]);
					result.m_Result++;
						
					yield return null;
				}
			}
		}

		protected IEnumerator InstantiateAssetsInstant(string AssetBundleName, string AssetName, AssetLoadResultClass result)
		{
			result.m_GameObj = null;
			if(LoadType == LoadMethod.FileSystem)
			{
				AssetBundle ab = AssetBundle.LoadFromFile(AssetBundleName);
				if(ab == null)
				{yield break;}
				
				GameObject asset = ab.LoadAsset<GameObject>(AssetName);
				if(asset == null)
				{
					ab.Unload(false);
					yield break;
				}
				
				
				result.m_GameObj = GameObject.Instantiate(asset) as GameObject;
				asset = null;
				ab.Unload(false);
			}
			else
			{
				WWW abwww = new WWW(AssetBundleName);
				yield return abwww;
				if(!string.IsNullOrEmpty(abwww.error))
				{
					abwww.Dispose();
					yield break;
				}
				
				AssetBundle ab = abwww.assetBundle;
				if(ab == null)
				{
					abwww.Dispose();
					yield break;
				}
				
				GameObject asset = ab.LoadAsset<GameObject>(AssetName);
				if(asset == null)
				{
					ab.Unload(false);
					abwww.Dispose();
					yield break;
				}
				
				result.m_GameObj = GameObject.Instantiate(asset) as GameObject;
				asset = null;
				ab.Unload(false);
				abwww.Dispose();
			}
		}
	}
	
	
	
	
	
	
	[Serializable]
	public class DatasetInfo : BaseFileResInfo
	{
		/// <summary>
		/// Copies the stored fields only; the copy starts with m_Stat 0 and an empty reference set.
		/// </summary>
		internal DatasetInfo(DatasetInfo other) :
			base(other.m_ID, other.m_Desc, other.m_Ver, other.m_VerDesc, other.m_STORETYPE,
			     other.m_FILEPATH)
		{
		}
		internal DatasetInfo(string id, string desc, int ver, string verdesc, short storetype, string mainfile) :
			base(id, desc, ver, verdesc, storetype, mainfile){}
		internal DatasetInfo()
		{}
		
		
		public bool CheckFileValidate()
		{
			//File is fine if and only if these two condiftions are met:
			//  1) FilePath is not empty; 2) if the dataset is not embedded, its 2 associated files are all present.
			if(string.IsNullOrEmpty(this.m_FILEPATH.Trim()))
				return false;
			// Embedded datasets are treated as valid without checking their files on disk.
			if(m_STORETYPE == 0)
				return true;
			string datfile = DatFilePath;
			string xmlfile = XmlFilePath;
			if(File.Exists(datfile) && File.Exists(xmlfile))
				return true;
			return false;
		}
		
		public string DatFilePath { get { return DatasetInfoManager.GetDatFilePath(this.m_FILEPATH, this.m_STORETYPE); } }
		public string XmlFilePath { get { return DatasetInfoManager.GetXmlFilePath(this.m_FILEPATH, this.m_STORETYPE); } }
		/// <summary>
		/// Load location for the dataset, derived by DatasetInfoManager from the path and store
		/// type.
		/// </summary>
		public string DatasetLoadURL { get { return DatasetInfoManager.GetLoadPath(this.m_FILEPATH, this.m_STORETYPE); } }
		public bool IsInPersistentPath { get { return (m_STORETYPE > 0); } }
		
		public int Stat { get { return m_Stat; } }
		public string ID { get { return m_ID; } }

		/// <summary>
		/// Only marks the record as updating (m_Stat 1) when ver is newer; version and files stay
		/// unchanged until Update.
		/// </summary>
		public bool CheckUpdate(int ver)
		{
			if(ver > m_Ver)
			{
				m_Stat = 1;	//means updating.
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Moves the record to a newer version stored under path. For example, a record at version
		/// 3 with store type 1 and path P, given version 4 and path Q, deletes P's .dat and .xml,
		/// then points at Q. Store type 0 is raised to 1 because the new files live in the
		/// persistent folder, and the embedded files are left alone. Returns false without any
		/// change when ver is not newer.
		/// </summary>
		public bool Update(int ver, string desc, string verdesc, string path)
		{
            if (ver > m_Ver)
            {
                if (m_STORETYPE >= 1)
                {
                    // The old file is deleted only when its path differs from the new one, so a
                    // same-name update does not remove the files just written.
                    if (string.Compare(DatFilePath, DatasetInfoManager.GetDatFilePath(path, m_STORETYPE)) != 0)
                    {
                        File.Delete(DatFilePath);
                    }
                    if (string.Compare(XmlFilePath, DatasetInfoManager.GetXmlFilePath(path, m_STORETYPE)) != 0)
                    {
                        File.Delete(XmlFilePath);
                    }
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
        /// Takes the newer record wholesale, including its store type and path, and deletes old
        /// persistent files without comparing paths.
        /// </summary>
        internal bool UpdateFromPerpack(DatasetInfo info)
        {
            if (info.m_Ver > m_Ver)
            {
                if (m_STORETYPE >= 1)
                {
                    File.Delete(DatFilePath);
                    File.Delete(XmlFilePath);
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

		
		/// <summary>
		/// Deletes only when the store type is exactly 1; ForceDeleteFile below accepts any
		/// persistent store type.
		/// </summary>
		internal bool DeleteFile()
		{
			if(IsDeletable)
			{
				File.Delete(DatFilePath);
				File.Delete(XmlFilePath);
				return true;
			}
			return false;
		}
		internal bool ForceDeleteFile()
		{
			if(m_STORETYPE > 0)
			{
				File.Delete(DatFilePath);
				File.Delete(XmlFilePath);
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Copies an embedded dataset's .dat and then its .xml into the persistent folder under the
		/// same path, reading through WWW so that application-packaged files can be read. The .xml
		/// copy runs only if the .dat copy succeeded. If the .xml copy fails, the copied .dat is
		/// removed so no half pair remains. The store type is not changed here, and result holds
		/// the last copy's code.
		/// </summary>
		internal IEnumerator CopyToPersistentPath(MonoBehaviour parent, FileOpResultClass result)
		{
			if(this.m_STORETYPE != 0)
			{yield break;}
            string src = DatFilePath;
            string dest = DatasetInfoManager.GetDatFilePath(m_FILEPATH, 1);
            yield return parent.StartCoroutine(CopyWWWFile(parent, src, dest,  result));
            if (result.m_Result > 0)
            {
                src = XmlFilePath;
                dest = DatasetInfoManager.GetXmlFilePath(m_FILEPATH, 1);
                yield return parent.StartCoroutine(CopyWWWFile(parent, src, dest, result));
                if (result.m_Result <= 0)
                {
                    File.Delete(DatasetInfoManager.GetDatFilePath(m_FILEPATH, 1));
                }
            }
		}
	}
}
