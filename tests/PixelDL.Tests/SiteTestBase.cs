/*
 * Gives site tests a fresh temporary output folder for each test, a Configuration pointing at it,
 * polling helpers that wait for a download to end, and a sorted listing of what was saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NUnit.Framework;
using PixelDL.Entity;
using PixelDL.Enums;
using PixelDL.Models.Site;

namespace PixelDL.Tests
{
    /// <summary>
    /// Each test saves into a folder of its own; the sites are served by the web stand-in that
    /// tests/run starts.
    /// </summary>
    public abstract class SiteTestBase
    {
        protected string OutputDirectory;

        [SetUp]
        public void CreateOutputDirectory()
        {
            // The GUID in N format keeps folder names unique; the folder is only named here and
            // not created.
            this.OutputDirectory = Path.Combine(Path.GetTempPath(), "pixeldl-" + Guid.NewGuid().ToString("N"));
        }

        [TearDown]
        public void DeleteOutputDirectory()
        {
            // The check covers tests that saved nothing, where the folder was never created.
            if (Directory.Exists(this.OutputDirectory))
            {
                Directory.Delete(this.OutputDirectory, true);
            }
        }

        internal Configuration CreateConfiguration()
        {
            var configuration = Configuration.CreateInitConf();
            configuration.OutputDirectory = this.OutputDirectory;
            return configuration;
        }

        internal static void WaitUntil(Func<bool> condition, int seconds = 60)
        {
            var limit = DateTime.Now.AddSeconds(seconds);
            // The condition is tested before the deadline, so it runs at least once even with zero
            // seconds; on timeout the loop just ends and callers must assert.
            while (!condition() && DateTime.Now < limit)
            {
                Thread.Sleep(100);
            }
        }

        internal static void WaitForEnd(ISite site, int seconds = 60)
        {
            WaitUntil(() => site.Status == Status.Ended, seconds);
            Assert.That(site.Status, Is.EqualTo(Status.Ended));
            // Equal counts confirm that every counted item was downloaded, not only that the site
            // stopped.
            Assert.That(site.DownloadedCount, Is.EqualTo(site.TotalCount));
        }

        protected string[] SavedFiles()
        {
            // Sorting by name makes comparisons independent of file system order, and a missing
            // folder gives an empty array.
            return Directory.Exists(this.OutputDirectory)
                ? Directory.GetFiles(this.OutputDirectory).Select(Path.GetFileName).OrderBy(name => name).ToArray()
                : new string[0];
        }
    }
}
