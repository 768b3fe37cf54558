/*
 * Writes files in the format SecureFileReader expects. Bytes are gathered in a 128-byte cache,
 * XORed with the 8-byte key by cache position, and written out whenever the cache fills, with the
 * remainder written by SaveFile. CreateFile must come before Write, and SaveFile closes the file;
 * the info-file savers call them in that order.
 */
using System;
using System.IO;
/// <summary>
/// 安全数据存储类
/// </summary>
namespace ResourceManager
{
    /// <summary>
    /// 核心类
    /// </summary>
    internal class SecureFileWriter : IOutStream
    {
        byte[] m_Cache;//输出缓冲区
        byte[] m_CryptCode;
        int m_CacheEndPos;
        FileStream m_FStream;

        public SecureFileWriter()
        {
            m_FStream = null;
            m_Cache = new byte[128];
            UInt64 init_data = 2246800662264967305;
            m_CryptCode = System.BitConverter.GetBytes(init_data);
        }
        /// <summary>
        /// 创建文件(失败返回-1)
        /// </summary>
        /// <param name="fname">文件名字</param>
        /// <returns></returns>
        public int CreateFile(string fname)
        {
            // Flushes and closes any file still open from an earlier CreateFile, then replaces the
            // target file.
            this.SaveFile();
            if (File.Exists(fname))
            {
                File.Delete(fname);
            }
            m_FStream = new FileStream(fname, FileMode.Create, FileAccess.Write);
            m_CacheEndPos = 0;
            return 1;
        }
        /// <summary>
        /// 保存文件(失败返回-1)
        /// </summary>
        /// <returns></returns>
        public int SaveFile()
        {
            // A partial last block is XORed and written before the stream is flushed and disposed;
            // with no file open, it returns 0.
            if (m_FStream != null)
            {
                if (m_CacheEndPos > 0)
                {
                    CryptBuffer();
                    WriteDataTofile();
                }
                m_FStream.Flush();
                m_FStream.Dispose();
                m_FStream = null;
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// 写入变长信息
        /// </summary>
        /// <param name="buffer">输入数据</param>
        /// <param name="size">输入信息长度</param>
        /// <returns>1</returns>
        public int Write(Byte[] buffer, int size)
        {
            // Example: with 100 bytes cached, writing 40 copies 28, XORs and writes the full
            // 128-byte block, then caches the last 12.
            int canwritesize = 128 - m_CacheEndPos;//可写空间大小
            int startpos = 0;//一次写入开始指针
            while (size > 0)
            {
                if (size <= canwritesize)
                {
                    Buffer.BlockCopy(buffer, startpos, m_Cache, m_CacheEndPos, size);
                    m_CacheEndPos += size;
                    return 1;
                }
                else
                {
                    Buffer.BlockCopy(buffer, startpos, m_Cache, m_CacheEndPos, canwritesize);
                    startpos += canwritesize;
                    size -= canwritesize;
                    // Every block written before SaveFile is exactly 128 bytes, so each starts at
                    // a file offset that is a multiple of 128 and the reader's key alignment
                    // holds.
                    m_CacheEndPos = 128;
                    CryptBuffer();
                    WriteDataTofile();
                    canwritesize = 128 - m_CacheEndPos;
                }
            }
            return 1;
        }
        /// <summary>
        /// 把Cache中的数据加密
        /// </summary>
        void CryptBuffer()
        {
            // Changes the cache in place, so it must be written out and reset right afterwards, as
            // Write and SaveFile do.
            for (int i = 0; i < m_CacheEndPos; i++)
            {
                m_Cache[i] = Convert.ToByte(m_Cache[i] ^ m_CryptCode[i % 8]);
            }
        }
        /// <summary>
        /// 把Cache中的数据写入文件流
        /// </summary>
        /// <returns>没有打开文件</returns>
        private int WriteDataTofile()
        {
            if (m_FStream != null)
            {
                // Resetting m_CacheEndPos makes the next block start at cache index 0.
                m_FStream.Write(m_Cache, 0, m_CacheEndPos);
                m_CacheEndPos = 0;
                return 1;
            }
            return 0;
        }
    }
}
