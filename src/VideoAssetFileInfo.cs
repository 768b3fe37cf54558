/*
 * Describes one video resource by its version, store type, stored file name and video length and
 * dimensions, together with a download task that fetches a newer copy. Serialize writes a record
 * and DeSerialize reads it back in one fixed field order. Version changes arrive either from a
 * finished download through Update or from the prepackaged list through UpdateFromPerpack. The
 * download task saves to a temporary file and renames it to a generated name in
 * PostCRCCheckAction. FinalAction then passes that name, with the new version and video data, to
 * VideoAssetFileInfoManager.UpdateFromDownloadTask.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using WebCommu;

namespace ResourceManager {
    [Serializable]
    public class VideoAssetFileInfo : BaseFileResInfo {
        
        // video data
        public float m_VideoLength;
        public int m_VideoWidth;
        public int m_VideoHeight;

        internal VideoAssetFileInfo(VideoAssetFileInfo other) : base(other.m_ID, other.m_Desc, other.m_Ver, other.m_VerDesc, 
                                                                     other.m_STORETYPE, other.m_FILEPATH) {
            m_VideoLength = other.m_VideoLength;
            m_VideoWidth = other.m_VideoWidth;
            m_VideoHeight = other.m_VideoHeight;
        }

        internal VideoAssetFileInfo(string id, string desc, int ver, string verdesc, short storetype, string mainfile, 
                                    float videolength, int videowidth, int videoheight) :
            base(id, desc, ver, verdesc, storetype, mainfile) {
            m_VideoLength = videolength;
            m_VideoWidth = videowidth;
            m_VideoHeight = videoheight;
        }

        internal VideoAssetFileInfo() : base() {
        }

        /// <summary>
        /// Reads in exactly the order Serialize writes: ID, description, int version, version text,
        /// short store type, file name, then float length, int width and int height. A short read
        /// or string failure returns -1, leaving the fields read so far assigned; success resets
        /// m_Stat to 0 and returns 1.
        /// </summary>
        internal override int DeSerialize(IInStream InputStream, byte[] tempbuffer) {
            int temprec = 4;

            // A caller buffer under 512 bytes is replaced by a fresh 512-byte one for this record;
            // the two branches are otherwise the same, so a field change must be made in both.
            if (tempbuffer.Length < 512) {
                byte[] dyntempbuf = new byte[512];

                m_ID = ResourceHelperClass.DeSerializeString(InputStream, dyntempbuf, out temprec);
                if (temprec < 0) { return -1; }
                m_Desc = ResourceHelperClass.DeSerializeString(InputStream, dyntempbuf, out temprec);
                if (temprec < 0) { return -1; }
                if (sizeof(int) != InputStream.Read(dyntempbuf, sizeof(int))) { return -1; }
                m_Ver = BitConverter.ToInt32(dyntempbuf, 0);
                m_VerDesc = ResourceHelperClass.DeSerializeString(InputStream, dyntempbuf, out temprec);
                if (temprec < 0) { return -1; }

                if (sizeof(short) != InputStream.Read(dyntempbuf, sizeof(short))) { return -1; }
                m_STORETYPE = BitConverter.ToInt16(dyntempbuf, 0);
                m_FILEPATH = ResourceHelperClass.DeSerializeString(InputStream, dyntempbuf, out temprec);
                if (temprec < 0) { return -1; }

                // video data
                if (sizeof(float) != InputStream.Read(dyntempbuf, sizeof(float))) { return -1; }
                m_VideoLength = BitConverter.ToSingle(dyntempbuf, 0);
                if (sizeof(int) != InputStream.Read(dyntempbuf, sizeof(int))) { return -1; }
                m_VideoWidth = BitConverter.ToInt32(dyntempbuf, 0);
                if (sizeof(int) != InputStream.Read(dyntempbuf, sizeof(int))) { return -1; }
                m_VideoHeight = BitConverter.ToInt32(dyntempbuf, 0);
            } else {
                m_ID = ResourceHelperClass.DeSerializeString(InputStream, tempbuffer, out temprec);
                if (temprec < 0) { return -1; }
                m_Desc = ResourceHelperClass.DeSerializeString(InputStream, tempbuffer, out temprec);
                if (temprec < 0) { return -1; }
                if (sizeof(int) != InputStream.Read(tempbuffer, sizeof(int))) { return -1; }
                m_Ver = BitConverter.ToInt32(tempbuffer, 0);
                m_VerDesc = ResourceHelperClass.DeSerializeString(InputStream, tempbuffer, out temprec);
                if (temprec < 0) { return -1; }

                if (sizeof(short) != InputStream.Read(tempbuffer, sizeof(short))) { return -1; }
                m_STORETYPE = BitConverter.ToInt16(tempbuffer, 0);
                m_FILEPATH = ResourceHelperClass.DeSerializeString(InputStream, tempbuffer, out temprec);
                if (temprec < 0) { return -1; }

                // video data
                if (sizeof(float) != InputStream.Read(tempbuffer, sizeof(float))) { return -1; }
                m_VideoLength = BitConverter.ToSingle(tempbuffer, 0);
                if (sizeof(int) != InputStream.Read(tempbuffer, sizeof(int))) { return -1; }
                m_VideoWidth = BitConverter.ToInt32(tempbuffer, 0);
                if (sizeof(int) != InputStream.Read(tempbuffer, sizeof(int))) { return -1; }
                m_VideoHeight = BitConverter.ToInt32(tempbuffer, 0);
            }

            m_Stat = 0;

            return 1;
        }

        /// <summary>
        /// The write order must stay in step with DeSerialize, because the stream holds no field
        /// tags and one mismatch shifts every later field and record. Always returns 1.
        /// </summary>
        internal override int Serialize(IOutStream OutputStream) {
            ResourceHelperClass.SerializeString(m_ID, OutputStream, 128);
            ResourceHelperClass.SerializeString(m_Desc, OutputStream, 256);

            OutputStream.Write(BitConverter.GetBytes(m_Ver), sizeof(int));
            ResourceHelperClass.SerializeString(m_VerDesc, OutputStream, 256);

            OutputStream.Write(BitConverter.GetBytes(m_STORETYPE), sizeof(short));
            ResourceHelperClass.SerializeString(m_FILEPATH, OutputStream, 256);
            // video data
            OutputStream.Write(BitConverter.GetBytes(m_VideoLength), sizeof(float));
            OutputStream.Write(BitConverter.GetBytes(m_VideoWidth), sizeof(int));
            OutputStream.Write(BitConverter.GetBytes(m_VideoHeight), sizeof(int));

            return 1;
        }

        /// <summary>
        /// A blank file name is invalid; store type 0 is accepted without a file check, while any
        /// other store type needs the resolved file to exist.
        /// </summary>
        public bool CheckFileValidate() {
            if (string.IsNullOrEmpty(m_FILEPATH.Trim())) {
                return false;
            } else {
                if (m_STORETYPE == 0) {
                    return true;
                } else {
                    if (File.Exists(FilePath)) {
                        return true;
                    } else {
                        return false;
                    }
                }
            }
        }

        public string FilePath {
            get {
                return VideoAssetFileInfoManager.GetVideoFilePath(m_FILEPATH, m_STORETYPE);
            }
        }

        public string VideoPath {
            get {
                return VideoAssetFileInfoManager.GetVideoLoadPath(m_FILEPATH, m_STORETYPE);
            }
        }

        public int Stat {
            get { return m_Stat; }
        }

        public string ID {
            get { return m_ID; }
        }

        /// <summary>
        /// Only a higher version marks the entry pending by setting m_Stat to 1; e.g. stored 3 with
        /// server 4 returns true, and server 3 returns false and changes nothing.
        /// </summary>
        public bool CheckUpdate(int ver) {
            if (ver > m_Ver) {
                m_Stat = 1;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Applies a newer version only. For stored 3, Update(4, ...) replaces the fields, raises
        /// store type 0 to 1 to match the store-type-1 location the download task writes to, resets
        /// m_Stat and returns true. Update(3, ...) returns false and changes nothing.
        /// </summary>
        public bool Update(int ver, string desc, string verdesc, string path, 
                           float videolength, int videowidth, int videoheight) {
            if (ver > m_Ver) {
                // The path comparison keeps the file when the new name resolves to the same path,
                // so the delete cannot remove a file under that name.
                if ((m_STORETYPE >= 1) &&
                    (string.Compare(FilePath, VideoAssetFileInfoManager.
                                                GetVideoFilePath(path, m_STORETYPE)) != 0)) {
                    File.Delete(FilePath);
                }
                m_Ver = ver;
                m_Desc = desc;
                m_VerDesc = verdesc;
                if (m_STORETYPE < 1) {
                    m_STORETYPE = 1;
                }
                m_FILEPATH = path;
                m_VideoLength = videolength;
                m_VideoWidth = videowidth;
                m_VideoHeight = videoheight;
                m_Stat = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A newer prepackaged version replaces every field, store type included. Any existing copy
        /// with store type 1 or above is deleted without a path comparison.
        /// </summary>
        internal bool UpdateFromPerpack(VideoAssetFileInfo info) {
            if (info.m_Ver > m_Ver) {
                if (m_STORETYPE >= 1) {
                    File.Delete(FilePath);
                }
                m_Ver = info.m_Ver;
                m_Desc = info.m_Desc;
                m_VerDesc = info.m_VerDesc;
                m_STORETYPE = info.m_STORETYPE;
                m_FILEPATH = info.m_FILEPATH;
                m_Stat = 0;
                m_VideoLength = info.m_VideoLength;
                m_VideoWidth = info.m_VideoWidth;
                m_VideoHeight = info.m_VideoHeight;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deletion is gated by IsDeletable; true means the delete was issued.
        /// </summary>
        internal bool DeleteFile() {
            if (IsDeletable) {
                File.Delete(FilePath);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Ignores IsDeletable and acts only when store type is above 0, so store-type-0 entries
        /// keep their file and report false.
        /// </summary>
        internal bool ForceDeleteFile() {
            if (m_STORETYPE > 0) {
                File.Delete(FilePath);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies a store-type-0 file to the store-type-1 path of the same name through
        /// BaseFileResInfo.CopyWWWFile and reports through result. It leaves m_STORETYPE unchanged,
        /// so the caller must record the new store type. Other store types return at once without
        /// touching result.
        /// </summary>
        internal System.Collections.IEnumerator CopyToPersistentPath(MonoBehaviour parent, FileOpResultClass result) {
            if (m_STORETYPE != 0) { yield break; }
            yield return parent.StartCoroutine(
                BaseFileResInfo.CopyWWWFile(parent, FilePath, 
                                            VideoAssetFileInfoManager.GetVideoFilePath(m_FILEPATH, 
                                                                                       1), 
                                            result));
        }
    }

    /// <summary>
    /// Download job for one video; the full constructor fixes the destination name and temp path up
    /// front, and the manager hears of the download only in FinalAction.
    /// </summary>
    public class VideoAssetDownloadTask: WebClientDownloadBaseClass {
        private VideoAssetFileInfoManager m_Manager;
        private string m_DestFilename;
        private string m_Desc;
        private int m_NewVer;
        private string m_VerDesc;
        // video data
        private float m_VideoLength;
        private int m_VideoWidth;
        private int m_VideoHeight;

        /// <summary>
        /// ID-only task with an empty URL, zero size and CRC, and no manager.
        /// </summary>
        internal VideoAssetDownloadTask(string id): base() {
            m_Manager = null;
            m_DestFilename = "";
            m_tempFilename = "";
            m_URL = "";
            m_Size = 0;
            m_CRCCode = 0L;
            m_NewVer = 0;
            m_ID = id;
            m_Desc = "";
            m_VerDesc = "";
            m_VideoLength = 0f;
            m_VideoWidth = 0;
            m_VideoHeight = 0;
        }

        internal VideoAssetDownloadTask(VideoAssetFileInfoManager manager, WebCommu.WebFileInfo fileinfo, float videolength, int videowidth, int videoheight) {
            m_Manager = manager;
            // Example: if GetGUIDName returns "abc", the name is "vid_abc.mp4", and the data is
            // first written to its store-type-1 path plus ".tmp".
            m_DestFilename = "vid_" + ResourceHelperClass.GetGUIDName() + ".mp4";
            m_tempFilename = VideoAssetFileInfoManager.GetVideoFilePath(m_DestFilename, 
                                                                        1) + ".tmp";
            m_URL = fileinfo.m_FileURL;
            m_Size = fileinfo.m_FileSize;
            m_CRCCode = fileinfo.m_FileCRC;
            m_NewVer = fileinfo.m_Ver;
            m_ID = fileinfo.m_ID;
            m_Desc = fileinfo.m_Desc;
            m_VerDesc = fileinfo.m_VerDesc;
            m_VideoLength = videolength;
            m_VideoWidth = videowidth;
            m_VideoHeight = videoheight;
        }

        protected override System.Collections.IEnumerator PostCRCCheckAction() {
            string destfile = VideoAssetFileInfoManager.GetVideoFilePath(m_DestFilename, 
                                                                         1);
            // File.Move throws IOException when the destination exists, so an earlier file of the
            // same name is removed first.
            if (File.Exists(destfile)) {
                File.Delete(destfile);
            }
            File.Move(m_tempFilename, destfile);
            m_StatInt = DownloadManager.c_DOWNLOAD_SUCCEED;
            yield break;
        }

        protected override System.Collections.IEnumerator FinalAction(MonoBehaviour parent) {
            // Passes the bare destination name rather than a full path; paths are later resolved
            // from this name and the store type.
            m_Manager.UpdateFromDownloadTask(m_ID, m_NewVer, m_Desc, m_VerDesc, m_DestFilename,
                                             m_VideoLength, m_VideoWidth, m_VideoHeight);
            m_StatInt = DownloadManager.c_DOWNLOAD_FINISH;
            yield return null;
        }
    }   
}
