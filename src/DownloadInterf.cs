/*
 * Defines download task states and the contract each task follows: a coroutine started under a
 * MonoBehaviour that reports through a callback and is polled for state and progress.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using WebCommu;

namespace ResourceManager
{
    public enum DownloadTaskStat
    {
        Pending,
        Downloading,
        Finishied,
        Error,
    }
    public interface IDownloadInterf
    {
        string GetResID();
        int AbortDownload();
        DownloadTaskStat GetTaskStat(ref float progress);
        IEnumerator StartDownload(MonoBehaviour parent, global::MyCRCClass crc,UnityAction<int, string> finishcallback);
        void CloseDownload();
    }
}
