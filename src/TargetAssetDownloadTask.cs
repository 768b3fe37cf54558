/*
 * Downloads one target asset bundle and, after the base class's CRC check, opens the bytes as a
 * bundle to read its "PackInfo" description. The bytes are then written to a new, uniquely named
 * file in the store-type-1 location. FinalAction passes the version, descriptions, file name and
 * dependency data to the manager through UpdateFromDownloadTask. Progress and failure are reported
 * through m_StatInt.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using PerpackManifestData;
using WebCommu;

namespace ResourceManager
{
	public class TargetAssetDownloadTask : WWWDownloadBaseClass
	{
		private TargetAssetBundleInfoManager m_Manager;

		private string m_DestFilename;
		private string m_Desc;
		private int m_NewVer;
		private string m_VerDesc;
		public string m_PrefabName;
		public List<string> m_DependentModelAssets;
		public List<string> m_DependentDataset;
		public int m_MinScriptsVersion;

		/// <summary>
		/// Sets only the ID and leaves every other field empty, with no manager.
		/// </summary>
		internal TargetAssetDownloadTask(string id)
		{
			m_DependentModelAssets = new List <string> ();
			m_DependentDataset = new List <string> ();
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

		internal TargetAssetDownloadTask(TargetAssetBundleInfoManager manager, WebFileInfo fileinfo)
		{
			m_DependentModelAssets = new List <string> ();
			m_DependentDataset = new List <string> ();
			m_Manager = manager;
			// Each task gets a fresh GUID name. Because the new file never matches the current
			// one, the record's Update deletes the old file once it switches to this one.
			m_DestFilename = "tar_" + ResourceHelperClass.GetGUIDName() + ".bundle";
			m_URL = fileinfo.m_FileURL;
			m_Size = fileinfo.m_FileSize;
			m_CRCCode = fileinfo.m_FileCRC;
			m_NewVer = fileinfo.m_Ver;
			m_ID = fileinfo.m_ID;
			m_Desc = fileinfo.m_Desc;
			m_VerDesc = fileinfo.m_VerDesc;
		}
		
		protected override IEnumerator PostCRCCheckAction(byte[] data)
		{
			// If the data will not open as a bundle, or the bundle has no PackInfo asset, the
			// status becomes store failed and nothing is written to disk.
			AssetBundleCreateRequest abr = AssetBundle.LoadFromMemoryAsync (data);
			yield return abr;
			AssetBundle ab = abr.assetBundle;
			if (null == ab) {
				m_StatInt = DownloadManager.c_DOWNLOAD_FILESTOREFAILED;
				yield break;
			} else {
				TargetAssetBundlePackageInfo packageinfo = ab.LoadAsset<TargetAssetBundlePackageInfo> ("PackInfo");
				if (null == packageinfo)
				{
					ab.Unload (false);
					yield return null;
					m_StatInt = DownloadManager.c_DOWNLOAD_FILESTOREFAILED;
					yield break;
				}
				// The strings are copied out before the bundle is unloaded, so the task keeps its
				// own values.
				m_PrefabName = string.Copy (packageinfo.m_MainPrefabName);
				m_DependentModelAssets.Clear ();
				m_DependentDataset.Clear ();
				for (int i = 0; i < packageinfo.m_DependentModelID.Length; i++)
				{
					m_DependentModelAssets.Add (string.Copy (packageinfo.m_DependentModelID [i]));
				}
				for (int i = 0; i < packageinfo.m_DependentDatasetID.Length; i++)
				{
					m_DependentDataset.Add (string.Copy (packageinfo.m_DependentDatasetID [i]));
				}
				m_MinScriptsVersion = packageinfo.m_MinScriptsVersion;
			}
			yield return null;
			ab.Unload(false);
			yield return null;
			string destfile = TargetAssetBundleInfoManager.GetTargetFilePath (m_DestFilename, 1);
			// Writes in chunks of 512 KB and yields a frame after each. Example: 1,258,291 bytes
			// takes writes of 524288, 524288 and 209715 bytes.
			int loopbytes = 1024 * 512;
			int fsize = data.Length;
			int nB;
		if (File.Exists (destfile))
			File.Delete (destfile);
		FileStream fs = new FileStream (destfile, FileMode.Create, FileAccess.Write);
		int readpos = 0;
		while (fsize > 0)
		{
			nB = fsize > loopbytes ? loopbytes : fsize;
			fs.Write (data, readpos, nB);
			fsize -= nB;
			readpos += nB;
			yield return null;
		}
		fs.Flush ();
		fs.Dispose ();
			m_StatInt = DownloadManager.c_DOWNLOAD_SUCCEED;
		}

		/// <summary>
		/// Runs after a successful store and registers the new file with the manager, which applies
		/// the record update.
		/// </summary>
		protected override IEnumerator FinalAction(MonoBehaviour parent)
		{
			m_Manager.UpdateFromDownloadTask (m_ID, m_NewVer, m_Desc, m_VerDesc, m_DestFilename, m_PrefabName, m_DependentModelAssets, m_DependentDataset, m_MinScriptsVersion);
			m_StatInt = DownloadManager.c_DOWNLOAD_FINISH;
			yield return null;
		}
	}
}
