using System;
using System.Collections;
using System.IO;
using System.IO.Hashing;

/// <summary>
/// CRC-32 of downloaded and copied data, computed a slice at a time with a yield between slices,
/// so a large file does not hold up a frame.
/// </summary>
public class MyCRCClass
{
    private const int c_SliceBytes = 1024 * 1024;

    public class CRCResultClass
    {
        public long m_Result;
    }

    public IEnumerator ComputeCRC(byte[] data, CRCResultClass result)
    {
        Crc32 crc = new Crc32();
        for (int pos = 0; pos < data.Length; pos += c_SliceBytes)
        {
            crc.Append(new ReadOnlySpan<byte>(data, pos, Math.Min(c_SliceBytes, data.Length - pos)));
            yield return null;
        }
        result.m_Result = crc.GetCurrentHashAsUInt32();
    }

    public IEnumerator ComputeCRC(FileStream fs, CRCResultClass result)
    {
        Crc32 crc = new Crc32();
        byte[] buffer = new byte[c_SliceBytes];
        int readsize;
        while ((readsize = fs.Read(buffer, 0, buffer.Length)) > 0)
        {
            crc.Append(new ReadOnlySpan<byte>(buffer, 0, readsize));
            yield return null;
        }
        result.m_Result = crc.GetCurrentHashAsUInt32();
    }
}
