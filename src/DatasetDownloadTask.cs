/*
 * Turns a downloaded dataset package into its two stored files, a .dat and an .xml, both under a
 * fresh name made of "dset_" plus ResourceHelperClass.GetGUIDName(). A package is an 8-byte header
 * holding the two sizes as Int32 values read with BitConverter, followed by the .dat bytes and
 * then the .xml bytes. DatasetDownloadTask reads the package from the temp file named in
 * m_tempFilename, while DatasetWWWDownloadTask reads it from a byte array in memory. In both
 * classes PostCRCCheckAction writes the files and FinalAction then reports the id, version,
 * descriptions and new name to DatasetInfoManager.UpdateFromDownloadTask, so FinalAction relies on
 * the files already being in place. Progress and failure are reported only through m_StatInt,
 * using DownloadManager status codes.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using WebCommu;

namespace ResourceManager
{
    
    /// <summary>
    /// Perform downloading of 1 single dataset package, which consists of 2 files.
    /// 
    /// </summary>
    public class DatasetDownloadTask : WebClientDownloadBaseClass
    {
        /// <summary>
        /// Manager that receives the finished download in FinalAction; it is null for a task built
        /// from an id alone.
        /// </summary>
        private DatasetInfoManager m_Manager;
        /// <summary>
        /// Bare name with no folder; GetDatFilePath and GetXmlFilePath with store type 1 turn it
        /// into the two output paths, and FinalAction passes it to the manager as the dataset's new
        /// path.
        /// </summary>
        private string m_DestFilename;
        private string m_Desc;
        private int m_NewVer;
        private string m_VerDesc;
        
        /// <summary>
        /// Creates a task that names a dataset by id only; URL, size, CRC and version are empty or
        /// zero, and no manager is set.
        /// </summary>
        internal DatasetDownloadTask(string id) : base()
        {
            m_Manager = null;
            m_DestFilename = "";
            m_tempFilename = "";
            m_URL = "";
            m_Size = 0;
            m_CRCCode = 0;
            m_NewVer = 0;
            m_ID = id;
            m_Desc = "";
            m_VerDesc = "";
        }
        /// <summary>
        /// Copies the download description from fileinfo and picks a fresh GUID-based destination
        /// name up front. Because the name is new, the files written here get paths of their own.
        /// The temp path is the future .dat path with ".tmp" appended.
        /// </summary>
        internal DatasetDownloadTask(DatasetInfoManager manager, WebFileInfo fileinfo) : base()
        {
            m_Manager = manager;
            m_DestFilename = "dset_" + ResourceHelperClass.GetGUIDName();
            m_tempFilename = DatasetInfoManager.GetDatFilePath(m_DestFilename, 1) + ".tmp";
            m_URL = fileinfo.m_FileURL;
            m_Size = fileinfo.m_FileSize;
            m_CRCCode = fileinfo.m_FileCRC;
            m_NewVer = fileinfo.m_Ver;
            m_ID = fileinfo.m_ID;
            m_Desc = fileinfo.m_Desc;
            m_VerDesc = fileinfo.m_VerDesc;
        }

        /// <summary>
        /// Splits the temp package into its .dat and .xml files with a reused 4096-byte buffer. On
        /// any failure it disposes open streams, deletes the temp file and any partial outputs, and
        /// sets FILESTOREFAILED; on success it deletes the temp file and sets SUCCEED.
        /// </summary>
        protected override IEnumerator PostCRCCheckAction()
        {
            string datfname = DatasetInfoManager.GetDatFilePath(m_DestFilename, 1);
            string xmlfname = DatasetInfoManager.GetXmlFilePath(m_DestFilename, 1);
            FileStream srcStream = new FileStream(m_tempFilename, FileMode.Open, FileAccess.Read);
            // Convert.ToInt32 throws OverflowException for a file of 2 GiB or more, so the size
            // checks below only ever see a valid int.
            int srcStreamSize = System.Convert.ToInt32(srcStream.Length);
            // Yield once every 64 chunks of 4096 bytes, so at most 256 KiB is copied per frame.
            int loopCount = 64;
            int datsize = 0;
            int xmlsize = 0;
            int i = 0;
            // A file under 8 bytes cannot even hold the size header.
            if(srcStreamSize < 8)
            {
                srcStream.Dispose();
                File.Delete(m_tempFilename);
                m_StatInt = DownloadManager.c_DOWNLOAD_FILESTOREFAILED;
                yield break;
            }
            
            byte[] buffer = new byte[4096];
            if(8 != srcStream.Read(buffer, 0, 8))
            {
                srcStream.Dispose();
                File.Delete(m_tempFilename);
                m_StatInt = DownloadManager.c_DOWNLOAD_FILESTOREFAILED;
                yield break;
            }

            // Bytes 0 to 3 give the .dat length and bytes 4 to 7 the .xml length.
            datsize = BitConverter.ToInt32(buffer, 0);
            xmlsize = BitConverter.ToInt32(buffer, 4);
            // The sizes must be positive and account for the whole file. For example, datsize 1000
            // and xmlsize 200 require exactly 1208 bytes, so any missing or extra byte rejects the
            // package before anything is written.
            if(datsize <= 0 || xmlsize <= 0 ||
               ((datsize + xmlsize + 8) != srcStreamSize))
            {
                srcStream.Dispose();
                File.Delete(m_tempFilename);
                m_StatInt = DownloadManager.c_DOWNLOAD_FILESTOREFAILED;
                yield break;
            }
            
            // FileMode.CreateNew throws IOException if the file already exists, so any leftover
            // output from an earlier attempt is removed first.
            if(File.Exists(datfname))
            {
                File.Delete(datfname);
            }
            if(File.Exists(xmlfname))
            {
                File.Delete(xmlfname);
            }
            
            FileStream datfs = new FileStream(datfname, FileMode.CreateNew, FileAccess.Write);
            int j = loopCount;
            
            // Copies exactly datsize bytes, so the stream position ends right at the start of the
            // .xml bytes that the second loop reads.
            while(datsize > 0)
            {
                i = (datsize > 4096) ? 4096 : datsize;
                // A short read means the package is truncated; the partial .dat is removed so no
                // half-written file is left under the new name.
                if(i != srcStream.Read(buffer, 0, i))
                {
                    srcStream.Dispose();
                    File.Delete(m_tempFilename);
                    datfs.Dispose();
                    File.Delete(datfname);
                    m_StatInt = DownloadManager.c_DOWNLOAD_FILESTOREFAILED;
                    yield break;
                }
                datfs.Write(buffer, 0, i);
                datsize -= i;
                
                j--;
                if(0 >= j)
                {
                    yield return null;
                    j = loopCount;
                }
            }
            
            datfs.Flush();
            datfs.Dispose();
            
            // Gives up the frame between the two files and restarts the chunk budget for the .xml
            // loop.
            yield return null;
            j = loopCount;
            
            FileStream xmlfs = new FileStream(xmlfname, FileMode.CreateNew, FileAccess.Write);
            
            while(xmlsize > 0)
            {
                i = (xmlsize > 4096) ? 4096 : xmlsize;
                if(i != srcStream.Read(buffer, 0, i))
                {
                    // The .dat stream is already closed at this point, so only the finished .dat
                    // file still has to be deleted.
                    srcStream.Dispose();
                    File.Delete(m_tempFilename);
                    File.Delete(datfname);
                    xmlfs.Dispose();
                    File.Delete(xmlfname);
                    m_StatInt = DownloadManager.c_DOWNLOAD_FILESTOREFAILED;
                    yield break;
                }
                xmlfs.Write(buffer, 0, i);
                xmlsize -= i;
                
                j--;
                if(0 >= j)
                {
                    yield return null;
                    j = loopCount;
                }
            }
            
            xmlfs.Flush();
            xmlfs.Dispose();
            
            srcStream.Dispose();
            File.Delete(m_tempFilename);
            m_StatInt = DownloadManager.c_DOWNLOAD_SUCCEED;
        }
        /// <summary>
        /// Registers the new version and file name with the manager, then marks the task as
        /// finished.
        /// </summary>
        protected override IEnumerator FinalAction(MonoBehaviour parent)
		{
			m_Manager.UpdateFromDownloadTask(this.m_ID, this.m_NewVer, this.m_Desc, this.m_VerDesc, this.m_DestFilename);
			m_StatInt = DownloadManager.c_DOWNLOAD_FINISH;
			yield return null;
		}
		
		
		private IEnumerator SplitPakage(string fname, string destfname)
        {
            string datfname = DatasetInfoManager.GetDatFilePath(destfname, 1);
            string xmlfname = DatasetInfoManager.GetXmlFilePath(destfname, 1);
			if(File.Exists(fname))
			{
				int loopcount = 128;
				byte[] tbuffer = new byte[4096];
				
				FileStream fs = new FileStream(fname, FileMode.Open, FileAccess.Read);
				long fsize = fs.Length;
				fs.Seek(0, SeekOrigin.Begin);
				
				int datsize = 0;
				int xmlsize = 0;
				int i = 0;
				if(4 != fs.Read(tbuffer, 0, 4))
				{
					m_StatInt = DownloadManager.c_DOWNLOAD_FILESTOREFAILED;
					fs.Dispose();
					yield break;
				}

				datsize = BitConverter.ToInt32(tbuffer, 0);
				if(4 != fs.Read(tbuffer, 0, 4))
				{
					m_StatInt = DownloadManager.c_DOWNLOAD_FILESTOREFAILED;
					fs.Dispose();
					yield break;
				}
				xmlsize = BitConverter.ToInt32(tbuffer, 0);
				
				if(datsize <= 0 || xmlsize <= 0 ||
				   ((datsize+xmlsize+8) != fsize) )
				{
					m_StatInt = DownloadManager.c_DOWNLOAD_FILESTOREFAILED;
					fs.Dispose();
					yield break;
				}
				if(File.Exists(datfname))
				{
					File.Delete(datfname);
				}
				if(File.Exists(xmlfname))
				{
					File.Delete(xmlfname);
				}
				
				
				FileStream fs1 = new FileStream(datfname, FileMode.CreateNew, FileAccess.Write);
				loopcount = 64;
				
				while(datsize > 0)
				{
					i = (datsize > 4096) ? 4096:datsize;
					if(i != fs.Read(tbuffer, 0, i))
	                {
						m_StatInt = DownloadManager.c_DOWNLOAD_FILESTOREFAILED;
						fs.Dispose();
						fs1.Dispose();
						if(File.Exists(datfname))
						{
							File.Delete(datfname);
						}
						yield break;
					}
					fs1.Write(tbuffer, 0, i);
					datsize-=i;
					
					loopcount--;
					if(0 >= loopcount)
					{
						loopcount = 64;
						yield return null;
					}
				}
				
				fs1.Flush();
				fs1.Dispose();
				
				FileStream fs2 = new FileStream(xmlfname, FileMode.CreateNew, FileAccess.Write);
				
				while(xmlsize > 0)
				{
					i = (xmlsize > 4096) ? 4096:xmlsize;
					if(i != fs.Read(tbuffer, 0, i))
	                {
						m_StatInt = DownloadManager.c_DOWNLOAD_FILESTOREFAILED;
						fs.Dispose();
						if(File.Exists(datfname))
						{
							File.Delete(datfname);
						}
						fs2.Dispose();
						if(File.Exists(xmlfname))
						{
							File.Delete(xmlfname);
						}
						yield break;
					}
					fs2.Write(tbuffer, 0, i);
					xmlsize-=i;
					
					loopcount--;
					if(0 >= loopcount)
					{
						loopcount = 64;
						yield return null;
					}
				}
				
				fs2.Flush();
				fs2.Dispose();
				fs.Dispose();
				m_StatInt = DownloadManager.c_DOWNLOAD_SUCCEED;
				
				File.Delete(fname);
			}
		}
    }
	
	
	
	
	
	
	
	
	
	
	
	/// <summary>
    /// Perform downloading of 1 single dataset package, which consists of 2 files.
    /// 
    /// </summary>
    public class DatasetWWWDownloadTask : WWWDownloadBaseClass
    {
        /// <summary>
        /// Same per-task state as DatasetDownloadTask, without a temp file, because the package
        /// arrives as a byte array.
        /// </summary>
        private DatasetInfoManager m_Manager;
        private string m_DestFilename;
        private string m_Desc;
        private int m_NewVer;
        private string m_VerDesc;
        
        internal DatasetWWWDownloadTask(string id) : base()
        {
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
        /// <summary>
        /// Copies the download description from fileinfo and picks a fresh GUID-based destination
        /// name for the two output files.
        /// </summary>
        internal DatasetWWWDownloadTask(DatasetInfoManager manager, WebFileInfo fileinfo) : base()
        {
            m_Manager = manager;
            m_DestFilename = "dset_" + ResourceHelperClass.GetGUIDName();
            m_URL = fileinfo.m_FileURL;
            m_Size = fileinfo.m_FileSize;
            m_CRCCode = fileinfo.m_FileCRC;
            m_NewVer = fileinfo.m_Ver;
            m_ID = fileinfo.m_ID;
            m_Desc = fileinfo.m_Desc;
            m_VerDesc = fileinfo.m_VerDesc;
        }

        /// <summary>
        /// Splits an in-memory package into the .dat and .xml files. Header checks run before any
        /// file is touched, so an early failure needs no cleanup and only sets FILESTOREFAILED.
        /// </summary>
        protected override IEnumerator PostCRCCheckAction(byte[] data)
        {
            string datfname = DatasetInfoManager.GetDatFilePath(m_DestFilename, 1);
            string xmlfname = DatasetInfoManager.GetXmlFilePath(m_DestFilename, 1);

            // Writes up to 512 KiB per frame. For example, a datsize of 1,200,000 is written as
            // 524288, 524288 and 151424 bytes over three frames.
            int loopbytes = 512 * 1024;
            int filesize = data.Length;
            if (filesize < 8)
            {
                m_StatInt = DownloadManager.c_DOWNLOAD_FILESTOREFAILED;
                yield break;
            }
            // Bytes 0 to 3 give the .dat length and bytes 4 to 7 the .xml length; with fewer than
            // 8 bytes this read would throw, which is why the length check comes first.
            int datsize = BitConverter.ToInt32(data, 0);
            int xmlsize = BitConverter.ToInt32(data, 4);
            // The sizes must add up to the whole array: datsize 1000 and xmlsize 200 require
            // exactly 1208 bytes.
            if(datsize <= 0 || xmlsize <= 0 ||
                ((datsize + xmlsize + 8) != filesize))
            {
                m_StatInt = DownloadManager.c_DOWNLOAD_FILESTOREFAILED;
                yield break;
            }
            
            // CreateNew throws if the file exists, so any old output under this name is removed
            // first.
            if (File.Exists(datfname))
            {
                File.Delete(datfname);
            }

            if (File.Exists(xmlfname))
            {
                File.Delete(xmlfname);
            }

            FileStream datfs = new FileStream(datfname, FileMode.CreateNew, FileAccess.Write);

            int i = 0;
            // Starts after the 8-byte header. readpos carries over into the .xml loop, so the .xml
            // bytes are taken from offset 8 + datsize.
            int readpos = 8;
            while (datsize > 0)
            {
                i = (datsize > loopbytes) ? loopbytes : datsize;
                datfs.Write(data, readpos, i);
                datsize -= i;
                readpos += i;
                yield return null;
            }
            datfs.Flush();
            datfs.Dispose();

            
            FileStream xmlfs = new FileStream(xmlfname, FileMode.CreateNew, FileAccess.Write);

            while (xmlsize > 0)
            {
                i = (xmlsize > loopbytes) ? loopbytes : xmlsize;
                xmlfs.Write(data, readpos, i);

                xmlsize -= i;
                readpos += i;
                yield return null;
            }
            xmlfs.Flush();
            xmlfs.Dispose();

            m_StatInt = DownloadManager.c_DOWNLOAD_SUCCEED;
        }
        /// <summary>
        /// Registers the new version and file name with the manager, then marks the task as
        /// finished.
        /// </summary>
        protected override IEnumerator FinalAction(MonoBehaviour parent)
		{
			m_Manager.UpdateFromDownloadTask(this.m_ID, this.m_NewVer, this.m_Desc, this.m_VerDesc, this.m_DestFilename);
			m_StatInt = DownloadManager.c_DOWNLOAD_FINISH;
			yield return null;
		}
		
		
		private IEnumerator SplitPakage(string fname, string destfname)
        {
            string datfname = DatasetInfoManager.GetDatFilePath(destfname, 1);
            string xmlfname = DatasetInfoManager.GetXmlFilePath(destfname, 1);
			if(File.Exists(fname))
			{
				int loopcount = 128;
				byte[] tbuffer = new byte[4096];
				
				FileStream fs = new FileStream(fname, FileMode.Open, FileAccess.Read);
				long fsize = fs.Length;
				fs.Seek(0, SeekOrigin.Begin);
				
				int datsize = 0;
				int xmlsize = 0;
				int i = 0;
				if(4 != fs.Read(tbuffer, 0, 4))
				{
					m_StatInt = DownloadManager.c_DOWNLOAD_FILESTOREFAILED;
					fs.Dispose();
					yield break;
				}

				datsize = BitConverter.ToInt32(tbuffer, 0);
				if(4 != fs.Read(tbuffer, 0, 4))
				{
					m_StatInt = DownloadManager.c_DOWNLOAD_FILESTOREFAILED;
					fs.Dispose();
					yield break;
				}
				xmlsize = BitConverter.ToInt32(tbuffer, 0);
				
				if(datsize <= 0 || xmlsize <= 0 ||
				   ((datsize+xmlsize+8) != fsize) )
				{
					m_StatInt = DownloadManager.c_DOWNLOAD_FILESTOREFAILED;
					fs.Dispose();
					yield break;
				}
				if(File.Exists(datfname))
				{
					File.Delete(datfname);
				}
				if(File.Exists(xmlfname))
				{
					File.Delete(xmlfname);
				}
				
				
				FileStream fs1 = new FileStream(datfname, FileMode.CreateNew, FileAccess.Write);
				loopcount = 64;
				
				while(datsize > 0)
				{
					i = (datsize > 4096) ? 4096:datsize;
					if(i != fs.Read(tbuffer, 0, i))
	                {
						m_StatInt = DownloadManager.c_DOWNLOAD_FILESTOREFAILED;
						fs.Dispose();
						fs1.Dispose();
						if(File.Exists(datfname))
						{
							File.Delete(datfname);
						}
						yield break;
					}
					fs1.Write(tbuffer, 0, i);
					datsize-=i;
					
					loopcount--;
					if(0 >= loopcount)
					{
						loopcount = 64;
						yield return null;
					}
				}
				
				fs1.Flush();
				fs1.Dispose();
				
				FileStream fs2 = new FileStream(xmlfname, FileMode.CreateNew, FileAccess.Write);
				
				while(xmlsize > 0)
				{
					i = (xmlsize > 4096) ? 4096:xmlsize;
					if(i != fs.Read(tbuffer, 0, i))
	                {
						m_StatInt = DownloadManager.c_DOWNLOAD_FILESTOREFAILED;
						fs.Dispose();
						if(File.Exists(datfname))
						{
							File.Delete(datfname);
						}
						fs2.Dispose();
						if(File.Exists(xmlfname))
						{
							File.Delete(xmlfname);
						}
						yield break;
					}
					fs2.Write(tbuffer, 0, i);
					xmlsize-=i;
					
					loopcount--;
					if(0 >= loopcount)
					{
						loopcount = 64;
						yield return null;
					}
				}
				
				fs2.Flush();
				fs2.Dispose();
				fs.Dispose();
				m_StatInt = DownloadManager.c_DOWNLOAD_SUCCEED;
				
				File.Delete(fname);
			}
		}
    }
}
