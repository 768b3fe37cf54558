/*
 * Checks start-up. The first Start seeds every catalogue from the bundled list, and the copy
 * coroutines put the bundled files into persistent storage. Later starts rebuild the catalogues
 * from the saved index files, falling back to the bundled list when an index is unreadable or
 * gone. A last test covers the two-pass use of SerializeString: size the buffer, then fill it.
 */
using System.IO;
using Xunit;

namespace ResourceManager.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartSeedsEveryCatalogueAndASecondStartRestoresThemFromTheIndex()
        {
            using TestHost host = new TestHost();
            ResourceManager rm = host.Start();
            // Start publishes the manager through the static inst.
            Assert.Same(rm, ResourceManager.inst);
            // Each manager's copy coroutine is played to completion. Afterwards the dataset and
            // video files exist under the persistent folders.
            host.Play(rm.m_TargetAssetBundleInfoManager.CopyAllStreamingAssetsRes(rm));
            host.Play(rm.m_ModelAssetBundleInfoManager.CopyAllStreamingAssetsRes(rm));
            host.Play(rm.m_DatasetInfoManager.CopyAllStreamingAssetsRes(rm));
            host.Play(rm.m_ImageResInfoManager.CopyAllStreamingAssetsRes(rm));
            host.Play(rm.m_VideoAssetFileInfoManager.CopyAllStreamingAssetsRes(rm));
            Assert.Equal("dat a", File.ReadAllText(TestHost.Persistent("Dataset/dset_a.dat")));
            Assert.True(File.Exists(TestHost.Persistent("VideoRes/vid_a.mp4")));

            // An empty bundled list shows that the second start reads the index files.
            TestHost.WritePrepack(new object[0], new object[0]);
            rm = host.Start();
            Assert.Equal(ProductInfoType.Product, rm.m_ProductInfoManager.GetProduct(4).m_Type);
            Assert.Equal(1, rm.m_ProductInfoManager.GetProduct(2).m_UserRequest);
            TargetAssetBundleInfo target = rm.m_TargetAssetBundleInfoManager.GetTargetAssetInfo("tar_a");
            // After the copy the bundled target is stored as type 2, and its dependencies come
            // from the index.
            Assert.Equal(2, target.m_STORETYPE);
            Assert.Equal(new[] { "mod_a" }, target.m_DependentModelAssets);
            Assert.Equal(new[] { "dset_a" }, target.m_DependentDataset);
            Assert.Equal(100, target.m_MinScriptsVersion);
            Assert.Equal("ModelA", rm.m_ModelAssetBundleInfoManager.GetModelAssetInfo("mod_a").m_MainPrefabName);
            Assert.Equal(2, rm.m_DatasetInfoManager.GetDatasetInfo("dset_a").m_STORETYPE);
            Assert.Equal(2, rm.m_ImageResInfoManager.GetImgResInfo("img_a").m_STORETYPE);
            Assert.Equal(640, rm.m_VideoAssetFileInfoManager.GetVideoAssetInfo("vid_a").m_VideoWidth);
        }

        [Fact]
        public void ACorruptOrMissingIndexFallsBackToTheBundledList()
        {
            using TestHost host = new TestHost();
            ResourceManager rm = host.Start();
            host.Play(rm.m_TargetAssetBundleInfoManager.CopyAllStreamingAssetsRes(rm));
            host.Play(rm.m_ModelAssetBundleInfoManager.CopyAllStreamingAssetsRes(rm));
            host.Play(rm.m_ImageResInfoManager.CopyAllStreamingAssetsRes(rm));
            host.Play(rm.m_VideoAssetFileInfoManager.CopyAllStreamingAssetsRes(rm));

            // Three indexes are damaged in different ways: a one-byte target index, a deleted
            // model index, and an image index holding only a ushort 3. The video index is left
            // intact.
            File.WriteAllBytes(TargetAssetBundleInfoManager.GetLocalInfoPath(), new byte[] { 1 });
            File.Delete(ModelAssetBundleInfoManager.GetLocalInfoPath());
            SecureFileWriter writer = new SecureFileWriter();
            writer.CreateFile(ImageResInfoManager.GetLocalInfoPath());
            writer.Write(System.BitConverter.GetBytes((ushort)3), 2);
            writer.SaveFile();
            rm = host.Start();
            // The damaged indexes fall back to bundled entries with store type 0, while the intact
            // video index keeps type 2.
            Assert.Equal(0, rm.m_TargetAssetBundleInfoManager.GetTargetAssetInfo("tar_a").m_STORETYPE);
            Assert.Equal(0, rm.m_ModelAssetBundleInfoManager.GetModelAssetInfo("mod_a").m_STORETYPE);
            Assert.Equal(0, rm.m_ImageResInfoManager.GetImgResInfo("img_a").m_STORETYPE);
            Assert.Equal(2, rm.m_VideoAssetFileInfoManager.GetVideoAssetInfo("vid_a").m_STORETYPE);
        }

        [Fact]
        public void AStringFillsABufferSizedByAFirstRun()
        {
            int size = 0;
            // Running with an empty buffer and size 0 only advances size to the byte count the
            // string needs.
            ResourceHelperClass.SerializeString("tar_a", new byte[0], ref size);
            byte[] buffer = new byte[size];
            int index = 0;
            ResourceHelperClass.SerializeString("tar_a", buffer, ref index);
            // The index is reset so reading starts at the first written byte.
            index = 0;
            Assert.Equal("tar_a", ResourceHelperClass.DeSerializeString(buffer, ref index, out int result));
        }
    }
}
