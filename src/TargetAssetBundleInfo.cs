/*
 * Holds one target asset bundle record: the base identity and version fields plus a main prefab
 * name, two dependency ID lists and a minimum scripts version. Serialize and DeSerialize define
 * the record's byte layout, field for field in the same order. Store type 0 is a file that is not
 * checked on disk and that CopyToPersistentPath copies to the store-type-1 location. Store types 1
 * and above are files on disk, which the update and delete methods remove when the record moves
 * on. A higher incoming version replaces every field and resets the status to 0.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using WebCommu;
using PerpackManifestData;

namespace ResourceManager
{
	[Serializable]
	public class TargetAssetBundleInfo : BaseFileResInfo
	{
		public string m_MainPrefabName;

		/// <summary>
		/// Both lists are created in every constructor and only refilled afterwards, so they are
		/// never null.
		/// </summary>
		public List<string> m_DependentModelAssets;
		public List<string> m_DependentDataset;

		public int m_MinScriptsVersion;

		/// <summary>
		/// InitDependencies copies the elements, so the new record does not share list instances
		/// with other.
		/// </summary>
		internal TargetAssetBundleInfo(TargetAssetBundleInfo other) : base(other.m_ID, other.m_Desc, other.m_Ver, 
		                                                                   other.m_VerDesc, other.m_STORETYPE, other.m_FILEPATH)
		{
			m_DependentModelAssets = new List <string> ();
			m_DependentDataset = new List <string> ();
			m_MainPrefabName = other.m_MainPrefabName;
			m_MinScriptsVersion = other.m_MinScriptsVersion;
			InitDependencies(other.m_DependentModelAssets, other.m_DependentDataset);
		}

		internal TargetAssetBundleInfo(string id, string desc, int ver, string verdesc, short storetype, string mainfile,
		                               string prefabName, List <string> dependentModel, List <string> dependentDataset, int minScriptsVersion)
			: base(id, desc, ver, verdesc, storetype, mainfile)
		{
			m_DependentModelAssets = new List <string> ();
			m_DependentDataset = new List <string> ();
			m_MainPrefabName = prefabName;
			m_MinScriptsVersion = minScriptsVersion;
			InitDependencies(dependentModel, dependentDataset);
		}

		internal TargetAssetBundleInfo()
		{
			m_DependentModelAssets = new List <string> ();
			m_DependentDataset = new List <string> ();
		}

		/// <summary>
		/// The two branches read the same layout and differ only in the buffer they use. A caller
		/// buffer smaller than 512 bytes is replaced by a temporary 512-byte one. Any short read or
		/// string failure returns -1 and leaves the fields partly filled. Success resets m_Stat to
		/// 0 and returns 1.
		/// </summary>
		internal override int DeSerialize(IInStream InputStream, byte[] tempbuffer)
		{
			m_DependentModelAssets.Clear ();
			m_DependentDataset.Clear ();
			int readresult = 4;
			if (tempbuffer.Length < 512)
			{
				byte[] temp = new byte[512];
				m_ID = ResourceHelperClass.DeSerializeString (InputStream, temp, out readresult);
				if (readresult < 0)
				{
					return -1;
				}
				m_Desc = ResourceHelperClass.DeSerializeString (InputStream, temp, out readresult);
				if (readresult < 0)
				{
					return -1;
				}
				if (4 != InputStream.Read (temp, 4))
				{
					return -1;
				}
				m_Ver = BitConverter.ToInt32 (temp, 0);
				m_VerDesc = ResourceHelperClass.DeSerializeString (InputStream, temp, out readresult);
				if (readresult < 0)
				{
					return -1;
				}
				if (2 != InputStream.Read (temp, 2))
				{
					return -1;
				}
				m_STORETYPE = BitConverter.ToInt16 (temp, 0);
				m_FILEPATH = ResourceHelperClass.DeSerializeString (InputStream, temp, out readresult);
				if (readresult < 0)
				{
					return -1;
				}
				m_MainPrefabName = ResourceHelperClass.DeSerializeString (InputStream, temp, out readresult);
				if (readresult < 0)
				{
					return -1;
				}
				if (2 != InputStream.Read (temp, 2))
				{
					return -1;
				}
				// The list count is a signed two-byte value, so a stored value above 32767 reads
				// back as negative and the loop adds nothing.
				short tempsize = BitConverter.ToInt16 (temp, 0);
				string tempstr;
				for (short i = 0; i < tempsize; i++)
				{
					tempstr = ResourceHelperClass.DeSerializeString (InputStream, temp, out readresult);
					if (readresult < 0)
					{
						return -1;
					}
					m_DependentModelAssets.Add (tempstr);
				}
				if (2 != InputStream.Read (temp, 2))
				{
					return -1;
				}
				tempsize = BitConverter.ToInt16 (temp, 0);
				for (short i = 0; i < tempsize; i++)
				{
					tempstr = ResourceHelperClass.DeSerializeString (InputStream, temp, out readresult);
					if (readresult < 0)
					{
						return -1;
					}
					m_DependentDataset.Add (tempstr);
				}
				if (4 != InputStream.Read (temp, 4))
				{
					return -1;
				}
				m_MinScriptsVersion = BitConverter.ToInt32 (temp, 0);
			}
			else
			{
				m_ID = ResourceHelperClass.DeSerializeString (InputStream, tempbuffer, out readresult);
				if (readresult < 0)
				{
					return -1;
				}
				m_Desc = ResourceHelperClass.DeSerializeString (InputStream, tempbuffer, out readresult);
				if (readresult < 0)
				{
					return -1;
				}
				if (4 != InputStream.Read (tempbuffer, 4))
				{
					return -1;
				}
				m_Ver = BitConverter.ToInt32 (tempbuffer, 0);
				m_VerDesc = ResourceHelperClass.DeSerializeString (InputStream, tempbuffer, out readresult);
				if (readresult < 0)
				{
					return -1;
				}
				if (2 != InputStream.Read (tempbuffer, 2))
				{
					return -1;
				}
				m_STORETYPE = BitConverter.ToInt16 (tempbuffer, 0);
				m_FILEPATH = ResourceHelperClass.DeSerializeString (InputStream, tempbuffer, out readresult);
				if (readresult < 0)
				{
					return -1;
				}
				m_MainPrefabName = ResourceHelperClass.DeSerializeString (InputStream, tempbuffer, out readresult);
				if (readresult < 0)
				{
					return -1;
				}
				if (2 != InputStream.Read (tempbuffer, 2))
				{
					return -1;
				}
				short tempsize = BitConverter.ToInt16 (tempbuffer, 0);
				string tempstr;
				for (short i = 0; i < tempsize; i++)
				{
					tempstr = ResourceHelperClass.DeSerializeString (InputStream, tempbuffer, out readresult);
					if (readresult < 0)
					{
						return -1;
					}
					m_DependentModelAssets.Add (tempstr);
				}

				if (2 != InputStream.Read (tempbuffer, 2))
				{
					return -1;
				}
				tempsize = BitConverter.ToInt16 (tempbuffer, 0);
				for (short i = 0; i < tempsize; i++)
				{
					tempstr = ResourceHelperClass.DeSerializeString (InputStream, tempbuffer, out readresult);
					if (readresult < 0)
					{
						return -1;
					}
					m_DependentDataset.Add (tempstr);
				}

				if (4 != InputStream.Read (tempbuffer, 4))
				{
					return -1;
				}
				m_MinScriptsVersion = BitConverter.ToInt32 (tempbuffer, 0);
			}
			m_Stat = 0;
			return 1;
		}

		/// <summary>
		/// The layout must stay in step with DeSerialize. The limit passed to SerializeString is
		/// 128 for the ID and 256 for every other string. Convert.ToInt16 throws when a list holds
		/// more than 32767 entries.
		/// </summary>
		internal override int Serialize(IOutStream OutputStream)
		{
			ResourceHelperClass.SerializeString (m_ID, OutputStream, 128);
			ResourceHelperClass.SerializeString (m_Desc, OutputStream, 256);
			OutputStream.Write (BitConverter.GetBytes (m_Ver), 4);
			ResourceHelperClass.SerializeString (m_VerDesc, OutputStream, 256);
			OutputStream.Write (BitConverter.GetBytes (m_STORETYPE), 2);
			ResourceHelperClass.SerializeString (m_FILEPATH, OutputStream, 256);
			ResourceHelperClass.SerializeString (m_MainPrefabName, OutputStream, 256);
			short listsize = Convert.ToInt16 (m_DependentModelAssets.Count);
			OutputStream.Write (BitConverter.GetBytes (listsize), 2);
			for (int i = 0; i < m_DependentModelAssets.Count; i++)
			{
				ResourceHelperClass.SerializeString (m_DependentModelAssets [i], OutputStream, 256);
			}
			listsize = Convert.ToInt16 (m_DependentDataset.Count);
			OutputStream.Write (BitConverter.GetBytes (listsize), 2);
			for (int i = 0; i < m_DependentDataset.Count; i++)
			{
				ResourceHelperClass.SerializeString (m_DependentDataset [i], OutputStream, 256);
			}
			OutputStream.Write (BitConverter.GetBytes (m_MinScriptsVersion), 4);
			return 1;
		}

		/// <summary>
		/// Copies element by element and treats a null list as empty, which is why callers may pass
		/// null for either argument.
		/// </summary>
		private void InitDependencies(List<string> dependentModel, List<string> dependentDataset)
		{
			m_DependentModelAssets.Clear ();
			m_DependentDataset.Clear ();
			if (null != dependentModel)
			{
				for (int i = 0; i < dependentModel.Count; i++)
				{
					m_DependentModelAssets.Add (dependentModel [i]);
				}
			}
			if (null != dependentDataset)
			{
				for (int i = 0; i < dependentDataset.Count; i++)
				{
					m_DependentDataset.Add (dependentDataset [i]);
				}
			}
		}
		

		/// <summary>
		/// A blank path is always invalid. Store type 0 is accepted without touching the disk,
		/// while any other type needs the resolved file to exist.
		/// </summary>
		public bool CheckFileValidate()
		{
			if (string.IsNullOrEmpty (m_FILEPATH.Trim ()))
				return false;
			if (m_STORETYPE == 0)
				return true;
			else if (File.Exists (FilePath))
				return true;
			return false;
		}

		public string FilePath
		{
			// The stored path is a name that the manager resolves against the store type. The same
			// name under type 0 and type 1 gives different locations.
			get{ return TargetAssetBundleInfoManager.GetTargetFilePath (m_FILEPATH, m_STORETYPE);}
		}

		public string FileURL
		{
			get{ return TargetAssetBundleInfoManager.GetTargetFileURL (m_FILEPATH, m_STORETYPE);}
		}

		public int Stat
		{
			get{ return m_Stat;}
		}

		public string ID
		{
			get { return m_ID;}
		}
		
		/// <summary>
		/// Only marks the record as outdated with status 1. The version itself changes later, in
		/// Update or UpdateFromPerpack.
		/// </summary>
		public bool CheckUpdate(int ver)
		{
			if (ver > m_Ver) {
				m_Stat = 1;
				return true;
			}
			return false;
		}

		/// <summary>
		/// The old file is deleted only when the record stores a file and the new resolved path
		/// differs, so a download written under the same name is kept. Example: a type 0 record at
		/// version 3 updated to version 4 with "tar_x.bundle" deletes nothing and becomes store
		/// type 1, the location where downloads are written.
		/// </summary>
		public bool Update(int ver, string desc, string verdesc, string path, string prefabName, List<string> dependentModel, List<string> dependentDataset, int minScriptsVersion)
		{
			if (ver > m_Ver) {
				if (m_STORETYPE >= 1)
				{
					if (string.Compare (FilePath, TargetAssetBundleInfoManager.GetTargetFilePath (path, m_STORETYPE)) != 0)
						File.Delete (FilePath);
				}
				m_Ver = ver;
				m_Desc = desc;
				m_VerDesc = verdesc;
				if (m_STORETYPE < 1)
					m_STORETYPE = 1;
				m_FILEPATH = path;
				m_Stat = 0;
				m_MainPrefabName = prefabName;
				InitDependencies(dependentModel, dependentDataset);
				m_MinScriptsVersion = minScriptsVersion;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Unlike Update, this deletes the old stored file without comparing paths, and it takes
		/// the incoming store type as given, which may be 0.
		/// </summary>
		internal bool UpdateFromPerpack(TargetAssetBundleInfo info)
		{
			if (info.m_Ver > m_Ver) {
				if (m_STORETYPE >= 1)
					File.Delete (FilePath);
				m_Ver = info.m_Ver;
				m_Desc = info.m_Desc;
				m_VerDesc = info.m_VerDesc;
				m_STORETYPE = info.m_STORETYPE;
				m_FILEPATH = info.m_FILEPATH;
				m_Stat = 0;
				m_MainPrefabName = info.m_MainPrefabName;
				m_MinScriptsVersion = info.m_MinScriptsVersion;
				InitDependencies(info.m_DependentModelAssets, info.m_DependentDataset);
				return true;
			}
			return false;
		}

		internal bool DeleteFile()
		{
			// Whether the file may be removed is decided by IsDeletable. ForceDeleteFile bypasses
			// that check.
			if (IsDeletable)
			{
				File.Delete (FilePath);
				return true;
			}
			return false;
		}

		internal bool ForceDeleteFile()
		{
			// Any nonzero store type is deleted. Type 0 files are never removed.
			if (m_STORETYPE > 0)
			{
				File.Delete (FilePath);
				return true;
			}
			return false;
		}

		internal IEnumerator CopyToPersistentPath(MonoBehaviour parent, FileOpResultClass result)
		{
			// Only type 0 files are copied, to the type-1 location under the same name.
			// CopyWWWFile reports through result, and m_STORETYPE is not changed here.
			if (m_STORETYPE != 0)
				yield break;
			yield return parent.StartCoroutine (CopyWWWFile (parent, FilePath, TargetAssetBundleInfoManager.GetTargetFilePath (m_FILEPATH, 1), result));
		}

		public IEnumerator InstantiateAssetsInstant(MonoBehaviour parent, AssetLoadResultClass result)
		{
			// Loads through FileURL, so it works for both store types.
			yield return parent.StartCoroutine (InstantiateAssetsInstant (FileURL, m_MainPrefabName, result));
		}
	}
}
