/*
 * Declares minimal internal byte-stream contracts for reading, seeking and writing.
 */
using UnityEngine;
using UnityEngine.Events;


namespace ResourceManager
{
    internal interface IInStream
    {
        int Read(byte[] buffer, int size);

        int SetPos(long pos);
    }
    internal interface IOutStream
    {
        int Write(byte[] buffer, int size);
    }
}
