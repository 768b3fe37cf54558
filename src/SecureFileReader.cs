/*
 * Reads files written by SecureFileWriter, undoing its byte-wise XOR with an 8-byte key, and
 * serves the decoded bytes through the IInStream Read used by the info-file loaders. The file
 * passes through a 128-byte cache: LoadFile fills the first block, Read copies from it and refills
 * block by block, and SetPos jumps to any offset. Key bytes are chosen by position within the
 * cache, so each fill must start at a file offset that is a multiple of 8 for decoding to line up
 * with the writer. Callers open with LoadFile and finish with CloseFile.
 */
using System;
using System.IO;

namespace ResourceManager
{
    internal class SecureFileReader : IInStream
    {
        /// <summary>
        /// Holds decoded bytes from file offset m_CacheStartPos up to m_CacheEndPos; m_CacheReadPtr
        /// indexes into it.
        /// </summary>
        byte[] m_Cache;
        /// <summary>
        /// The eight key bytes come from the constant in BitConverter's machine byte order and must
        /// match SecureFileWriter's key.
        /// </summary>
        byte[] m_CryptCode;
        /// <summary>
        /// Set when the last fill reached end of file; Read does not refill after that.
        /// </summary>
        bool m_bEof;

        long m_CacheStartPos;
        long m_CacheEndPos;
        int m_CacheReadPtr;
        long m_FileSize;

        FileStream m_FStream;
        public SecureFileReader()
        {
            m_FStream = null;
            m_Cache = new byte[128];
            UInt64 init_data = 2246800662264967305;
            m_CryptCode = System.BitConverter.GetBytes(init_data);
        }
        /// <summary>
        /// Closes any previously opened file first, and returns -1 if opening or the first read
        /// throws.
        /// </summary>
        public int LoadFile(string fname)
        {
            if (m_FStream != null)
            {
                m_FStream.Close();
                m_FStream = null;
            }
            try
            {
                m_FStream = new FileStream(fname, FileMode.Open, FileAccess.Read);
                m_FileSize = m_FStream.Length;
                m_FStream.Position = 0;
                m_CacheStartPos = 0;
                m_CacheReadPtr = 0;
                ReadFiletoCache();
                DeCryptBuffer();
                return 1;
            }
            catch
            {
                m_FStream = null;
                return -1;
            }
        }
        /// <summary>
        /// 从输入流中读出定长Byte
        /// </summary>
        /// <param name="buffer">输出数据</param>
        /// <param name="size">要求读出的定长信息</param>
        /// <returns>供给长度</returns>
        public int Read(Byte[] buffer, int size)
        {
            int count = 0;
            // The number of bytes still unread in the current cache block.
            int curRemainSize = Convert.ToInt32(m_CacheEndPos - m_CacheStartPos - m_CacheReadPtr);
            if (curRemainSize >= size)
            {
                int cutsize = size;
                Buffer.BlockCopy(m_Cache, m_CacheReadPtr, buffer, 0, cutsize);
                m_CacheReadPtr += cutsize;
                return size;
            }
            Buffer.BlockCopy(m_Cache, m_CacheReadPtr, buffer, 0, curRemainSize);
            size -= curRemainSize;
            m_CacheReadPtr += curRemainSize;
            count += curRemainSize;
            // Refills block by block until the request is met or the file ends. Example: with the
            // read pointer at 120 of a full block, a request for 10 copies 8 bytes, loads the next
            // block, copies 2 more and returns 10.
            while (!m_bEof)
            {
                m_CacheReadPtr = 0;
                m_CacheStartPos = m_CacheEndPos;
                ReadFiletoCache();
                DeCryptBuffer();
                curRemainSize = Convert.ToInt32(m_CacheEndPos - m_CacheStartPos);
                if (curRemainSize >= size)
                {
                    int cutsize = size;
                    Buffer.BlockCopy(m_Cache, m_CacheReadPtr, buffer, count, cutsize);
                    m_CacheReadPtr += cutsize;
                    count += cutsize;
                    return count;
                }
                else
                {
                    Buffer.BlockCopy(m_Cache, m_CacheReadPtr, buffer, count, curRemainSize);
                    size -= curRemainSize;
                    m_CacheReadPtr += curRemainSize;
                    count += curRemainSize;
                }
            }
            // Returns fewer bytes than requested at end of file; callers compare the count to
            // detect a truncated file.
            return count;
        }
        /// <summary>
        /// 文件体积
        /// </summary>
        /// <returns>文件大小</returns>
        public long FileSize
        {
            get
            {
                return m_FileSize;
            }
        }
        /// <summary>
        /// 设置读取文件流的起始点
        /// </summary>
        ///<param name="pos">读取文件流的起始点</param>
        ///<returns>1 定位成功， 0定位点不合适，-1流不合法</returns>
        public int SetPos(long pos)
        {
            // The range check comes before the stream check, so an out-of-range pos returns 0 even
            // when no file is open.
            if (pos < 0 || pos > m_FileSize)
            {
                return 0;
            }
            if (m_FStream == null)
            {
                return -1;
            }
            // A target inside the current block only moves the read pointer.
            if (pos >= m_CacheStartPos && pos < m_CacheEndPos)
            {
                m_CacheReadPtr = Convert.ToInt32(pos - m_CacheStartPos);
                return 1;
            }
            long newbeginpos = pos;
            // Aligning down to a multiple of 8 keeps m_CryptCode[i % 8] in step with the file
            // offset. Example: pos 300 starts the block at 296 with the read pointer at 4.
            newbeginpos = newbeginpos - newbeginpos % 8;
            m_FStream.Position = newbeginpos;
            m_CacheStartPos = newbeginpos;
            m_CacheReadPtr = Convert.ToInt32(pos - newbeginpos);
            ReadFiletoCache();
            DeCryptBuffer();
            return 1;
        }
        /// <summary>
        /// 关闭文件
        /// </summary>
        public void CloseFile()
        {
            if (m_FStream != null)
            {
                m_FStream.Dispose();
                m_FStream = null;
            }
        }
        /// <summary>
        /// 解密Buffer数据
        /// </summary>
        void DeCryptBuffer()
        {
            // The key index is i % 8 relative to the cache start, which equals the file offset mod
            // 8 as long as the block began at a multiple of 8.
            long size = m_CacheEndPos - m_CacheStartPos;
            for (int i = 0; i < size; ++i)
            {
                m_Cache[i] = Convert.ToByte(m_Cache[i] ^ m_CryptCode[i % 8]);
            }
        }
        /// <summary>
        /// 向Cache中读入数据
        /// </summary>
        /// <returns>设为Eof</returns>
        private int ReadFiletoCache()
        {
            // Keeps reading until 128 bytes are cached or the stream returns 0, since
            // FileStream.Read may return fewer bytes than requested before the end.
            m_bEof = false;
            int rsize = 128;
            //从文件中读出数据
            while (rsize > 0)
            {
                int readsize = m_FStream.Read(m_Cache, 128 - rsize, rsize);
                rsize -= readsize;
                if (readsize == 0)
                {
                    //流读到末端
                    m_bEof = true;
                    // At end of file the block is shorter. A file whose length is a multiple of
                    // 128 ends with an empty block that sets m_bEof.
                    m_CacheEndPos = m_CacheStartPos + 128 - rsize;
                    return 0;
                }
            }
            m_CacheEndPos = m_CacheStartPos + 128 - rsize;
            return 1;
        }
    }
}
