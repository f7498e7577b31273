using System.Security.Cryptography;
using Torvabex.Client.Cloud.DeceptorSettings;
using Torvabex.Client.DB.Persistence;
using Torvabex.Client.Scans.Deceptors;
using Torvabex.Client.Scans.FileCleanUp.Directories;
using Torvabex.Client.Scans.Helpers;
using Torvabex.Client.Scans.Model;
using Torvabex.Client.Scans.Model.Deceptors;
using Torvabex.Client.Scans.Model.Software;
using Torvabex.Client.Scans.Software;
using Xunit;

namespace Security.Tests.Scans
{
    public class ScansTests : IDisposable
    {
        // Lower case on purpose: the scans lower-case paths (written for the Windows file system) before reading files.
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "scans-" + Guid.NewGuid().ToString("N"));

        public ScansTests()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "apps"));
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private string MakeFile(string relativePath, string content, double ageDays = 2)
        {
            string path = Path.Combine(_dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            File.SetCreationTimeUtc(path, DateTime.UtcNow.AddDays(-ageDays));
            return path;
        }

        private SoftwareScanResults QuickScan(IDBPersist db)
        {
            var scans = new SoftwareScanMan(db, null);
            scans.StartSoftwareQuickScan(ScanReason.Onboarding, new List<string> { Path.Combine(_dir, "apps") }, null);
            return scans.GetSoftwareScanResults(SoftwareScanTypes.SoftwareQuickScan);
        }

        [Fact]
        public void QuickScanFindsInstalledExesAndRestoresThemAfterReload()
        {
            string first = MakeFile("apps/one/one.exe", "MZ one");
            string second = MakeFile("apps/two/bin/two.exe", "MZ two");
            MakeFile("apps/two/readme.txt", "not an exe");
            string dbFile = Path.Combine(_dir, "scans.db");

            using (var db = new DBPersist(dbFile))
            {
                var found = QuickScan(db).InstalledExes.Select(e => e.FilePathName).OrderBy(p => p);
                Assert.Equal(new[] { first, second }, found);
            }

            using (var db = new DBPersist(dbFile))
            {
                var scans = new SoftwareScanMan(db, null);
                scans.Restore();
                var results = scans.GetSoftwareScanResults(SoftwareScanTypes.SoftwareQuickScan);

                Assert.Equal(new[] { first, second }, results.InstalledExes.Select(e => e.FilePathName).OrderBy(p => p));
                Assert.Equal("two.exe", results.GetInstalledExe(second.ToUpper()).Name);
            }
        }

        [Fact]
        public void DeceptorScanReportsOnlyOldFilesWhoseMd5IsADeceptor()
        {
            string deceptor = MakeFile("apps/bad/bad.exe", "deceptive bytes");
            string clean = MakeFile("apps/good/good.exe", "clean bytes");
            string fresh = MakeFile("apps/new/bad-copy.exe", "deceptive bytes", ageDays: 0);
            var settings = new DeceptorDetectorSettings { AppEsteemDataMD5 = "settings-md5" };
            settings.Deceptors.Add(new DsoDeceptor
            {
                Name = "Bad",
                Samples = new List<DsoSample> { new DsoSample { HashMD5 = Convert.ToHexString(MD5.HashData(File.ReadAllBytes(deceptor))) } }
            });
            var data = new DeceptorData();
            data.SetDeceptorSettings(settings, null);

            using var db = new DBPersist(Path.Combine(_dir, "deceptors.db"));
            var scanMan = new DeceptorScanMan(db, null);
            scanMan.Initialize();
            var found = new List<DeceptorTarget>();
            scanMan.ScanTargetFound += (s, target) => found.Add(target);

            var info = scanMan.DoScan(SoftwareScanTypes.SoftwareQuickScan, QuickScan(db), data);

            Assert.Equal(1, info.FoundDeceptors);
            Assert.Equal(deceptor, Assert.Single(found).LocalFilePathName);
            Assert.Equal("Bad", scanMan.FindDeceptorTarget(deceptor).Deceptors.Single().Name);
            Assert.Null(scanMan.FindDeceptorTarget(clean));
            Assert.Null(scanMan.FindDeceptorTarget(fresh));
        }

        [Fact]
        public void LocalDeceptorsLeftOutOfNewSettingsNoLongerMatch()
        {
            string file = MakeFile("apps/local/tool.exe", "locally flagged");
            var data = new DeceptorData();
            var local = DeceptorData.CreateLocalDeceptor(file, "tool", data);
            var target = new DeceptorTarget(new InstalledExe(file), DeceptorTargetType.LocalAdd);

            data.SetDeceptorSettings(new DeceptorDetectorSettings(), new List<DsoDeceptor> { local });
            Assert.True(data.FindDeceptors(target, new List<DsoDeceptor>()));

            data.SetDeceptorSettings(new DeceptorDetectorSettings(), new List<DsoDeceptor>());
            Assert.False(data.FindDeceptors(target, new List<DsoDeceptor>()));
        }

        [Fact]
        public void ScanThreadPoolRunsLaterTasksAfterOneThrows()
        {
            var pool = new ScanThreadPool("test", 1);
            using var ran = new ManualResetEventSlim();
            try
            {
                pool.AddTask(new ActionWorkItem("throws", eActionFailureBehavior.FailAndAnnounce, () => throw new InvalidOperationException()));
                pool.AddTask(new ActionWorkItem("runs", eActionFailureBehavior.FailAndAnnounce, ran.Set));

                Assert.True(ran.Wait(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                pool.ShutdownAllTaskThreads();
            }
        }

        [Fact]
        public void SequentialTasksReportTheFirstFailureToTheCaller()
        {
            var pool = new ScanThreadPool("test", 1);
            var tasks = new List<ActionWorkItem> { new ActionWorkItem("throws", eActionFailureBehavior.FailAndAnnounce, () => throw new InvalidOperationException()) };

            Assert.Throws<InvalidOperationException>(() => pool.RunSequentialTasks(tasks));
        }

        [Fact]
        public void DirectoryCleanUpCountsOldFilesAndDeletesThem()
        {
            string cleanUpDir = Path.Combine(_dir, "cleanup");
            string a = MakeFile("cleanup/a.tmp", new string('a', 10));
            string b = MakeFile("cleanup/sub/b.tmp", new string('b', 20));
            string recent = MakeFile("cleanup/recent.tmp", "recent", ageDays: 0);
            string ini = MakeFile("cleanup/desktop.ini", "[.ShellClassInfo]");
            var scan = new DirectoryCleanUpScan(new DirectoryCleanUpPolicy { DirectoryPathName = cleanUpDir, SearchPattern = "*", OlderThan = TimeSpan.FromDays(1) });

            Assert.Equal(2, scan.DoCleanUpScan());
            Assert.Equal(30, scan.TotalFileSize);

            var results = scan.DeleteCleanUpFiles();

            Assert.Equal(2, results.NumberFilesFreed);
            Assert.Equal(0, results.NumberFilesWithErrors);
            Assert.Equal(30, results.TotalCleanUpSize);
            Assert.Equal(new[] { a, b }, results.Results.Select(r => r.FilePathName).OrderBy(p => p));
            Assert.False(File.Exists(a) || File.Exists(b));
            Assert.True(File.Exists(recent) && File.Exists(ini));
            Assert.Equal(0, scan.NumberCleanUpFiles);
        }
    }
}
