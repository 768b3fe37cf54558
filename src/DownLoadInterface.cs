/*
 * Two abstract bases implement IDownloadInterf and share one status machine in m_StatInt: 0
 * pending, 1 in progress, then a DownloadManager code. StartDownload runs DownloadFile, which
 * fetches the file, checks its exact size and CRC, and then calls the virtual PostCRCCheckAction.
 * StartDownload runs the virtual FinalAction only when that hook leaves SUCCEED, then reports the
 * status and ID to the callback. The WWW base keeps the response in memory, while the WebClient
 * base writes to m_tempFilename and polls a flag set by the client's events. ImageResDownloadTask
 * overrides both hooks, and ErrorDownloadTask always reports a network failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using UnityEngine;
using UnityEngine.Events;
using System.IO;
using ResourceManager;


namespace ResourceManager
{
    /// <summary>
    /// Subclass constructors fill m_URL, m_Size, m_CRCCode and m_ID. DownloadFile ends in NETFAILED
    /// when the URL is empty or the size is below 1.
    /// </summary>
    public abstract class WWWDownloadBaseClass:IDownloadInterf
    {
        protected WWW m_WWW;
        protected string m_ID;
        protected string m_URL;
        protected long m_CRCCode;
        protected long m_Size;

        protected MyCRCClass m_CRC;
        /// <summary>
        /// 0 pending, 1 in progress, otherwise one of the DownloadManager codes.
        /// </summary>
        protected int m_StatInt;
        public string GetResID()
        {
            return m_ID;
        }

        /// <summary>
        /// Returns 1 if a live request was disposed and 0 otherwise. A pending wait in DownloadFile
        /// then sees m_WWW as null.
        /// </summary>
        public int AbortDownload()
        {
            if (m_WWW != null)
            {
                m_WWW.Dispose();
                m_WWW = null;
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// The transfer fills 0 to 0.9, SUCCEED (waiting for FinalAction) shows 0.9, and FINISH
        /// shows 1.0. E.g. status 1 with WWW progress 0.5 reports 0.45. Error codes report 0.
        /// </summary>
        public DownloadTaskStat GetTaskStat(ref float progress)
        {
            progress = 0.0f;
            switch(m_StatInt)
            {
                case 0: // pending
                    return DownloadTaskStat.Pending;
                case DownloadManager.c_DOWNLOAD_FINISH:
                    progress = 1.0f;
                    return DownloadTaskStat.Finishied;
                case DownloadManager.c_DOWNLOAD_NETFAILED:
                    return DownloadTaskStat.Error;
                case DownloadManager.c_DOWNLOAD_CRCFAILED:
                    return DownloadTaskStat.Error;
                case DownloadManager.c_DOWNLOAD_FILESTOREFAILED:
                    return DownloadTaskStat.Error;
                case DownloadManager.c_DOWNLOAD_SUCCEED:
                    progress = 0.9f;
                    return DownloadTaskStat.Downloading;
                default:
                    if (m_WWW != null)
                    {
                        progress = 0.9f * m_WWW.progress;
                    }
                    else
                    {
                        progress = 0.9f;
                    }
                    return DownloadTaskStat.Downloading;
            }    
        }

        /// <summary>
        /// A task already at FINISH reports FINISH with an empty ID and downloads nothing.
        /// Otherwise the callback gets the final status after the run, whether that is an error
        /// code or FINISH.
        /// </summary>
        public IEnumerator StartDownload(MonoBehaviour parent, MyCRCClass crc, UnityAction<int, string> finishcallback)
        {
            if (m_StatInt == DownloadManager.c_DOWNLOAD_FINISH)
            {
                finishcallback(DownloadManager.c_DOWNLOAD_FINISH, "");
                yield break;
            }
            m_CRC = crc;
            // Waits for the whole fetch and check; the CRC object must be stored first because
            // DownloadFile uses it.
            yield return parent.StartCoroutine(DownloadFile(parent));

            if (m_StatInt == DownloadManager.c_DOWNLOAD_SUCCEED)
            {
                yield return parent.StartCoroutine(FinalAction(parent));
            }
            finishcallback(m_StatInt, GetResID());
        }

        public void CloseDownload()
        {

        }

        // Protect member functions
        protected IEnumerator DownloadFile(MonoBehaviour parent)
        {
            Debug.Log(m_URL);
            // Logs the URL, then fails early without creating a request.
            if (string.IsNullOrEmpty(m_URL) || (m_Size < 1))
            {
                m_StatInt = DownloadManager.c_DOWNLOAD_NETFAILED;
                yield break;
            }
            // When a request already exists, nothing happens here and m_StatInt keeps its previous
            // value.
            if (m_WWW == null)
            {
                // Status 1 is set before yielding, so GetTaskStat reports Downloading with live
                // WWW progress during the wait.
                m_StatInt = 1;
                m_WWW = new WWW(m_URL);
                yield return m_WWW;
                // WWW boot failed
                if (m_WWW == null)
                {
                    // m_WWW becomes null during the wait when AbortDownload disposes it, so an
                    // aborted request ends as NETFAILED.
                    m_StatInt = DownloadManager.c_DOWNLOAD_NETFAILED;
                    yield break;
                }
                if (!string.IsNullOrEmpty(m_WWW.error))
                {
                    m_WWW.Dispose();
                    m_WWW = null;
                    m_StatInt = DownloadManager.c_DOWNLOAD_NETFAILED;
                    yield break;
                }

                // Check if the download complete
                if (m_WWW.bytes.Length != m_Size)
                {
                    // A byte count that differs from the expected size is reported as CRCFAILED,
                    // not NETFAILED.
                    m_WWW.Dispose();
                    m_WWW = null;
                    m_StatInt = DownloadManager.c_DOWNLOAD_CRCFAILED;
                    yield break;
                }
                // The bytes are copied out so the WWW can be disposed before the CRC coroutine
                // runs; Convert.ToInt32 throws for sizes beyond int range.
                byte[] tempbuffer = new byte[m_Size];
                Buffer.BlockCopy(m_WWW.bytes, 0, tempbuffer, 0, Convert.ToInt32(m_Size));
                m_WWW.Dispose();
                m_WWW = null;
                MyCRCClass.CRCResultClass result = new MyCRCClass.CRCResultClass();
                yield return parent.StartCoroutine(m_CRC.ComputeCRC(tempbuffer, result));
                // Only a mismatch changes the status. A match leaves it at 1, and status 1 is what
                // lets the post-check hook run.
                if (result.m_Result != m_CRCCode)
                {
                    m_StatInt = DownloadManager.c_DOWNLOAD_CRCFAILED;
                }
                // Check success do in postcheckaction
                if (m_StatInt == 1)
                {
                    yield return parent.StartCoroutine(PostCRCCheckAction(tempbuffer));
                }
            }
        }

        /// <summary>
        /// The default hook just marks SUCCEED. An override must set SUCCEED itself, or
        /// StartDownload skips FinalAction and reports whatever status remains.
        /// </summary>
        protected virtual IEnumerator PostCRCCheckAction(byte[] data)
        {
            m_StatInt = DownloadManager.c_DOWNLOAD_SUCCEED;
            yield return null;
        }

        /// <summary>
        /// The default final step only marks FINISH; overrides register the result before doing the
        /// same.
        /// </summary>
        protected virtual IEnumerator FinalAction(MonoBehaviour parent)
        {
            m_StatInt = DownloadManager.c_DOWNLOAD_FINISH;
            yield return null;
        }
    }
    
    public abstract class WebClientDownloadBaseClass:IDownloadInterf
    {
        /// <summary>
        /// One client at a time. DownloadFile replaces any earlier client, and the event handlers
        /// below are attached to it.
        /// </summary>
        private WebClient m_DownloadClient;

        protected string m_ID;
        protected float m_Progress;
        protected string m_URL;
        protected long m_CRCCode;
        protected long m_Size;
        protected string m_tempFilename;

        protected MyCRCClass m_CRC;
        /// <summary>
        /// Written by the client's completion handler: 1 while running, 3 when complete, NETFAILED
        /// on cancel or error. DownloadFile polls it each frame and maps it onto m_StatInt.
        /// </summary>
        protected int m_DownloadStat;
        protected int m_StatInt;

        protected WebClientDownloadBaseClass()
        {
            m_Progress = 0.0f;
            m_DownloadClient = null;
            m_DownloadStat = 0;
        }
        
        public string GetResID()
        {
            return m_ID;
        }

        /// <summary>
        /// CancelAsync only requests cancellation. The completion handler then sets NETFAILED, and
        /// the polling loop in DownloadFile picks that up. Returns 1 when a client exists.
        /// </summary>
        public int AbortDownload()
        {
            if (m_DownloadClient != null)
            {
                m_DownloadClient.CancelAsync();
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Same mapping as the WWW base, except the in-progress figure comes from m_Progress; e.g.
        /// 40% sets m_Progress to 0.4 and reports 0.36.
        /// </summary>
        public DownloadTaskStat GetTaskStat(ref float progress)
        {
            progress = 0.0f;
            switch (m_StatInt)
            {
                case 0: // pending
                    return DownloadTaskStat.Pending;
                case DownloadManager.c_DOWNLOAD_FINISH:
                    progress = 1.0f;
                    return DownloadTaskStat.Finishied;
                case DownloadManager.c_DOWNLOAD_NETFAILED:
                    return DownloadTaskStat.Error;
                case DownloadManager.c_DOWNLOAD_CRCFAILED:
                    return DownloadTaskStat.Error;
                case DownloadManager.c_DOWNLOAD_FILESTOREFAILED:
                    return DownloadTaskStat.Error;
                case DownloadManager.c_DOWNLOAD_SUCCEED:
                    progress = 0.9f;
                    return DownloadTaskStat.Downloading;
                default:
                    progress = 0.9f * m_Progress;
                    return DownloadTaskStat.Downloading;
            }
        }

        /// <summary>
        /// Same flow as the WWW base: FinalAction runs only at SUCCEED, and the callback always
        /// gets the final status.
        /// </summary>
        public IEnumerator StartDownload(MonoBehaviour parent, MyCRCClass crc, UnityAction<int, string> finishcallback)
        {
            if (m_StatInt == DownloadManager.c_DOWNLOAD_FINISH)
            {
                finishcallback(DownloadManager.c_DOWNLOAD_FINISH, "");
                yield break;
            }
            m_CRC = crc;
            yield return parent.StartCoroutine(DownloadFile(parent));

            if (m_StatInt == DownloadManager.c_DOWNLOAD_SUCCEED)
            {
                yield return parent.StartCoroutine(FinalAction(parent));
            }
            finishcallback(m_StatInt, GetResID());
        }

        public void CloseDownload()
        {

        }

        private void M_DownloadClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // ProgressPercentage runs 0 to 100; multiplying by 0.01 scales it to 0 to 1.
            m_Progress = Convert.ToSingle(e.ProgressPercentage) * 0.01f;
        }

        private void M_DownloadClient_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Downloads that were cancelled (for example by AbortDownload) and downloads that
            // failed both become NETFAILED.
            if (e.Cancelled || e.Error != null)
            {
                m_DownloadStat = DownloadManager.c_DOWNLOAD_NETFAILED;
                return;
            }
            // 3 means the download completed.
            m_DownloadStat = 3;
        }

        // Protect member functions
        protected IEnumerator DownloadFile(MonoBehaviour parent)
        {
            if (string.IsNullOrEmpty(m_URL))
            {
                m_StatInt = DownloadManager.c_DOWNLOAD_NETFAILED;
                yield break;
            }
            m_Progress = 0.0f;
            // An earlier client is cancelled, unhooked and disposed first, so its late events
            // can't overwrite the new run's state.
            if (m_DownloadClient != null)
            {
                m_DownloadClient.CancelAsync();
                m_DownloadClient.DownloadFileCompleted -= M_DownloadClient_DownloadFileCompleted;
                m_DownloadClient.DownloadProgressChanged -= M_DownloadClient_DownloadProgressChanged;
                m_DownloadClient.Dispose();
                m_DownloadClient = null;
            }
            m_DownloadStat = 1;
            m_StatInt = 1;
            m_DownloadClient = new WebClient();
            m_DownloadClient.DownloadFileCompleted += M_DownloadClient_DownloadFileCompleted;
            m_DownloadClient.DownloadProgressChanged += M_DownloadClient_DownloadProgressChanged;
            // The file is written straight to m_tempFilename. The loop then yields one frame at a
            // time until a completion handler moves m_DownloadStat off 1.
            m_DownloadClient.DownloadFileAsync(new System.Uri(m_URL) , m_tempFilename);
            while (m_DownloadStat == 1)
            {
                yield return null;
            }

            if (DownloadManager.c_DOWNLOAD_NETFAILED == m_DownloadStat)
            {
                // On failure the handlers are detached, the client is disposed and any partial
                // temp file is deleted before reporting NETFAILED.
                yield return null;
                m_DownloadClient.DownloadFileCompleted -= M_DownloadClient_DownloadFileCompleted;
                m_DownloadClient.DownloadProgressChanged -= M_DownloadClient_DownloadProgressChanged;
                m_DownloadClient.Dispose();
                m_DownloadClient = null;
                if (File.Exists(m_tempFilename))
                {
                    File.Delete(m_tempFilename);
                }
                m_StatInt = DownloadManager.c_DOWNLOAD_NETFAILED;
                yield break;
            }
            // completed
            yield return null;

            // The same teardown runs on success before the file is inspected.
            m_DownloadClient.DownloadFileCompleted -= M_DownloadClient_DownloadFileCompleted;
            m_DownloadClient.DownloadProgressChanged -= M_DownloadClient_DownloadProgressChanged;
            m_DownloadClient.Dispose();
            m_DownloadClient = null;
            if (!File.Exists(m_tempFilename))
            {
                // A completed download with no temp file on disk is treated as a CRC failure.
                m_StatInt = DownloadManager.c_DOWNLOAD_CRCFAILED;
                yield break;
            }

            FileStream fs = new FileStream(m_tempFilename, FileMode.Open, FileAccess.Read);
            // Check file size
            if (fs.Length != m_Size)
            {
                // A size mismatch closes the stream and deletes the temp file.
                fs.Dispose();
                m_StatInt = DownloadManager.c_DOWNLOAD_CRCFAILED;
                if (File.Exists(m_tempFilename))
                {
                    File.Delete(m_tempFilename);
                }
                yield break;
            }
            
            MyCRCClass.CRCResultClass result = new MyCRCClass.CRCResultClass();
            // The CRC is computed over the open stream, and the stream is disposed once the
            // coroutine finishes.
            yield return parent.StartCoroutine(m_CRC.ComputeCRC(fs, result));
            fs.Dispose();
            if (result.m_Result != m_CRCCode)
            {
                m_StatInt = DownloadManager.c_DOWNLOAD_CRCFAILED;
            }
            // Check success do in postcheckaction
            if (m_StatInt == 1)
            {
                // The hook takes no buffer; overrides work from m_tempFilename.
                yield return parent.StartCoroutine(PostCRCCheckAction());
            }
        }

        protected virtual IEnumerator PostCRCCheckAction() // read from m_tempFilename
        {
            // The default sets SUCCEED without touching the file.
            m_StatInt = DownloadManager.c_DOWNLOAD_SUCCEED;
            yield return null;
        }

        protected virtual IEnumerator FinalAction(MonoBehaviour parent)
        {
            m_StatInt = DownloadManager.c_DOWNLOAD_FINISH;
            yield return null;
        }
    }

    /// <summary>
    /// Status codes shared by both bases. 0 (pending) and 1 (in progress) are used as literals
    /// elsewhere. 2 to 4 are errors, 16 means verified but FinalAction still pending, and 17 means
    /// finished.
    /// </summary>
    public class DownloadManager
    {
        public const int c_DOWNLOAD_SUCCEED = 16;
        public const int c_DOWNLOAD_FINISH = 17;
        public const int c_DOWNLOAD_NETFAILED = 2;
        public const int c_DOWNLOAD_CRCFAILED = 3;
        public const int c_DOWNLOAD_FILESTOREFAILED = 4;
    }

    public class ImageResDownloadTask : WWWDownloadBaseClass
    {
        /// <summary>
        /// Null in the ID-only constructor; FinalAction is the only member that uses it.
        /// </summary>
        private ImageResInfoManager m_Manager;
        private string m_DestFilename;

        private string m_Desc;
        private int m_NewVer;
        private string m_VerDesc;

        /// <summary>
        /// Leaves the URL empty and the size 0, so DownloadFile ends at NETFAILED at once and
        /// FinalAction never runs with the null manager.
        /// </summary>
        internal ImageResDownloadTask(string id)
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

        internal ImageResDownloadTask(ImageResInfoManager manager, WebCommu.WebFileInfo fileinfo)
        {
            m_Manager = manager;

            // The destination name is fixed when the task is built and passed to the manager in
            // FinalAction as the record's file path.
            m_DestFilename = "img_" + ResourceHelperClass.GetGUIDName() + ".bundle";
            m_URL = fileinfo.m_FileURL;
            m_Size = fileinfo.m_FileSize;
            m_CRCCode = fileinfo.m_FileCRC;
            m_NewVer = fileinfo.m_Ver;
            m_ID = fileinfo.m_ID;
            m_Desc = fileinfo.m_Desc;
            m_VerDesc = fileinfo.m_VerDesc;
        }

        /// <summary>
        /// Writes the verified bytes into the persistent image folder in 512 KB chunks and yields a
        /// frame after each; e.g. 1.2 MB takes three writes: 512 KB, 512 KB and about 176 KB. Any
        /// existing file is deleted first. SUCCEED is set only after flush and dispose.
        /// </summary>
        protected override IEnumerator PostCRCCheckAction(byte[] data)
        {
            string filepath = ImageResInfoManager.GetImgFilePath(m_DestFilename, (short)FileResStoreType.StoreType_PersistentDownloadedAsset);
            int loopbytes = 512 * 1024; // 512KB
            int fsize = data.Length;
            int wblock = 0;
            if (File.Exists(filepath))
            {
                File.Delete(filepath);
            }
            FileStream fs = new FileStream(filepath, FileMode.Create, FileAccess.Write);
            int readpos = 0;
            
            while (fsize > 0)
            {
                wblock = fsize > loopbytes ? loopbytes : fsize;
                fs.Write(data, readpos, wblock);
                fsize -= wblock;
                readpos += wblock;
                yield return null;
            }
            fs.Flush();
            fs.Dispose();
            yield return null;
            m_StatInt = DownloadManager.c_DOWNLOAD_SUCCEED;
        }

        protected override IEnumerator FinalAction(MonoBehaviour parent)
        {
            // Only reached after SUCCEED, so the manager records a file that has already been
            // fully written.
            m_Manager.UpdateFromDownloadTask(m_ID, m_NewVer, m_Desc, m_VerDesc, m_DestFilename);
            m_StatInt = DownloadManager.c_DOWNLOAD_FINISH;
            yield return null;
        }

    }
    /// <summary>
    /// Task for an ID that can't be downloaded. It reports Error with zero progress, and
    /// AbortDownload always returns 1.
    /// </summary>
    public sealed class ErrorDownloadTask : IDownloadInterf
    {
        private string m_ID;
        public ErrorDownloadTask(string id)
        {
            // Keeps its own copy of the ID string.
            m_ID = string.Copy(id);
        }

        public int AbortDownload()
        {
            return 1;
        }

        public void CloseDownload()
        {
            return;
        }

        public string GetResID()
        {
            return m_ID;
        }

        public DownloadTaskStat GetTaskStat(ref float progress)
        {
            progress = 0.0f;
            return DownloadTaskStat.Error;
        }

        public IEnumerator StartDownload(MonoBehaviour parent, MyCRCClass crc, UnityAction<int, string> finishcallback)
        {
            // Waits one frame before calling back with NETFAILED, so the callback arrives on a
            // later frame rather than during StartCoroutine.
            yield return null;
            finishcallback(DownloadManager.c_DOWNLOAD_NETFAILED, GetResID());
        }
    }

}
