/*
 * Defines the enums shared by resource management: product and resource categories, where files
 * are stored or loaded from, and download result codes.
 */
using UnityEngine;
using WebCommu;
namespace ResourceManager
{
    public enum ProductInfoType
    {
        Product =1,
        ProductCategory=2,
        DemoProduct = 4,
        Software = 8,
        NotDefined = 0xFF,

    }
    /// <summary>
    /// Each value is a distinct power of two; VideoRes (8) is the only type the video manager
    /// accepts for download tasks.
    /// </summary>
    public enum ResourceType
    {
        TargetBundle = 1,
        ModelBundle = 2,
        DatasetPak = 4,
        VideoRes =8,
        ImageRes = 16,
    }
    public enum FILESTORETYPE
    {
        STREAMINGASSETS = 0,
        PERSISTENTDATAPATH = 1,
        BOTH = 2,
    }
    public enum OBJECTSTATE
    {
        OK = 0,
        UNCHECK = 1,
    }
    public enum FileResStoreType
    {
        StoreType_STAssets = 0,
        StoreType_PersistentDownloadedAsset = 1,
    }
    /// <summary>
    /// Held as a short in each entry's m_STORETYPE; BuildIn files resolve under streaming assets,
    /// while Download and CopyFromAssetsDone files resolve under the persistent data path.
    /// </summary>
    public enum StorageType
    {
        BuildIn = 0,
        Download = 1,
        CopyFromAssetsDone = 2,
    }
    /// <summary>
    /// DownloadManager's codes, as the model download task names them.
    /// </summary>
    public enum DWLDStatEnum
    {
        ERR_MODELASSET = DownloadManager.c_DOWNLOAD_FILESTOREFAILED,
        REG_INFILEINFO = DownloadManager.c_DOWNLOAD_SUCCEED,
        STORED = DownloadManager.c_DOWNLOAD_FINISH,
    }
    public enum WEBFILETYPE
    {
        IMAGE = 16,
    }
    public enum LoadMethod
    {
        FileSystem = 1,
        JARFile = 2,
    }
}
