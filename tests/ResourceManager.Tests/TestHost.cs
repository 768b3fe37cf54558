using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using WebCommu;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ResourceManager.Tests
{
    /// <summary>
    /// A player folder with one bundled record of every catalogue and its file, an empty
    /// persistent folder and a server folder, with Application pointed at them; Start is the
    /// program's start.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        public const string VideoExtra = "{\"VideoLength\":12.5,\"VideoWidth\":1280,\"VideoHeight\":720}";
        public readonly string Root;
        public readonly string Server;
        public ResourceManager Manager;

        public TestHost()
        {
            // Each host gets a fresh uniquely named folder, so Dispose can delete everything the
            // test created.
            Root = Directory.CreateTempSubdirectory("rmtest-").FullName;
            Server = Root + "/server";
            Directory.CreateDirectory(Server);
            Application.dataPath = Root + "/player";
            Application.streamingAssetsPath = Root + "/player/StreamingAssets";
            Application.persistentDataPath = Root + "/persistent";
            Application.platform = RuntimePlatform.LinuxPlayer;
            // The bundled target tar_a depends on mod_a and dset_a, and mod_a depends on vid_a;
            // both require scripts version 100.
            WritePrepack(new object[] { Record("tar_a", "tar_a.bundle", new { m_MainPrefabName = "TargetA", m_DependentModelAssets = new[] { "mod_a" }, m_DependentDataset = new[] { "dset_a" }, m_MinScriptsVersion = 100 }) },
                new object[] { Record("mod_a", "mod_a.bundle", new { m_MainPrefabName = "ModelA", m_DependentVideoAssets = new[] { "vid_a" }, m_MinScriptsVersion = 100 }) });
            string sa = Application.streamingAssetsPath;
            // The bundle's PackInfo names mod_a, mod_b and dset_b, which differ from the record's
            // dependency lists of mod_a and dset_a.
            Write(sa + "/Data/TargetAsset/tar_a.bundle", TargetBundle("TargetA", 100));
            Write(sa + "/Data/ModelRes/mod_a.bundle", ModelBundle("ModelA", 100));
            // A bundled dataset is kept as a .dat and .xml pair under QCAR, while DatasetPackage
            // builds the single-file server form.
            Write(sa + "/QCAR/dset_a.dat", "dat a");
            Write(sa + "/QCAR/dset_a.xml", "<DataSet/>");
            Write(sa + "/Data/ImageRes/img_a.bundle", ImageBundle("icon_a"));
            Write(sa + "/Data/VideoRes/vid_a.mp4", "video a");
        }

        public static string Persistent(string path)
        {
            // For example, Persistent("ModelRes/mod_a.bundle") gives the persistent path followed
            // by /Data/ModelRes/mod_a.bundle.
            return Application.persistentDataPath + "/Data/" + path;
        }

        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public static object Record(string id, string path, object extra = null)
        {
            // Every record starts as version 1 with store type 0 and the given id and file path.
            JObject record = JObject.FromObject(new { m_ID = id, m_Desc = "bundled " + id, m_Ver = 1, m_VerDesc = "", m_STORETYPE = 0, m_FILEPATH = path });
            // Merge adds the extra's properties and replaces base values that share a name; a null
            // extra merges an empty object and leaves the base unchanged.
            record.Merge(extra == null ? new JObject() : JObject.FromObject(extra));
            return record;
        }

        /// <summary>
        /// Writes PrepackRes with the given target and model lists and one bundled record of
        /// every other catalogue.
        /// </summary>
        public static void WritePrepack(object[] targets, object[] models)
        {
            // The dataset record's path is "dset_a" with no extension and matches the .dat/.xml
            // pair written by the constructor.
            Write(Application.dataPath + "/Resources/PrepackRes.json", JsonConvert.SerializeObject(new
            {
                m_PrepackProductInfos = BundledProducts(),
                m_PrepackTargetFiles = targets,
                m_PrepackModelFiles = models,
                m_PrepackDatasetFiles = new[] { Record("dset_a", "dset_a") },
                m_PrepackImgResFiles = new[] { Record("img_a", "img_a.bundle") },
                m_PrepackVideoFiles = new[] { Record("vid_a", "vid_a.mp4", new { m_VideoLength = 2.5, m_VideoWidth = 640, m_VideoHeight = 360 }) },
            }));
        }

        public static List<WebProductInfo> BundledProducts()
        {
            // Product 3 is the category that all four point to through m_CategoryID = 3; only the
            // demo product and product 4 use img_a as an icon.
            return new List<WebProductInfo>
            {
                Product(1, ProductInfoType.DemoProduct, 1, "img_a"), Product(2, ProductInfoType.Software),
                Product(3, ProductInfoType.ProductCategory), Product(4, ProductInfoType.Product, 1, "img_a"),
            };
        }

        public static WebProductInfo Product(int id, ProductInfoType type, int ver = 1, string icon = "")
        {
            // The display index equals the id, and every product lists tar_a as its only target.
            return new WebProductInfo
            {
                m_ID = id, m_Name = "product " + id, m_Desc = "", m_Type = type, m_CategoryID = 3, m_DisplayIndex = id,
                m_Ver = ver, m_VerDesc = "v" + ver, m_IconResID = icon, m_TargetAssets = new List<string> { "tar_a" },
            };
        }

        public static string TargetBundle(string prefab, int minScripts)
        {
            // A bundle here is JSON text: a PackInfo object plus an empty object keyed by the main
            // prefab name.
            return new JObject
            {
                ["PackInfo"] = JObject.FromObject(new { m_MainPrefabName = prefab, m_DependentModelID = new[] { "mod_a", "mod_b" }, m_DependentDatasetID = new[] { "dset_b" }, m_MinScriptsVersion = minScripts }),
                [prefab] = new JObject(),
            }.ToString();
        }

        public static string ModelBundle(string prefab, int minScripts)
        {
            return new JObject
            {
                ["PackInfo"] = JObject.FromObject(new { m_MainPrefabName = prefab, m_DependentVideoID = new[] { "vid_b" }, m_MinScriptsVersion = minScripts }),
                [prefab] = new JObject(),
            }.ToString();
        }

        public static string ImageBundle(params string[] sprites)
        {
            // ImageBundle("icon_a") yields {"PackInfo":{"m_Sprites":[{"name":"icon_a"}]}}.
            return new JObject { ["PackInfo"] = new JObject { ["m_Sprites"] = new JArray(Array.ConvertAll(sprites, s => new JObject { ["name"] = s })) } }.ToString();
        }

        public static byte[] DatasetPackage(string dat, string xml)
        {
            // The layout is the dat length and xml length as 4-byte ints in host byte order, then
            // dat bytes, then xml bytes; "ab" and "c" on little-endian give
            // 2,0,0,0,1,0,0,0,'a','b','c', eleven bytes.
            byte[] d = Encoding.UTF8.GetBytes(dat);
            byte[] x = Encoding.UTF8.GetBytes(xml);
            MemoryStream package = new MemoryStream();
            package.Write(BitConverter.GetBytes(d.Length));
            package.Write(BitConverter.GetBytes(x.Length));
            package.Write(d);
            package.Write(x);
            return package.ToArray();
        }

        public ResourceManager Start()
        {
            // Manager must be set by Start before Play, Update or Download use it.
            Manager = new GameObject("host").AddComponent<ResourceManager>();
            return Manager;
        }

        public void Play(IEnumerator routine)
        {
            Manager.StartCoroutine(routine);
            // Play has no completion signal, so results are read from the callbacks after
            // PlayFrames returns.
            MonoBehaviour.PlayFrames(20000);
        }

        /// <summary>
        /// A file in the server folder, served over file:// or, given a TestServer, over HTTP.
        /// </summary>
        public WebFileInfo ServerFile(string id, ResourceType type, byte[] data, int ver = 1, string extra = "", TestServer http = null)
        {
            // The version is in the name, so tar_a at version 2 becomes tar_a_2.bin and does not
            // overwrite version 1.
            string name = id + "_" + ver + ".bin";
            File.WriteAllBytes(Server + "/" + name, data);
            if (http != null)
            {
                // The same name is the HTTP path, so http.Url + name resolves to these bytes.
                http.Files[name] = data;
            }
            return new WebFileInfo
            {
                m_ID = id, m_Type = (int)type, m_Ver = ver, m_Desc = "server " + id, m_VerDesc = "v" + ver, m_Extra = extra,
                m_FileURL = http != null ? http.Url + name : new Uri(Server + "/" + name).AbsoluteUri,
                m_FileSize = data.Length, m_FileCRC = Crc32.HashToUInt32(data),
            };
        }

        public WebFileInfo ServerFile(string id, ResourceType type, string content, int ver = 1, string extra = "", TestServer http = null)
        {
            // Text content is encoded as UTF-8 before it is written and hashed.
            return ServerFile(id, type, Encoding.UTF8.GetBytes(content), ver, extra, http);
        }

        /// <summary>
        /// Runs the start's update with the bundled products and returns "code id" per finish.
        /// </summary>
        public List<string> Update(params WebFileInfo[] files)
        {
            List<string> finished = new List<string>();
            // Entries are added in callback order as the code, a space and the id.
            Play(Manager.UpdateFromServer(BundledProducts(), new List<WebFileInfo>(files), (code, id) => finished.Add(code + " " + id)));
            return finished;
        }

        public List<string> Download(IDownloadInterf task)
        {
            List<string> finished = new List<string>();
            // Each download gets its own MyCRCClass instance.
            Play(task.StartDownload(Manager, new MyCRCClass(), (code, id) => finished.Add(code + " " + id)));
            return finished;
        }

        public void Dispose()
        {
            // The recursive delete removes the player, persistent and server folders together.
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 at a free port, serving Files; under "slow/" a file stalls for a
    /// second halfway.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener m_Listener = new HttpListener();
        /// <summary>
        /// Request tasks read this map on other threads; tests fill it through ServerFile.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly string Url;

        public TestServer()
        {
            // Binding port 0 lets the system choose a free port, which the listener then takes
            // over once the probe is stopped.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            m_Listener.Prefixes.Add(Url);
            m_Listener.Start();
            // Serve runs on the thread pool, so the constructor returns as soon as the listener is
            // started.
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // After Stop, GetContextAsync throws, and the catch ends the loop.
                    context = await m_Listener.GetContextAsync();
                }
                catch
                {
                    return;
                }
                // Each request is answered on its own task, so a stalled slow/ response does not
                // hold up other requests.
                _ = Task.Run(() => Answer(context));
            }
        }

        private async Task Answer(HttpListenerContext context)
        {
            try
            {
                // A path like "slow/x_1.bin" sets slow and is looked up as "x_1.bin".
                string name = context.Request.Url.AbsolutePath.TrimStart('/');
                bool slow = name.StartsWith("slow/");
                if (Files.TryGetValue(slow ? name.Substring(5) : name, out byte[] data))
                {
                    // The full length is declared before any bytes are sent; a 5-byte file goes
                    // out as 2 bytes and then 3.
                    context.Response.ContentLength64 = data.Length;
                    await context.Response.OutputStream.WriteAsync(data, 0, data.Length / 2);
                    if (slow)
                    {
                        // Flushing pushes the first half to the client before the one-second
                        // stall, so a partial download can be observed.
                        await context.Response.OutputStream.FlushAsync();
                        await Task.Delay(1000);
                    }
                    await context.Response.OutputStream.WriteAsync(data, data.Length / 2, data.Length - data.Length / 2);
                }
                else
                {
                    // Unknown names get a 404 with an empty body.
                    context.Response.StatusCode = 404;
                }
                // Close completes the response; any error on a dropped connection is swallowed by
                // the empty catch.
                context.Response.Close();
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            // Stopping the listener makes the pending GetContextAsync fail, which ends Serve.
            m_Listener.Stop();
        }
    }
}
