/*
 * Checks how catalogued resources turn into scene objects and load parameters. It covers a
 * target's main prefab being instantiated, image package sprites going to child SpriteRenderers
 * whose names match, and the load type and paths picked from store type and Application.platform.
 * Tests set Application.platform to Android to take the other loading branch, and the Start of a
 * TestHost is needed first so the managers and bundled entries exist.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

namespace ResourceManager.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void TheMainPrefabOfBundledAndDownloadedTargetsIsInstantiated()
        {
            using TestHost host = new TestHost();
            ResourceManager rm = host.Start();
            // tar_c stores successfully but names a main prefab, Ghost, that its package does not
            // hold, so instantiating it yields nothing.
            host.Update(host.ServerFile("tar_b", ResourceType.TargetBundle, TestHost.TargetBundle("TargetB", 1)),
                host.ServerFile("tar_c", ResourceType.TargetBundle, "{\"PackInfo\":{\"m_MainPrefabName\":\"Ghost\"}}"));
            TargetAssetBundleInfoManager targets = rm.m_TargetAssetBundleInfoManager;
            // Instantiated copies carry Unity's "(Clone)" suffix on the prefab name.
            Assert.Equal("TargetA(Clone)", Instantiate(host, targets.GetTargetAssetInfo("tar_a")));
            Assert.Equal("TargetB(Clone)", Instantiate(host, targets.GetTargetAssetInfo("tar_b")));
            Assert.Null(Instantiate(host, targets.GetTargetAssetInfo("tar_c")));

            Application.platform = RuntimePlatform.Android;
            Assert.Equal("TargetA(Clone)", Instantiate(host, targets.GetTargetAssetInfo("tar_a")));
            // Deleting the bundled file at FilePath makes Android instantiation fail, so on
            // Android that file is what gets loaded.
            File.Delete(targets.GetTargetAssetInfo("tar_a").FilePath);
            Assert.Null(Instantiate(host, targets.GetTargetAssetInfo("tar_a")));
            Application.platform = RuntimePlatform.LinuxPlayer;
            // With the file gone, switching back to LinuxPlayer also yields null.
            Assert.Null(Instantiate(host, targets.GetTargetAssetInfo("tar_a")));
        }

        /// <summary>
        /// Plays the instantiation coroutine to completion and returns the new object's name, or
        /// null when no object was produced.
        /// </summary>
        private static string Instantiate(TestHost host, TargetAssetBundleInfo info)
        {
            AssetLoadResultClass result = new AssetLoadResultClass();
            host.Play(info.InstantiateAssetsInstant(host.Manager, result));
            return result.m_GameObj?.name;
        }

        /// <summary>
        /// Creates a named child of container with a SpriteRenderer. The name is what a sprite is
        /// matched against.
        /// </summary>
        private static SpriteRenderer Widget(GameObject container, string name)
        {
            GameObject widget = new GameObject(name);
            widget.transform.SetParent(container.transform);
            return widget.AddComponent<SpriteRenderer>();
        }

        [Fact]
        public void CachedImagePackagesGiveTheirSpritesToTheWidgets()
        {
            using TestHost host = new TestHost();
            ResourceManager rm = host.Start();
            host.Update(host.ServerFile("img_b", ResourceType.ImageRes, TestHost.ImageBundle("icon_b", "banner_b")));
            GameObject container = new GameObject("panel");
            SpriteRenderer iconA = Widget(container, "icon_a");
            // banner_b is a grandchild of the panel, so the sprite lookup has to reach nested
            // children.
            SpriteRenderer banner = Widget(Widget(container, "group").gameObject, "banner_b");
            SpriteRenderer other = Widget(container, "other");
            // m_ResID lists three ids separated by semicolons. img_x is not catalogued. m_PrefabID
            // 5 is the owner used for reference counting.
            ImageAssetCacheClass cache = new ImageAssetCacheClass { m_ResID = "img_a;img_b;img_x", m_PrefabID = 5 };

            host.Play(rm.m_ImageResInfoManager.CheckImageCache(rm, cache, container));
            // The missing img_x does not stop the cache from reaching state 1 once the other two
            // packages are applied.
            Assert.Equal(1, cache.m_ResStat);
            Assert.Equal("icon_a", iconA.sprite.name);
            Assert.Equal("banner_b", banner.sprite.name);
            // A widget whose name matches no sprite is left without one.
            Assert.Null(other.sprite);
            // After CheckImageCache, AddRef for img_b and prefab 5 returns 0, unlike the 1
            // returned in the next test after CarryImagePkgs.
            Assert.Equal(0, rm.m_ImageResInfoManager.AddRef("img_b", 5));
        }

        [Fact]
        public void ImageCachingSkipsMissingPackagesAndCachesLoaded()
        {
            using TestHost host = new TestHost();
            ResourceManager rm = host.Start();
            GameObject container = new GameObject("panel");
            SpriteRenderer icon = Widget(container, "icon_a");
            ImageAssetCacheClass missing = new ImageAssetCacheClass { m_ResID = "img_x", m_PrefabID = 5 };
            host.Play(rm.m_ImageResInfoManager.CheckImageCache(rm, missing, container));
            // With only a missing package listed, the cache stays at state 0 and no sprite is
            // assigned.
            Assert.Equal(0, missing.m_ResStat);
            Assert.Null(icon.sprite);

            // This cache entry is already marked loaded before it is passed to CarryImagePkgs.
            ImageAssetCacheClass loaded = new ImageAssetCacheClass { m_ResStat = 1, m_ResID = "img_a", m_PrefabID = 6 };
            host.Play(rm.m_ImageResInfoManager.CarryImagePkgs(new List<ImageAssetCacheClass> { loaded }, rm));
            Assert.Equal(1, rm.m_ImageResInfoManager.AddRef("img_a", 6));

            Application.platform = RuntimePlatform.Android;
            ImageAssetLoadResult result = new ImageAssetLoadResult();
            // On Android the bundled img_a loads through LoadResource, and its first sprite is
            // icon_a.
            host.Play(rm.m_ImageResInfoManager.GetImgInfo("img_a").LoadResource(rm, result));
            Application.platform = RuntimePlatform.LinuxPlayer;
            Assert.Equal("icon_a", result.m_ImgPak.m_Sprites[0].name);
        }

        [Fact]
        public void LoadParametersAndPathsFollowTheStoreTypeAndPlatform()
        {
            using TestHost host = new TestHost();
            ResourceManager rm = host.Start();
            host.Update(host.ServerFile("mod_b", ResourceType.ModelBundle, TestHost.ModelBundle("ModelB", 1)),
                host.ServerFile("dset_b", ResourceType.DatasetPak, TestHost.DatasetPackage("d", "x")),
                host.ServerFile("vid_b", ResourceType.VideoRes, "video b", 1, TestHost.VideoExtra));
            ModelAssetBundleInfo bundled = rm.m_ModelAssetBundleInfoManager.GetModelAssetInfo("mod_a");
            ModelAssetBundleInfo downloaded = rm.m_ModelAssetBundleInfoManager.GetModelAssetInfo("mod_b");
            string sa = Application.streamingAssetsPath;

            // The bundled model on the default platform uses load type 2 and an absolute path
            // under streamingAssetsPath.
            Assert.Equal(2, bundled.LoadParmas.m_LoadType);
            Assert.Equal(sa + "/Data/ModelRes/mod_a.bundle", bundled.LoadParmas.m_ABName);
            Assert.Equal("ModelA", bundled.LoadParmas.m_PrefabName);
            // A bundled dataset's load URL is its id, while a downloaded one's is the path of its
            // split XML file.
            Assert.Equal("dset_a", rm.m_DatasetInfoManager.GetDatasetInfo("dset_a").DatasetLoadURL);
            Assert.Equal(rm.m_DatasetInfoManager.GetDatasetInfo("dset_b").XmlFilePath, rm.m_DatasetInfoManager.GetDatasetInfo("dset_b").DatasetLoadURL);
            Assert.Equal(sa + "/Data/VideoRes/vid_a.mp4", rm.m_VideoAssetFileInfoManager.GetVideoAssetInfo("vid_a").VideoPath);

            Application.platform = RuntimePlatform.Android;
            // On Android the bundled model switches to load type 3. The downloaded one keeps type
            // 2, with its path under persistent ModelRes.
            Assert.Equal(3, bundled.LoadParmas.m_LoadType);
            Assert.Equal(2, downloaded.LoadParmas.m_LoadType);
            Assert.Equal(TestHost.Persistent("ModelRes/") + downloaded.m_FILEPATH, downloaded.LoadParmas.m_ABName);
            // The bundled video path on Android is relative, without the streamingAssetsPath
            // prefix, while the downloaded video uses its persistent path.
            Assert.Equal("Data/VideoRes/vid_a.mp4", rm.m_VideoAssetFileInfoManager.GetVideoAssetInfo("vid_a").VideoPath);
            VideoAssetFileInfo video = rm.m_VideoAssetFileInfoManager.GetVideoAssetInfo("vid_b");
            Assert.Equal(TestHost.Persistent("VideoRes/") + video.m_FILEPATH, video.VideoPath);
        }
    }
}
