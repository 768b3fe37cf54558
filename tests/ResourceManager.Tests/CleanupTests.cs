/*
 * Tests the cleanup and reference counting of the five file catalogues, and the model pack list.
 * Each test builds a TestHost, disposed when the test ends, and starts a ResourceManager from it.
 * It drives each coroutine to its end with host.Play, downloads server files with host.Update,
 * then checks which files remain in the persistent folders. A second host.Start() is used to check
 * what a freshly started manager reloads, which shows whether a removal was saved and not only
 * made in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AssetBundles;
using Xunit;

namespace ResourceManager.Tests
{
    public class CleanupTests
    {
        [Fact]
        public void ClearNoUseFilesDeletesUnreferencedDownloadsAndStrayFiles()
        {
            using TestHost host = new TestHost();
            ResourceManager rm = host.Start();
            host.Play(rm.m_TargetAssetBundleInfoManager.CopyAllStreamingAssetsRes(rm));
            host.Update(host.ServerFile("tar_b", ResourceType.TargetBundle, TestHost.TargetBundle("TargetB", 1)),
                host.ServerFile("tar_c", ResourceType.TargetBundle, TestHost.TargetBundle("TargetC", 1)));
            string unused = rm.m_TargetAssetBundleInfoManager.GetTargetAssetInfo("tar_b").FilePath;
            // Product 7 now references tar_c, so tar_c counts as in use. tar_b gets no reference.
            Assert.Equal(1, rm.m_TargetAssetBundleInfoManager.AddRef("tar_c", 7));
            // This file belongs to no record, so the cleanup must treat it as stray.
            File.WriteAllText(TestHost.Persistent("TargetAsset/stray.bundle"), "stray");

            FileOpResultClass result = new FileOpResultClass();
            host.Play(rm.m_TargetAssetBundleInfoManager.ClearNoUseFiles(rm, result));
            // Every ClearNoUseFiles call in these tests is expected to report 2.
            Assert.Equal(2, result.m_Result);
            Assert.False(File.Exists(unused));
            Assert.False(File.Exists(TestHost.Persistent("TargetAsset/stray.bundle")));
            // The new manager reloads from disk, so this checks that tar_b's removal was saved.
            TargetAssetBundleInfoManager targets = host.Start().m_TargetAssetBundleInfoManager;
            Assert.Null(targets.GetTargetAssetInfo("tar_b"));
            Assert.True(File.Exists(targets.GetTargetAssetInfo("tar_c").FilePath));
            Assert.True(File.Exists(targets.GetTargetAssetInfo("tar_a").FilePath));
        }

        [Fact]
        public void TheOtherCataloguesCleanUpTheirOwnFolders()
        {
            using TestHost host = new TestHost();
            ResourceManager rm = host.Start();
            // The two models are built with 1 and 10203, so mod_c's number is above this version.
            // The test then expects an error naming v.1.2.3 or newer.
            rm.ScriptsVersion = 10000;
            // This is the bundled pack list, with three packs. After the cleanup the saved list is
            // expected to keep mod_a and mod_c and drop the unreferenced mod_b.
            TestHost.Write(UnityEngine.Application.streamingAssetsPath + "/Data/ModelAssetBundleMan.ids",
                "<ModelAssetBundleMan><Pack ID=\"mod_a\"/><Pack ID=\"mod_b\"/><Pack ID=\"mod_c\"/></ModelAssetBundleMan>");
            host.Play(rm.m_DatasetInfoManager.CopyAllStreamingAssetsRes(rm));
            host.Update(host.ServerFile("mod_b", ResourceType.ModelBundle, TestHost.ModelBundle("ModelB", 1)),
                host.ServerFile("mod_c", ResourceType.ModelBundle, TestHost.ModelBundle("ModelC", 10203)),
                host.ServerFile("dset_b", ResourceType.DatasetPak, TestHost.DatasetPackage("d", "x")),
                host.ServerFile("img_b", ResourceType.ImageRes, TestHost.ImageBundle("b")),
                host.ServerFile("vid_b", ResourceType.VideoRes, "video b", 1, TestHost.VideoExtra));
            // Only mod_c gets a reference, so among the downloads mod_b is the one left unused.
            rm.m_ModelAssetBundleInfoManager.AddRef("mod_c", 1);
            foreach (string folder in new[] { "ModelRes", "Dataset", "ImageRes", "VideoRes" })
            {
                File.WriteAllText(TestHost.Persistent(folder + "/stray"), "stray");
            }

            StringWriter errors = new StringWriter();
            TextWriter stderr = Console.Error;
            // The Debug.LogError stub writes to Console.Error, so the error text is captured here.
            // The finally block restores stderr even if the play throws.
            Console.SetError(errors);
            FileOpResultClass result = new FileOpResultClass();
            try
            {
                host.Play(rm.m_ModelAssetBundleInfoManager.ClearNoUseFiles(rm, result));
            }
            finally
            {
                Console.SetError(stderr);
            }
            Assert.Equal(2, result.m_Result);
            Assert.Contains("(v.1.2.3 or newer)", errors.ToString());
            // RetriveModelResMan reads the list that DelModelABPack wrote to
            // persistentDataPath/Data/ModelAssetBundleMan.ids.
            Assert.Equal(new[] { "mod_a", "mod_c" }, ModelAssetBundleInfoManager.RetriveModelResMan().m_PackIDs);
            Assert.Null(host.Start().m_ModelAssetBundleInfoManager.GetModelAssetInfo("mod_b"));
            Assert.NotNull(rm.m_ModelAssetBundleInfoManager.GetModelAssetInfo("mod_c"));

            host.Play(rm.m_DatasetInfoManager.ClearNoUseFiles(rm, result));
            Assert.Equal(2, result.m_Result);
            // Only the bundled dset_a's two files remain. The downloaded dset_b and the stray file
            // are both removed.
            Assert.Equal(new[] { "dset_a.dat", "dset_a.xml" }, Array.ConvertAll(Directory.GetFiles(TestHost.Persistent("Dataset")), Path.GetFileName));
            host.Play(rm.m_ImageResInfoManager.ClearNoUseFiles(rm, result));
            Assert.Equal(2, result.m_Result);
            Assert.Null(rm.m_ImageResInfoManager.GetImgResInfo("img_b"));
            host.Play(rm.m_VideoAssetFileInfoManager.ClearNoUseFiles(rm, result));
            Assert.Equal(2, result.m_Result);
            Assert.Empty(Directory.GetFiles(TestHost.Persistent("VideoRes")));
            ResourceManager again = host.Start();
            Assert.Null(again.m_DatasetInfoManager.GetDatasetInfo("dset_b"));
            Assert.NotNull(again.m_DatasetInfoManager.GetDatasetInfo("dset_a"));
            Assert.Null(again.m_VideoAssetFileInfoManager.GetVideoAssetInfo("vid_b"));
            Assert.NotNull(again.m_VideoAssetFileInfoManager.GetVideoAssetInfo("vid_a"));
        }

        [Fact]
        public void ReferencesAreCountedPerProduct()
        {
            using TestHost host = new TestHost();
            ResourceManager rm = host.Start();
            // DecRef is passed twice: the delegate type picks the (string, int) overload for
            // decRef and the (int) overload for decAll.
            CheckRefs("tar_a", rm.m_TargetAssetBundleInfoManager.AddRef, rm.m_TargetAssetBundleInfoManager.DecRef, rm.m_TargetAssetBundleInfoManager.DecRef, rm.m_TargetAssetBundleInfoManager.ClearRef);
            CheckRefs("mod_a", rm.m_ModelAssetBundleInfoManager.AddRef, rm.m_ModelAssetBundleInfoManager.DecRef, rm.m_ModelAssetBundleInfoManager.DecRef, rm.m_ModelAssetBundleInfoManager.ClearRef);
            CheckRefs("dset_a", rm.m_DatasetInfoManager.AddRef, rm.m_DatasetInfoManager.DecRef, rm.m_DatasetInfoManager.DecRef, rm.m_DatasetInfoManager.ClearRef);
            CheckRefs("img_a", rm.m_ImageResInfoManager.AddRef, rm.m_ImageResInfoManager.DecRef, rm.m_ImageResInfoManager.DecRef, rm.m_ImageResInfoManager.ClearRef);
            CheckRefs("vid_a", rm.m_VideoAssetFileInfoManager.AddRef, rm.m_VideoAssetFileInfoManager.DecRef, rm.m_VideoAssetFileInfoManager.DecRef, rm.m_VideoAssetFileInfoManager.ClearRef);
        }

        /// <summary>
        /// Trace: the first AddRef by product 7 gives 1, a repeat by 7 gives 0, and an unknown ID
        /// gives -1. Product 8 gives 1 again. DecRef by 7 gives 1, then 0 once 7 no longer holds
        /// it. decAll(8) gives 1, then 0. After ClearRef, dropping product 9's reference gives 0,
        /// so all references were cleared.
        /// </summary>
        private static void CheckRefs(string id, Func<string, int, int> addRef, Func<string, int, int> decRef, Func<int, int> decAll, Action clearRef)
        {
            Assert.Equal(1, addRef(id, 7));
            Assert.Equal(0, addRef(id, 7));
            Assert.Equal(-1, addRef("unknown", 7));
            Assert.Equal(1, addRef(id, 8));
            Assert.Equal(1, decRef(id, 7));
            Assert.Equal(0, decRef(id, 7));
            Assert.Equal(-1, decRef("unknown", 7));
            Assert.Equal(1, decAll(8));
            Assert.Equal(0, decAll(8));
            addRef(id, 9);
            clearRef();
            Assert.Equal(0, decRef(id, 9));
        }

        [Fact]
        public void ClearWideFilesRemoveOnlyStrayFiles()
        {
            using TestHost host = new TestHost();
            ResourceManager rm = host.Start();
            host.Update(host.ServerFile("tar_b", ResourceType.TargetBundle, TestHost.TargetBundle("TargetB", 1)),
                host.ServerFile("mod_b", ResourceType.ModelBundle, TestHost.ModelBundle("ModelB", 1)),
                host.ServerFile("dset_b", ResourceType.DatasetPak, TestHost.DatasetPackage("d", "x")),
                host.ServerFile("img_b", ResourceType.ImageRes, TestHost.ImageBundle("b")),
                host.ServerFile("vid_b", ResourceType.VideoRes, "video b", 1, TestHost.VideoExtra));
            FileOpResultClass result = new FileOpResultClass();
            // ModelRes is listed twice because both ClearWideFiles and ClearWideStoreTypeFiles of
            // the model catalogue sweep it.
            string[] folders = { "TargetAsset", "ModelRes", "ModelRes", "Dataset", "ImageRes", "VideoRes" };
            // The sweeps are stepped one at a time, in the same order as folders.
            IEnumerator<System.Collections.IEnumerator> sweeps = new List<System.Collections.IEnumerator>
            {
                rm.m_TargetAssetBundleInfoManager.ClearWideFiles(rm, result), rm.m_ModelAssetBundleInfoManager.ClearWideFiles(rm, result),
                rm.m_ModelAssetBundleInfoManager.ClearWideStoreTypeFiles(rm, result), rm.m_DatasetInfoManager.ClearWideFiles(rm, result),
                rm.m_ImageResInfoManager.ClearWideFiles(rm, result), rm.m_VideoAssetFileInfoManager.ClearWideFiles(rm, result),
            }.GetEnumerator();
            foreach (string folder in folders)
            {
                File.WriteAllText(TestHost.Persistent(folder + "/stray"), "stray");
                // This counts the files that were there before the stray one was written. After
                // the sweep exactly that many must remain, so only the stray file goes.
                int kept = Directory.GetFiles(TestHost.Persistent(folder)).Length - 1;
                sweeps.MoveNext();
                host.Play(sweeps.Current);
                Assert.Equal(1, result.m_Result);
                Assert.Equal(kept, Directory.GetFiles(TestHost.Persistent(folder)).Length);
            }
            // The downloaded files that records point to must outlive the sweeps.
            Assert.True(File.Exists(rm.m_DatasetInfoManager.GetDatasetInfo("dset_b").XmlFilePath));
            Assert.True(File.Exists(rm.m_ModelAssetBundleInfoManager.GetModelAssetInfo("mod_b").FilePath));

            // Product 3 now references img_a. The test then expects ClearWideAssets to return
            // false, drop the unreferenced img_b, and leave ImageRes empty.
            Assert.Equal(1, rm.m_ImageResInfoManager.AddRef("img_a", 3));
            Assert.False(rm.m_ImageResInfoManager.ClearWideAssets());
            Assert.Null(rm.m_ImageResInfoManager.GetImgInfo("img_b"));
            Assert.NotNull(rm.m_ImageResInfoManager.GetImgInfo("img_a"));
            Assert.Empty(Directory.GetFiles(TestHost.Persistent("ImageRes")));
        }

        [Fact]
        public void TheModelPackListAndPackTableSteerTheModelCatalogue()
        {
            using TestHost host = new TestHost();
            // With neither list file present, the pack list is empty.
            Assert.Empty(ModelAssetBundleInfoManager.RetriveModelResMan().m_PackIDs);
            // With no persistent list, the bundled list under streamingAssets is read.
            TestHost.Write(UnityEngine.Application.streamingAssetsPath + "/Data/ModelAssetBundleMan.ids",
                "<ModelAssetBundleMan><Pack ID=\"mod_a\"/><Pack ID=\"mod_x\"/></ModelAssetBundleMan>");
            ModelResMan packs = ModelAssetBundleInfoManager.RetriveModelResMan();
            Assert.Equal(new[] { "mod_a", "mod_x" }, packs.m_PackIDs);
            // Once a list exists under the persistent folder, it is read instead of the bundled
            // one.
            TestHost.Write(TestHost.Persistent("ModelAssetBundleMan.ids"), "<ModelAssetBundleMan><Pack ID=\"mod_y\"/></ModelAssetBundleMan>");
            Assert.Equal(new[] { "mod_y" }, ModelAssetBundleInfoManager.RetriveModelResMan().m_PackIDs);

            // Only ModelA is a key of this table.
            Dictionary<string, ModelAssetBundlePackageInfo> table = new Dictionary<string, ModelAssetBundlePackageInfo> { { "ModelA", null } };
            ModelAssetBundleInfoManager models = ModelAssetBundleInfoManager.RetriveLocalModelAssetBundleInfo(new List<ModelAssetBundleInfo>
            {
                new ModelAssetBundleInfo("mod_a", "", 1, "", 0, "mod_a.bundle", "ModelA", null, 1),
                new ModelAssetBundleInfo("mod_x", "", 1, "", 0, "mod_x.bundle", "ModelX", null, 1),
            }, table);
            // Both packs are in the list and both offer version 2. Only mod_a, whose main prefab
            // name ModelA is in the table, is expected to take it, while mod_x keeps version 1.
            Assert.True(models.SyncPerPackData(new List<ModelAssetBundleInfo>
            {
                new ModelAssetBundleInfo("mod_a", "", 2, "", 0, "mod_a.bundle", "ModelA", null, 1),
                new ModelAssetBundleInfo("mod_x", "", 2, "", 0, "mod_x.bundle", "ModelX", null, 1),
            }, packs));
            Assert.Equal(2, models.GetModelAssetBundleInfo("mod_a").m_Ver);
            Assert.Equal(1, models.GetModelAssetBundleInfo("mod_x").m_Ver);
        }
    }
}
