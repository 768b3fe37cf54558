/*
 * Keeps a table of product records keyed by ID, stored in one file under the app's persistent data
 * folder and merged from two lists of WebProductInfo. RetrieveLocalProductInfos loads that file
 * and, only when loading fails, seeds the table from the prepack list; SyncFromWebData later
 * reconciles the table with a web list by adding, removing and version-updating entries. The merge
 * methods and the request toggles write the table back through SaveLocalProductInfos, whose byte
 * layout LoadLocalProductInfos reads in the same order. The other methods query the table by
 * product type or request flag and fill collections the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using PerpackManifestData;
using WebCommu;

namespace ResourceManager
{
	public class ProductInfoManager
	{
		/// <summary>
		/// Entries loaded from file are keyed by ProductInfo.ID and merged entries by
		/// WebProductInfo.m_ID, so both sources share one key space.
		/// </summary>
		Dictionary<int, ProductInfo> m_ProductInfos;

		public ProductInfoManager ()
		{
			m_ProductInfos = new Dictionary<int, ProductInfo> ();
		}

		/// <summary>
		/// Creating the Data folder here means every caller can open the returned path for writing
		/// without checking the folder first.
		/// </summary>
		public static string GetLocalInfoPath()
		{
			if (!Directory.Exists (Application.persistentDataPath + "/Data"))
				Directory.CreateDirectory (Application.persistentDataPath + "/Data");
			return Application.persistentDataPath + "/Data/ProductsInfo.ifo";
		}

		/// <summary>
		/// Example: with no file, LoadLocalProductInfos returns -2 and every prepack entry is added
		/// and saved. A valid file that holds zero records returns 0, so the prepack list is not
		/// applied in that case.
		/// </summary>
		public static ProductInfoManager RetrieveLocalProductInfos(List<WebProductInfo> prepackinfo)
		{
			ProductInfoManager retV = new ProductInfoManager ();
			if (0 > retV.LoadLocalProductInfos ()) {
				retV.UpdateFromPerPackData (prepackinfo);
			}
			return retV;
		}

		public void SaveLocalProductInfos()
		{
			SecureFileWriter fs = new SecureFileWriter ();
			fs.CreateFile (ProductInfoManager.GetLocalInfoPath ());
			// The record count is a two-byte header. Convert.ToUInt16 throws above 65535, and
			// LoadLocalProductInfos only accepts counts up to 8192.
			ushort prvcount = Convert.ToUInt16 (m_ProductInfos.Count);
			fs.Write (BitConverter.GetBytes (prvcount), 2);
			// Records follow the header in dictionary enumeration order, and the loader does not
			// depend on that order.
			foreach (KeyValuePair<int, ProductInfo> pair in m_ProductInfos) {
				pair.Value.Serialize (fs);
			}
			fs.SaveFile ();
		}

		/// <summary>
		/// Returns -2 when there is no file. It returns -1 when the header is short, the count is
		/// over 8192 or any record fails to deserialize, and the table is then left empty.
		/// Otherwise it returns the number of entries loaded.
		/// </summary>
		private int LoadLocalProductInfos()
		{
			m_ProductInfos.Clear ();
			if (!File.Exists (ProductInfoManager.GetLocalInfoPath ())) {
				return -2;
			}
			SecureFileReader fs = new SecureFileReader ();
			fs.LoadFile (ProductInfoManager.GetLocalInfoPath ());
			// The 1024-byte scratch buffer is reused for the header and passed to each record's
			// DeSerialize.
			byte[] tempbye = new byte[1024];
			if (2 != fs.Read (tempbye, 2)) {
				fs.CloseFile ();
				return -1;
			}
			ushort productscount = BitConverter.ToUInt16 (tempbye, 0);
			if (productscount > 8192) {
				fs.CloseFile ();
				return -1;
			}
			for (int i = 0; i < productscount; i++) {
				ProductInfo temppinfo = new ProductInfo ();
				if (1 > temppinfo.DeSerialize (fs, tempbye)) {
					fs.CloseFile ();
					m_ProductInfos.Clear ();
					return -1;
				}
				// Dictionary.Add throws on a duplicate ID, so a file with two records for one ID
				// does not load.
				m_ProductInfos.Add (temppinfo.ID, temppinfo);
			}
			fs.CloseFile ();
			return m_ProductInfos.Count;
		}

		/// <summary>
		/// The prepack list only adds unknown IDs and updates known ones whose prepack version is
		/// higher; it never removes entries. The second constructor argument is 1 for Software
		/// entries and 0 for all other types. The file is saved once, and only if something
		/// changed.
		/// </summary>
		private void UpdateFromPerPackData(List<WebProductInfo> pinfo)
		{
			bool bInfoChanged = false;
			for (int i = 0; i < pinfo.Count; i++) {
				if (!m_ProductInfos.ContainsKey (pinfo [i].m_ID)) {
					m_ProductInfos.Add (pinfo [i].m_ID, new ProductInfo (pinfo [i], (pinfo [i].m_Type == ProductInfoType.Software ? (short)1 : (short)0)));
					bInfoChanged = true;
				} else {
					if (m_ProductInfos [pinfo [i].m_ID].m_Ver < pinfo [i].m_Ver) {
						m_ProductInfos [pinfo [i].m_ID].Update (pinfo [i]);
						bInfoChanged = true;
					}
				}
			}
			if (bInfoChanged) {
				SaveLocalProductInfos ();
			}
		}

		/// <summary>
		/// The web list is authoritative. Example: local {1 at v2, 2 at v1} and web {1 at v3, 3 at
		/// v1} add 3, remove 2 and update 1, then save once. Changes are collected first and
		/// applied after the foreach, because a dictionary cannot be modified while it is being
		/// enumerated.
		/// </summary>
		public void SyncFromWebData(List<WebProductInfo> pinfo_web)
		{
			bool bInfoChanged = false;
			Dictionary<int, int> extIDMap = new Dictionary<int, int> ();
			List<int> newWebProduct = new List<int> ();
			newWebProduct.Clear ();
			extIDMap.Clear ();
			for (int i = 0; i < pinfo_web.Count; i++) {
				// extIDMap maps each web ID to its list index. Add throws if the web list repeats
				// an ID.
				extIDMap.Add (pinfo_web [i].m_ID, i);
				if (!m_ProductInfos.ContainsKey (pinfo_web [i].m_ID)) {
					newWebProduct.Add (pinfo_web [i].m_ID);
				}
			}
			List<int> deleteProduct = new List<int> ();
			deleteProduct.Clear ();
			List<int> updateProduct = new List<int> ();
			updateProduct.Clear ();
			// New web products are added only after this loop, so they are never also queued for
			// update.
			foreach(KeyValuePair<int, ProductInfo> pair in m_ProductInfos)
			{
				if (extIDMap.ContainsKey(pair.Key))
				{
					if (pinfo_web[extIDMap[pair.Key]].m_Ver > pair.Value.m_Ver)
					{
						updateProduct.Add(pair.Key);
					}
				}
				else
				{
					deleteProduct.Add(pair.Key);
				}
			}

			if (newWebProduct.Count > 0) {
				for (int i = 0; i < newWebProduct.Count; i++) {
					WebProductInfo wpinfo = pinfo_web [extIDMap [newWebProduct [i]]];
					ProductInfo pinfo = new ProductInfo (wpinfo, wpinfo.m_Type == ProductInfoType.Software ? (short)1 : (short)0);
					m_ProductInfos.Add (pinfo.ID, pinfo);
				}
				bInfoChanged = true;
			}
			if (deleteProduct.Count > 0) {
				for (int i = 0; i < deleteProduct.Count; i++) {
					m_ProductInfos.Remove (deleteProduct [i]);
				}
				bInfoChanged = true;
			}

			if (updateProduct.Count > 0) {
				int pid;
				for (int i = 0; i < updateProduct.Count; i++) {
					pid = updateProduct [i];
					m_ProductInfos [pid].Update (pinfo_web [extIDMap [pid]]);
				}
				bInfoChanged = true;
			}

			if (bInfoChanged) {
				SaveLocalProductInfos ();
			}
		}

		/// <summary>
		/// Only Product and DemoProduct entries can be requested. The flag is set and saved only on
		/// the first request, and the method still returns true when the entry is already
		/// requested.
		/// </summary>
		public bool RequestProduct(int ID)
		{
			if (m_ProductInfos.ContainsKey (ID)) {
				if (m_ProductInfos [ID].m_Type == ProductInfoType.Product || m_ProductInfos [ID].m_Type == ProductInfoType.DemoProduct) {
					if (m_ProductInfos [ID].m_UserRequest == 0) {
						m_ProductInfos [ID].m_UserRequest = 1;
						SaveLocalProductInfos ();
					}
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Only Product entries are released, so a requested DemoProduct stays requested. Returns
		/// true even when the flag was already 0.
		/// </summary>
		public bool ReleaseProduct(int ID)
		{
			if (m_ProductInfos.ContainsKey (ID) && m_ProductInfos[ID].m_Type == ProductInfoType.Product) {
				if (m_ProductInfos [ID].m_UserRequest == 1) {
					m_ProductInfos [ID].m_UserRequest = 0;
					SaveLocalProductInfos ();
				}
				return true;
			}
			return false;
		}



		/// <summary>
		/// Returns the live record rather than a copy, or null for an unknown ID.
		/// </summary>
		public ProductInfo GetProduct(int ID)
		{
			if (m_ProductInfos.ContainsKey (ID)) {
				return m_ProductInfos [ID];
			}
			return null;
		}
		#region product queries

		/// <summary>
		/// collects the icon resource ids of all products
		/// </summary>
		/// <param name="resSet"></param>
		public void GetAllIconRes(ref HashSet<string> resSet)
		{
			resSet.Clear ();
			foreach (KeyValuePair<int, ProductInfo> pair in m_ProductInfos) {
				// IDs that are blank after trimming are skipped, and the untrimmed string is what
				// gets added.
				if (!string.IsNullOrEmpty (pair.Value.m_IconResID.Trim ())) {
					resSet.Add (pair.Value.m_IconResID);
				}
			}
		}

		/// <summary>
		/// collects the ids of all products and demo products
		/// </summary>
		/// <param name="allproduct"></param>
		public void GetAllProduct(ref List<int> allproduct)
		{
			allproduct.Clear ();
			foreach (KeyValuePair<int, ProductInfo> pair in m_ProductInfos) {
				if (pair.Value.m_Type == ProductInfoType.Product || pair.Value.m_Type == ProductInfoType.DemoProduct) {
					allproduct.Add (pair.Key);
				}
			}
		}

		/// <summary>
		/// add the function for demo asset feature to make sure the DemoProduct is in 
		/// </summary>
		/// <param name="alldemoproduct"></param>
		public void GetAllDemoProduct(ref List<int> alldemoproduct)
		{
			alldemoproduct.Clear ();
			foreach (KeyValuePair<int, ProductInfo> pair in m_ProductInfos) {
				if (pair.Value.m_Type == ProductInfoType.DemoProduct) {
					alldemoproduct.Add (pair.Key);
				}
			}
		}

		/// <summary>
		/// Only Product entries are reported, so requested DemoProducts are left out.
		/// IsProductRequired, by contrast, accepts any type.
		/// </summary>
		public void GetAllRequestedProduct(ref List<int> products)
		{
			products.Clear ();
			foreach (KeyValuePair<int, ProductInfo> pair in m_ProductInfos) {
				if (pair.Value.m_UserRequest > 0 && pair.Value.m_Type == ProductInfoType.Product) {
					products.Add (pair.Key);
				}
			}
		}

		/// <summary>
		/// Clears the request flag of each Product entry whose stat is missing or not Activated,
		/// and leaves other types alone. The change is not saved here; it reaches the file only on
		/// the next save.
		/// </summary>
		public void FilterByProductActivateStat(Dictionary<int, ActivateInfo.ActivateStat> activateinfo)
		{
			int[] keyarray = new int[m_ProductInfos.Count];
			m_ProductInfos.Keys.CopyTo (keyarray, 0);
			foreach (int key in keyarray) {
				if (activateinfo.ContainsKey (key)) {
					if (m_ProductInfos [key].m_Type == ProductInfoType.Product && (activateinfo [key] != ActivateInfo.ActivateStat.Activated)) {
						m_ProductInfos [key].m_UserRequest = 0;
					}
				} else {
					if (m_ProductInfos [key].m_Type == ProductInfoType.Product) {
						m_ProductInfos [key].m_UserRequest = 0;
					}
				}
			}
		}
		
		/// <summary>
		/// the new method instead of GetAllRequiredProduct
		/// </summary>
		/// <returns><c>true</c>, if request is marked on the id asset  <c>false</c> otherwise.</returns>
		/// <param name="productid">productid.</param>
		public bool IsProductRequired (int productid)
		{
			// Checks the flag for any product type and returns false for unknown IDs.
			if (m_ProductInfos.ContainsKey (productid) && m_ProductInfos [productid].m_UserRequest > 0) {
				return true;
			}
			return false;
		}
		
		[Obsolete("Use IsProductRequired Instead")]
		private void GetAllRequiredProduct(ref List<int> products)
		{
			products.Clear ();
			foreach (KeyValuePair<int, ProductInfo> pair in m_ProductInfos) {
				if (pair.Value.m_UserRequest > 0) {
					products.Add (pair.Key);
				}
			}
		}

		#endregion

		#region product categories

		/// <summary>
		/// collects the ids of all product categories
		/// </summary>
		/// <param name="allcategory"></param>
		public void GetAllProductCategory(ref List<int> allcategory)
		{
			// Category entries are never returned by GetAllProduct, so this is the only way to
			// list them.
			allcategory.Clear ();
			foreach (KeyValuePair<int, ProductInfo> pair in m_ProductInfos) {
				if (pair.Value.m_Type == ProductInfoType.ProductCategory) {
					allcategory.Add (pair.Key);
				}
			}
		}

		#endregion
	}
}
