// Stand-in for Unity: asset bundles and Resources in their plainest form. A bundle file is JSON,
// an object mapping each asset's name to its serialized fields.
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// This is always true in this stub, so a wait on a load never spans a frame. In Unity,
        /// isDone stays false until the operation finishes.
        /// </summary>
        public bool isDone { get { return true; } }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        internal AssetBundleCreateRequest(AssetBundle bundle)
        {
            assetBundle = bundle;
        }

        public AssetBundle assetBundle { get; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        internal AssetBundleRequest(Object loaded)
        {
            asset = loaded;
        }

        public Object asset { get; }
    }

    public class AssetBundle : Object
    {
        private static readonly JsonSerializer s_Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor
        });
        private JObject m_Assets;

        /// <summary>
        /// Null for data that is not such a bundle.
        /// </summary>
        internal static AssetBundle FromBytes(byte[] data)
        {
            try
            {
                if (JToken.Parse(Encoding.UTF8.GetString(data)) is JObject assets)
                {
                    return new AssetBundle { m_Assets = assets };
                }
            }
            catch (JsonException)
            {
            }
            return null;
        }

        /// <summary>
        /// A GameObject of that name, or a ScriptableObject filled from the fields, or null.
        /// </summary>
        internal static Object ReadAsset(JToken fields, string name, Type type)
        {
            if (fields == null)
            {
                return null;
            }
            if (type == typeof(GameObject))
            {
                // This gives a bare GameObject with that name and only a Transform, unlike Unity,
                // which loads the stored prefab with its components.
                return new GameObject(name);
            }
            if (!typeof(ScriptableObject).IsAssignableFrom(type))
            {
                return null;
            }
            try
            {
                Object asset = (Object)fields.ToObject(type, s_Serializer);
                asset.name = name;
                return asset;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public static AssetBundle LoadFromFile(string path)
        {
            return File.Exists(path) ? FromBytes(File.ReadAllBytes(path)) : null;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            return new AssetBundleCreateRequest(LoadFromFile(path));
        }

        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary)
        {
            return new AssetBundleCreateRequest(FromBytes(binary));
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return (T)ReadAsset(m_Assets?[name], name, typeof(T));
        }

        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object
        {
            return new AssetBundleRequest(LoadAsset<T>(name));
        }

        /// <summary>
        /// The argument is ignored here. In Unity, true also destroys the objects loaded from the
        /// bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            m_Assets = null;
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Reads dataPath/Resources/name.json as an asset of that name.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            string file = Application.dataPath + "/Resources/" + path + ".json";
            if (!File.Exists(file))
            {
                return null;
            }
            return (T)AssetBundle.ReadAsset(JToken.Parse(File.ReadAllText(file)), path, typeof(T));
        }
    }
}
