/*
 * 存储相关的一些静态函数
 */

using System;
using System.Text;

namespace ResourceManager
{
    /// <summary>
    /// Holds the length-prefixed UTF-8 string encoding used by the info files and byte buffers, the
    /// record-count limits, and two GUID-based identifier helpers.
    /// </summary>
    public class ResourceHelperClass
    {
        /// <summary>
        /// 最大字符串字节数
        /// </summary>
        internal const int g_MaxStrBufferLength = 2 * 1024 * 1024;
        /// <summary>
        /// 最大资源（Model\Image）缓存个数
        /// </summary>
        internal const ushort c_MaxResCount = 8192;
        /// <summary>
        /// 最大产品缓存个数
        /// </summary>
        internal const ushort c_MaxProdCount = 8192;
        /// <summary>
        /// 序列化字符串到指定的Byte流
        /// </summary>
        /// <param name="str">输入字符串</param>
        /// <param name="outbuffer">输出字节序列</param>
        /// <param name="startindex">开始位置</param>
        /// <returns>返回序列化长度</returns>
        internal static int SerializeString(string str, byte[] outbuffer, ref int startindex)
        {
            // The string is written trimmed.
            str = str.Trim();
            // The character length only detects empty input; the prefix written holds the UTF-8
            // byte count. Example on a little-endian machine: "ab" at startindex 0 writes 2,0,0,0
            // then the two bytes, and leaves startindex at 6.
            int strlen = str.Length;
            if (strlen > 0)
            {
                System.Text.UTF8Encoding conv = new System.Text.UTF8Encoding();
                byte[] byteBuffer = conv.GetBytes(str);
                // When the buffer lacks room, the copy is skipped but startindex still advances
                // and the full length is returned, so the result reports the size the string
                // needs.
                if (startindex <= (outbuffer.Length - 4))
                {
                    Buffer.BlockCopy(System.BitConverter.GetBytes(byteBuffer.Length), 0, outbuffer, startindex, 4);
                }
                startindex += 4;
                if (byteBuffer.Length <= (outbuffer.Length - startindex))
                {
                    Buffer.BlockCopy(byteBuffer, 0, outbuffer, startindex, byteBuffer.Length);
                }
                startindex += byteBuffer.Length;
                return 4 + byteBuffer.Length;
            }
            else
            {
                // Empty or whitespace-only input writes a zero length prefix, 4 bytes in total.
                strlen = 0;
                if (startindex <= (outbuffer.Length - 4))
                {
                    Buffer.BlockCopy(System.BitConverter.GetBytes(strlen), 0, outbuffer, startindex, 4);
                }
                startindex += 4;
                return 4;
            }
        }
        /// <summary>
        /// 把一个string写入OutputStream中
        /// </summary>
        /// <param name="str">输入字符串</param>
        /// <param name="OutputStream">输出流</param>
        /// <param name="maxlength">字符串最大长度</param>
        /// <returns></returns>
        internal static int SerializeString(string str, IOutStream OutputStream,int maxlength)
        {
            // The string is written trimmed and cut to maxlength characters.
            str = str.Trim();
            int strlen = str.Length;
            // Truncation counts characters, not bytes: a 128-character cap on text whose
            // characters take 3 UTF-8 bytes each can write up to 384 bytes. A negative maxlength
            // disables the cap.
            if (strlen > maxlength&& maxlength >= 0)
            {
                strlen = maxlength;
                str = str.Substring(0, maxlength);
            }
            if (strlen > 0)
            {
                System.Text.UTF8Encoding conv = new System.Text.UTF8Encoding();
                byte[] byteBuffer = conv.GetBytes(str);
                // Returns 4 plus the byte count, for example 7 for "abc".
                OutputStream.Write(System.BitConverter.GetBytes(byteBuffer.Length), 4);
                OutputStream.Write(byteBuffer, byteBuffer.Length);
                return 4 + byteBuffer.Length;
            }
            else
            {
                strlen = 0;
                OutputStream.Write(System.BitConverter.GetBytes(strlen), 4);
                return 4;
            }
        }
        /// <summary>
        /// 从反序列化Byte流中读取一个字符串(最大到0x200000)
        /// </summary>
        /// <param name="InputStream">输入Byte流</param>
        /// <param name="tempbuffer">缓冲区</param>
        /// <param name="result">解析字符串后的结果</param>
        /// <returns>解析出的字符串</returns>
        internal static string DeSerializeString(IInStream InputStream, byte[] tempbuffer, out int result)
        {
            // result is 4 for an empty string and 4 plus the byte length for a non-empty one. It
            // is -1 when the stream runs short or the length is negative or at least
            // g_MaxStrBufferLength (2097152).
            result = 4;
            if (4 != InputStream.Read(tempbuffer, 4))
            {
                result = -1;
                return "";
            }
            Int32 len = System.BitConverter.ToInt32(tempbuffer, 0);
            // Oversized lengths are rejected before anything is allocated.
            if (len >= ResourceHelperClass.g_MaxStrBufferLength)
            {
                result = -1;
                return "";
            }
            if (len > 0)
            {
                result = 4 + len;
                System.Text.UTF8Encoding conv = new System.Text.UTF8Encoding();
                // A string longer than tempbuffer gets a new array of exactly len bytes, so the
                // caller's buffer size affects only allocation, not the accepted length.
                if (tempbuffer.Length < len)
                {
                    byte[] tbuffer = new byte[len];
                    if (len != InputStream.Read(tbuffer, len))
                    {
                        result = -1;
                        return "";
                    }
                    return conv.GetString(tbuffer, 0, len);
                }
                else
                {
                    if (len != InputStream.Read(tempbuffer, len))
                    {
                        result = -1;
                        return "";
                    }
                    return conv.GetString(tempbuffer, 0, len);
                }
            }
            else
            {
                // Zero is a valid empty string; only negative lengths fail.
                if (len < 0)
                {
                    result = -1;
                }
                return "";
            }
        }
        /// <summary>
        /// 从反序列化Byte流中读取一个字符串
        /// </summary>
        /// <param name="inbuffer">输入Byte数组</param>
        ///  <param name="startindex">开始位置</param>
        /// <param name="result">解析字符串后的结果</param>
        /// <returns>解析出的字符串</returns>
        internal static string DeSerializeString(byte[] inbuffer, ref int startindex, out  int result)
        {
            result = 4;
            // This overload checks against the remaining buffer instead of the 2 MiB cap: fewer
            // than 4 bytes left, a negative length or a length past the end all fail. startindex
            // has already moved past the prefix when a length check fails.
            if ((inbuffer.Length - startindex) < 4)
            {
                result = -1;
                return "";
            }
            int len = System.BitConverter.ToInt32(inbuffer, startindex);
            startindex += 4;
            if (len < 0 || len > (inbuffer.Length - startindex))
            {
                result = -1;
                return "";
            }
            if (len == 0)
            {
                return "";
            }
            result += len;
            System.Text.UTF8Encoding conv = new System.Text.UTF8Encoding();
            // startindex ends just past the string, and the decode offset is computed back from
            // it. Example: a prefix of 3 at index 0 returns bytes 4 to 6 and leaves startindex at
            // 7.
            startindex += len;
            return conv.GetString(inbuffer, (startindex - len), len);
        }


        /// <summary>
        /// Multiplies (byte + 1) over the 16 bytes of a new GUID into a long, subtracts the current
        /// tick count, and formats the result as lower-case hex.
        /// </summary>
        public static string GetGUIDName()
        {
            long i = 1;
            byte[] arr = Guid.NewGuid().ToByteArray();
            foreach (byte b in arr)
                i *= (b + 1);
            long outnum = i - DateTime.Now.Ticks;
            return string.Format("{0:x}", outnum);
        }
        /// <summary>
        /// Performs the same computation as GetGUIDName but returns the number instead of hex text.
        /// </summary>
        public static Int64 GetGUIDNumber()
        {
            Int64 i = 1;
            byte[] arr = Guid.NewGuid().ToByteArray();
            foreach (byte b in arr)
                i *= (b + 1);
            return i - DateTime.Now.Ticks;
        }
    }
}
