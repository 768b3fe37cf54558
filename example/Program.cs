// The start: does the host's (Unity's) part for ResourceManager and no more, then copies the
// bundled files and runs one update from the server folder <player>/server, which stands in for
// the content server. Usage: dotnet run --project example [player folder] [persistent folder]
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using WebCommu;
using ResourceManager;

// The player folder comes from the first argument, else example/player, made absolute so later
// paths do not depend on the working directory.
string player = Path.GetFullPath(args.Length > 0 ? args[0] : "example/player");
// Without a second argument a new temporary folder is made for each run, so nothing from an
// earlier run is saved there.
string persistent = Path.GetFullPath(args.Length > 1 ? args[1] : Directory.CreateTempSubdirectory("resmanager-").FullName);
Console.WriteLine("player folder: " + player);
Console.WriteLine("persistent data folder: " + persistent);
Application.dataPath = player;
Application.streamingAssetsPath = player + "/StreamingAssets";
Application.persistentDataPath = persistent;

// Position i means the same catalogue in names, indexes, hadIndex and ids, and names[i] is the key
// into catalogues.
string[] names = { "products", "targets", "models", "datasets", "images", "videos" };
string[] indexes = { ProductInfoManager.GetLocalInfoPath(), TargetAssetBundleInfoManager.GetLocalInfoPath(),
    ModelAssetBundleInfoManager.GetLocalInfoPath(), DatasetInfoManager.GetLocalInfoPath(),
    ImageResInfoManager.GetLocalInfoPath(), VideoAssetFileInfoManager.GetLocalInfoPath() };
// This is checked before the ResourceManager is created, so it shows what existed before this run.
bool[] hadIndex = Array.ConvertAll(indexes, File.Exists);

GameObject host = new GameObject("ResourceManager");
// The stub's AddComponent calls Awake at once, so whatever Awake does is done before the next
// line.
ResourceManager.ResourceManager resman = host.AddComponent<ResourceManager.ResourceManager>();
PrepackResources prepack = Resources.Load<PrepackResources>("PrepackRes");
// Each entry looks a record up by string ID. Product IDs are ints, so a product ID that is not a
// number makes int.Parse throw.
Dictionary<string, Func<string, object>> catalogues = new Dictionary<string, Func<string, object>>
{
    { "products", id => resman.m_ProductInfoManager.GetProduct(int.Parse(id)) },
    { "targets", id => resman.m_TargetAssetBundleInfoManager.GetTargetAssetInfo(id) },
    { "models", id => resman.m_ModelAssetBundleInfoManager.GetModelAssetInfo(id) },
    { "datasets", id => resman.m_DatasetInfoManager.GetDatasetInfo(id) },
    { "images", id => resman.m_ImageResInfoManager.GetImgResInfo(id) },
    { "videos", id => resman.m_VideoAssetFileInfoManager.GetVideoAssetInfo(id) },
};
// These are the bundled IDs from PrepackRes, in the same order as names. Product IDs become
// strings so every lookup takes a string.
List<string>[] ids =
{
    prepack.m_PrepackProductInfos.ConvertAll(p => p.m_ID.ToString()),
    prepack.m_PrepackTargetFiles.ConvertAll(p => p.m_ID), prepack.m_PrepackModelFiles.ConvertAll(p => p.m_ID),
    prepack.m_PrepackDatasetFiles.ConvertAll(p => p.m_ID), prepack.m_PrepackImgResFiles.ConvertAll(p => p.m_ID),
    prepack.m_PrepackVideoFiles.ConvertAll(p => p.m_ID),
};
Console.WriteLine("== start");
for (int i = 0; i < names.Length; i++)
{
    // This counts the bundled IDs whose lookup is not null; for example, 3 bundled targets of
    // which 2 are found prints "2 of 3".
    Console.WriteLine(names[i] + ": " + (hadIndex[i] ? "restored from the index, " : "seeded from PrepackRes, ")
        + ids[i].FindAll(id => catalogues[names[i]](id) != null).Count + " of " + ids[i].Count + " bundled records held");
}

Console.WriteLine("== copy bundled files");
// Play runs each copy to its end before the next one starts.
Play(resman.m_TargetAssetBundleInfoManager.CopyAllStreamingAssetsRes(resman));
Play(resman.m_ModelAssetBundleInfoManager.CopyAllStreamingAssetsRes(resman));
Play(resman.m_DatasetInfoManager.CopyAllStreamingAssetsRes(resman));
Play(resman.m_ImageResInfoManager.CopyAllStreamingAssetsRes(resman));
Play(resman.m_VideoAssetFileInfoManager.CopyAllStreamingAssetsRes(resman));
// The loop starts at 1 to skip products, which are not BaseFileResInfo records.
for (int i = 1; i < names.Length; i++)
{
    foreach (string id in ids[i])
    {
        BaseFileResInfo info = (BaseFileResInfo)catalogues[names[i]](id);
        Console.WriteLine(names[i] + " " + id + ": store type " + (info == null ? "-" : info.m_STORETYPE.ToString()));
    }
}

Console.WriteLine("== update from the server");
string server = Path.Combine(player, "server");
List<WebProductInfo> products = JsonConvert.DeserializeObject<List<WebProductInfo>>(File.ReadAllText(Path.Combine(server, "products.json")));
List<WebFileInfo> files = JsonConvert.DeserializeObject<List<WebFileInfo>>(File.ReadAllText(Path.Combine(server, "files.json")));
foreach (WebFileInfo file in files)
{
    file.m_FileURL = new Uri(Path.Combine(server, file.m_FileURL)).AbsoluteUri;
}
Console.WriteLine(products.Count + " products and " + files.Count + " files on the server");
int downloads = 0;
// The callback runs once for each finished download, with its code and ID.
Play(resman.UpdateFromServer(products, files, (code, id) =>
{
    downloads++;
    Console.WriteLine("finished " + code + " " + id);
}));
Console.WriteLine(downloads + " downloads");

Console.WriteLine("== records");
// The server's product IDs are added, so the records below cover both bundled and server entries.
ids[0].AddRange(products.ConvertAll(p => p.m_ID.ToString()));
int[] fileTypes = { 0, 1, 2, 4, 16, 8 }; // the ResourceType code of each file catalogue
foreach (WebFileInfo file in files)
{
    // For example, type 16 is found at index 4, images, and type 8 at index 5, videos.
    int i = Array.IndexOf(fileTypes, file.m_Type);
    // Index -1 (a type not in the table) and index 0 (the products slot) are both skipped.
    if (i > 0)
    {
        ids[i].Add(file.m_ID);
    }
}
for (int i = 0; i < names.Length; i++)
{
    // The set prints an ID listed both as bundled and on the server only once.
    foreach (string id in new HashSet<string>(ids[i]))
    {
        // A missing record serializes as null.
        Console.WriteLine(names[i] + " " + id + ": " + JsonConvert.SerializeObject(catalogues[names[i]](id)));
    }
}

// StartCoroutine runs the routine to its first yield. PlayFrames then drives it, and any coroutine
// it starts, until none are left, passing on any exception a coroutine throws.
void Play(IEnumerator routine)
{
    resman.StartCoroutine(routine);
    MonoBehaviour.PlayFrames();
}
