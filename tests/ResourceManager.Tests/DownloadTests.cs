/*
 * Drives each resource manager's download tasks end to end and checks what a fresh start reads
 * back afterwards. Each test builds a TestHost, gets a ResourceManager from Start, and describes a
 * served file with ServerFile. Some files are also served through a TestServer. The file is then
 * run through Update or Download, which return the "code id" reports the tasks raise. Passing
 * tests read the entry back through a second Start to show it was stored and indexed. Failing
 * tests alter the URL, size or CRC, or serve malformed packages, and check the reported code, the
 * Error state and what is left on disk.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityJsonInterface;
using WebCommu;
using Xunit;

namespace ResourceManager.Tests
{
    public class DownloadTests
    {
        [Fact]
        public void ANewerTargetBundleDownloadsOverHttpAndIsRegistered()
        {
            using TestHost host = new TestHost();
            using TestServer http = new TestServer();
            host.Start();
            // Version 2 is what lets GenTask accept this file: the GenTask test below shows the
            // default version being refused for a bundled id while version 2 is taken.
            WebFileInfo file = host.ServerFile("tar_a", ResourceType.TargetBundle, TestHost.TargetBundle("TargetB", 10203), 2, "", http);
            // Update returns one "code id" entry per file. 17 is the code every successful
            // download in these tests reports.
            Assert.Equal(new[] { "17 tar_a" }, host.Update(file));

            // Reading the entry through a new Start rather than the first manager shows the
            // download was written to the index and is not only held in memory.
            TargetAssetBundleInfo info = host.Start().m_TargetAssetBundleInfoManager.GetTargetAssetInfo("tar_a");
            Assert.Equal(2, info.m_Ver);
            // Downloaded entries carry store type 1. The start tests see 2 for bundled entries
            // after copying, and 0 after the fallback to the bundled list.
            Assert.Equal(1, info.m_STORETYPE);
            Assert.Equal("TargetB", info.m_MainPrefabName);
            // The dependency lists and the minimum scripts version are read out of the package
            // contents. 10203 is the value passed to TargetBundle above.
            Assert.Equal(new[] { "mod_a", "mod_b" }, info.m_DependentModelAssets);
            Assert.Equal(new[] { "dset_b" }, info.m_DependentDataset);
            Assert.Equal(10203, info.m_MinScriptsVersion);
            // The stored file holds exactly the served package text.
            Assert.Equal(TestHost.TargetBundle("TargetB", 10203), File.ReadAllText(info.FilePath));
        }

        [Fact]
        public void AModelBundleDownloadsThroughATempFileAndTheIndexIsSaved()
        {
            using TestHost host = new TestHost();
            host.Start();
            WebFileInfo file = host.ServerFile("mod_b", ResourceType.ModelBundle, TestHost.ModelBundle("ModelB", 300));
            Assert.Equal(new[] { "17 mod_b" }, host.Update(file));

            ModelAssetBundleInfo info = host.Start().m_ModelAssetBundleInfoManager.GetModelAssetInfo("mod_b");
            Assert.Equal(1, info.m_STORETYPE);
            Assert.Equal("ModelB", info.m_MainPrefabName);
            Assert.Equal(new[] { "vid_b" }, info.m_DependentVideoAssets);
            Assert.Equal(300, info.m_MinScriptsVersion);
            Assert.True(File.Exists(info.FilePath));
            // A successful model download leaves no *.tmp file behind in ModelRes.
            Assert.Empty(Directory.GetFiles(TestHost.Persistent("ModelRes"), "*.tmp"));
        }

        [Fact]
        public void ADatasetPackageDownloadsOverHttpAndIsSplitIntoDatAndXml()
        {
            using TestHost host = new TestHost();
            using TestServer http = new TestServer();
            host.Start();
            WebFileInfo file = host.ServerFile("dset_b", ResourceType.DatasetPak, TestHost.DatasetPackage("dat bytes", "<DataSet/>"), 1, "", http);
            Assert.Equal(new[] { "17 dset_b" }, host.Update(file));

            DatasetInfo info = host.Start().m_DatasetInfoManager.GetDatasetInfo("dset_b");
            Assert.Equal("dat bytes", File.ReadAllText(info.DatFilePath));
            Assert.Equal("<DataSet/>", File.ReadAllText(info.XmlFilePath));
            // Exactly two files in Dataset means only the split .dat and .xml remain, and the
            // package itself is not kept next to them.
            Assert.Equal(2, Directory.GetFiles(TestHost.Persistent("Dataset")).Length);
        }

        [Fact]
        public void AnImagePackageDownloadsAndIsRegistered()
        {
            using TestHost host = new TestHost();
            host.Start();
            WebFileInfo file = host.ServerFile("img_b", ResourceType.ImageRes, TestHost.ImageBundle("icon_b"));
            Assert.Equal(new[] { "17 img_b" }, host.Update(file));

            ImageResInfo info = host.Start().m_ImageResInfoManager.GetImgResInfo("img_b");
            Assert.Equal(1, info.m_STORETYPE);
            Assert.Equal(TestHost.ImageBundle("icon_b"), File.ReadAllText(info.FilePath));
        }

        [Fact]
        public void AVideoDownloadsOverHttpWithItsExtraParameters()
        {
            using TestHost host = new TestHost();
            using TestServer http = new TestServer();
            host.Start();
            // The extra-parameters string is parsed into the length and frame size checked below,
            // so a video entry needs it at GenTask time.
            WebFileInfo file = host.ServerFile("vid_a", ResourceType.VideoRes, "video a, version 2", 2, TestHost.VideoExtra, http);
            Assert.Equal(new[] { "17 vid_a" }, host.Update(file));

            VideoAssetFileInfo info = host.Start().m_VideoAssetFileInfoManager.GetVideoAssetInfo("vid_a");
            Assert.Equal(2, info.m_Ver);
            Assert.Equal(12.5f, info.m_VideoLength);
            Assert.Equal(1280, info.m_VideoWidth);
            Assert.Equal(720, info.m_VideoHeight);
            Assert.Equal("video a, version 2", File.ReadAllText(info.FilePath));
        }

        /// <summary>
        /// Only the state is wanted here. Progress is passed by ref because GetTaskStat requires
        /// it, and its value is discarded.
        /// </summary>
        private static DownloadTaskStat Stat(IDownloadInterf task)
        {
            float progress = -1;
            return task.GetTaskStat(ref progress);
        }

        /// <summary>
        /// Each of the five managers gets one broken file. The target and model URLs point at
        /// absent files, the image and video sizes are off by one, and the dataset CRC is off by
        /// one.
        /// </summary>
        [Fact]
        public void AMissingFileOrAWrongSizeOrCrcFailsTheDownload()
        {
            using TestHost host = new TestHost();
            using TestServer http = new TestServer();
            ResourceManager rm = host.Start();
            WebFileInfo target = host.ServerFile("tar_b", ResourceType.TargetBundle, TestHost.TargetBundle("TargetB", 1));
            target.m_FileURL += ".missing";
            WebFileInfo model = host.ServerFile("mod_b", ResourceType.ModelBundle, TestHost.ModelBundle("ModelB", 1), 1, "", http);
            model.m_FileURL += ".missing";
            WebFileInfo image = host.ServerFile("img_b", ResourceType.ImageRes, TestHost.ImageBundle("b"));
            image.m_FileSize += 1;
            WebFileInfo dataset = host.ServerFile("dset_b", ResourceType.DatasetPak, TestHost.DatasetPackage("d", "x"));
            dataset.m_FileCRC += 1;
            WebFileInfo video = host.ServerFile("vid_b", ResourceType.VideoRes, "video b", 1, TestHost.VideoExtra);
            video.m_FileSize -= 1;

            IDownloadInterf[] tasks =
            {
                rm.m_TargetAssetBundleInfoManager.GenTask(target), rm.m_ModelAssetBundleInfoManager.GenTask(model),
                rm.m_ImageResInfoManager.GenTask(image), rm.m_DatasetInfoManager.GenTask(dataset),
                rm.m_VideoAssetFileInfoManager.GenTask(video, new JsonInterface()),
            };
            List<string> finished = new List<string>();
            foreach (IDownloadInterf task in tasks)
            {
                // Download runs one task to completion and returns the reports it raised.
                finished.AddRange(host.Download(task));
                Assert.Equal(DownloadTaskStat.Error, Stat(task));
            }
            // Both absent-URL cases report 2, whether fetched with or without the TestServer.
            // Every size or CRC mismatch reports 3, with one entry per task in list order.
            Assert.Equal(new[] { "2 tar_b", "2 mod_b", "3 img_b", "3 dset_b", "3 vid_b" }, finished);
            // A failed download registers nothing, even after a restart.
            Assert.Null(host.Start().m_TargetAssetBundleInfoManager.GetTargetAssetInfo("tar_b"));
        }

        [Fact]
        public void AnInvalidPackageFailsToStoreAndLeavesNoTempFile()
        {
            using TestHost host = new TestHost();
            ResourceManager rm = host.Start();
            IDownloadInterf[] tasks =
            {
                rm.m_TargetAssetBundleInfoManager.GenTask(host.ServerFile("tar_b", ResourceType.TargetBundle, "not a bundle")),
                rm.m_TargetAssetBundleInfoManager.GenTask(host.ServerFile("tar_c", ResourceType.TargetBundle, "{\"TargetC\":{}}")),
                rm.m_ModelAssetBundleInfoManager.GenTask(host.ServerFile("mod_b", ResourceType.ModelBundle, "not a bundle")),
                rm.m_ModelAssetBundleInfoManager.GenTask(host.ServerFile("mod_c", ResourceType.ModelBundle, "{\"ModelC\":{}}")),
                rm.m_DatasetInfoManager.GenTask(host.ServerFile("dset_b", ResourceType.DatasetPak, new byte[] { 4, 0, 0, 0, 9, 0, 0, 0, 1, 2 })),
            };
            foreach (IDownloadInterf task in tasks)
            {
                // Each rejected store reports 4 with the task's own id.
                Assert.Equal(new[] { "4 " + task.GetResID() }, host.Download(task));
                Assert.Equal(DownloadTaskStat.Error, Stat(task));
            }
            // The three folders are empty, so neither a partial package nor a temp file survives a
            // failed store.
            Assert.Empty(Directory.GetFiles(TestHost.Persistent("TargetAsset")));
            Assert.Empty(Directory.GetFiles(TestHost.Persistent("ModelRes")));
            Assert.Empty(Directory.GetFiles(TestHost.Persistent("Dataset")));
        }

        /// <summary>
        /// Every manager's GenErrorTask and a directly built ErrorDownloadTask behave alike:
        /// downloading reports 2 with the given id and ends in Error.
        /// </summary>
        [Fact]
        public void ErrorTasksReportANetFailure()
        {
            using TestHost host = new TestHost();
            ResourceManager rm = host.Start();
            IDownloadInterf[] tasks =
            {
                rm.m_TargetAssetBundleInfoManager.GenErrorTask("x"), rm.m_ModelAssetBundleInfoManager.GenErrorTask("x"),
                rm.m_DatasetInfoManager.GenErrorTask("x"), rm.m_ImageResInfoManager.GenErrorTask("x"),
                rm.m_VideoAssetFileInfoManager.GenErrorTask("x"), new ErrorDownloadTask("x"),
            };
            foreach (IDownloadInterf task in tasks)
            {
                Assert.Equal(new[] { "2 x" }, host.Download(task));
                Assert.Equal(DownloadTaskStat.Error, Stat(task));
            }
            // No error task is made for tar_a, an id already in the bundled catalogue, or for a
            // blank id.
            Assert.Null(rm.m_TargetAssetBundleInfoManager.GenErrorTask("tar_a"));
            Assert.Null(rm.m_VideoAssetFileInfoManager.GenErrorTask(" "));
        }

        [Fact]
        public void GenTaskRefusesBlankIdsOtherTypesEmptyFilesOldVersionsAndBadVideoExtras()
        {
            using TestHost host = new TestHost();
            ResourceManager rm = host.Start();
            JsonInterface json = new JsonInterface();
            // One case per refusal: a blank id, a model file offered to other managers, an empty
            // file, a default version that is not newer than the bundled dset_a, a zero video
            // width, and extras that are not JSON.
            WebFileInfo blank = host.ServerFile(" ", ResourceType.TargetBundle, "x");
            WebFileInfo model = host.ServerFile("mod_b", ResourceType.ModelBundle, "x");
            WebFileInfo empty = host.ServerFile("img_b", ResourceType.ImageRes, "");
            WebFileInfo sameVersion = host.ServerFile("dset_a", ResourceType.DatasetPak, "12345678");
            WebFileInfo badExtra = host.ServerFile("vid_b", ResourceType.VideoRes, "x", 1, "{\"VideoLength\":1,\"VideoWidth\":0,\"VideoHeight\":1}");
            WebFileInfo noExtra = host.ServerFile("vid_c", ResourceType.VideoRes, "x", 1, "not json");

            Assert.Null(rm.m_TargetAssetBundleInfoManager.GenTask(blank));
            Assert.Null(rm.m_TargetAssetBundleInfoManager.GenTask(model));
            Assert.Null(rm.m_DatasetInfoManager.GenTask(model));
            Assert.Null(rm.m_ImageResInfoManager.GenTask(model));
            Assert.Null(rm.m_ImageResInfoManager.GenTask(empty));
            Assert.Null(rm.m_DatasetInfoManager.GenTask(sameVersion));
            Assert.Null(rm.m_VideoAssetFileInfoManager.GenTask(badExtra, json));
            Assert.Null(rm.m_VideoAssetFileInfoManager.GenTask(noExtra, json));
            Assert.Null(rm.m_VideoAssetFileInfoManager.GenTask(model, json));
            // The same model file is accepted by the manager of its own type.
            Assert.NotNull(rm.m_ModelAssetBundleInfoManager.GenTask(model));
            // Stat is 0 before any accepted GenTask. The refused call for dset_a left it
            // unchanged.
            Assert.Equal(0, rm.m_DatasetInfoManager.GetDatasetInfo("dset_a").Stat);
            Assert.NotNull(rm.m_DatasetInfoManager.GenTask(host.ServerFile("dset_a", ResourceType.DatasetPak, "12345678", 2)));
            // Accepting a newer version changes the existing dset_a entry's Stat from 0 to 1 as a
            // side effect of GenTask, before any download.
            Assert.Equal(1, rm.m_DatasetInfoManager.GetDatasetInfo("dset_a").Stat);
        }

        [Fact]
        public void GetTaskStatFollowsATaskAndAbortDownloadStopsARunningOne()
        {
            using TestHost host = new TestHost();
            using TestServer http = new TestServer();
            ResourceManager rm = host.Start();
            WebFileInfo target = host.ServerFile("tar_b", ResourceType.TargetBundle, TestHost.TargetBundle("TargetB", 1), 1, "", http);
            // Inserting slow/ after the server URL makes the request go to the server's slow path.
            // This lets the coroutine catch the task in the Downloading state before it ends.
            target.m_FileURL = target.m_FileURL.Replace(http.Url, http.Url + "slow/");
            WebFileInfo model = host.ServerFile("mod_b", ResourceType.ModelBundle, TestHost.ModelBundle("ModelB", 1), 1, "", http);
            model.m_FileURL = model.m_FileURL.Replace(http.Url, http.Url + "slow/");
            IDownloadInterf[] slow = { rm.m_TargetAssetBundleInfoManager.GenTask(target), rm.m_ModelAssetBundleInfoManager.GenTask(model) };
            foreach (IDownloadInterf task in slow)
            {
                // A task that has not been started reports Pending.
                Assert.Equal(DownloadTaskStat.Pending, Stat(task));
                List<string> finished = new List<string>();
                List<DownloadTaskStat> seen = new List<DownloadTaskStat>();
                // The watcher coroutine is started on rm before the download is played, so it runs
                // alongside the transfer and can abort it mid-way.
                rm.StartCoroutine(AbortWhenDownloading(task, seen));
                host.Play(task.StartDownload(rm, new MyCRCClass(), (code, id) => finished.Add(code + " " + id)));
                // The watcher saw Downloading exactly once. The abort made the task report 2 and
                // end in Error, the same as a failed fetch.
                Assert.Equal(new[] { DownloadTaskStat.Downloading }, seen);
                Assert.Equal(new[] { "2 " + task.GetResID() }, finished);
                Assert.Equal(DownloadTaskStat.Error, Stat(task));
            }

            IDownloadInterf done = rm.m_ImageResInfoManager.GenTask(host.ServerFile("img_b", ResourceType.ImageRes, TestHost.ImageBundle("b")));
            host.Download(done);
            float progress = 0;
            // A finished task reports Finishied and sets progress to 1.0.
            Assert.Equal(DownloadTaskStat.Finishied, done.GetTaskStat(ref progress));
            Assert.Equal(1.0f, progress);
            // Downloading an already finished task again reports 17 with an empty id.
            Assert.Equal(new[] { "17 " }, host.Download(done));
        }

        /// <summary>
        /// Polls once per frame until the task is downloading. It then checks that progress is
        /// still below 0.9 and expects AbortDownload to return 1.
        /// </summary>
        private static IEnumerator AbortWhenDownloading(IDownloadInterf task, List<DownloadTaskStat> seen)
        {
            float progress = -1;
            while (task.GetTaskStat(ref progress) != DownloadTaskStat.Downloading)
            {
                yield return null;
            }
            seen.Add(DownloadTaskStat.Downloading);
            Assert.InRange(progress, 0.0f, 0.9f);
            Assert.Equal(1, task.AbortDownload());
        }
    }
}
