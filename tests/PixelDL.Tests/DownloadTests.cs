/*
 * Runs the thread-based sites against canned pages and checks which files land in the output
 * directory, then tests DownloadedItem alone for existing files and minimum image sizes. Site
 * tests start a download, wait with the base class helpers and compare the names from SavedFiles.
 * The rule tests change one setting from a table and expect both TotalCount and the saved files to
 * shrink to match. Other tests cover Status.Error for unreadable pages, Ended after StopDownload,
 * and the ApplicationException for another site's URL.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using NUnit.Framework;
using PixelDL.Entity;
using PixelDL.Enums;
using PixelDL.Models;
using PixelDL.Models.Site;

namespace PixelDL.Tests
{
    public class DownloadTests : SiteTestBase
    {
        private const string FiveChannelUrl = "https://egg.5ch.net/test/read.cgi/pic/1714521600/";
        private const string Open2ChannelUrl = "https://hayabusa.open2ch.net/test/read.cgi/news/1714521600/";

        [Test]
        public void FiveChannelSavesEveryImageOfTheThread()
        {
            var configuration = this.CreateConfiguration();
            // Three threads must still give exactly the three files, so parallel saving neither
            // loses nor duplicates an image.
            configuration.DownloadThreads = 3;
            using (var site = new FiveChannel(configuration))
            {
                site.Download(FiveChannelUrl);
                WaitForEnd(site);
            }
            Assert.That(this.SavedFiles(), Is.EqualTo(new[] { "five-a.png", "five-b.jpg", "five-c.gif" }));
        }

        [Test]
        public void Open2ChannelSavesImagesAndLinkedImagesWithOrWithoutAReadableDate()
        {
            using (var site = new Open2Channel(this.CreateConfiguration()))
            {
                site.Download(Open2ChannelUrl);
                WaitForEnd(site);
            }
            // Per the test name, the three files include images from posts with and without a
            // readable date, so an unreadable date does not drop an image here.
            Assert.That(this.SavedFiles(), Is.EqualTo(new[] { "open-a.png", "open-b.png", "open-c.png" }));
        }

        /// <summary>
        /// The months of the range are read before the listing timer's first quiet period ends, and
        /// one image address has no query string.
        /// </summary>
        [Test]
        public void AmebloSavesTheMonthsImagesAndEndsOnceTheRangeIsRead()
        {
            var configuration = this.CreateConfiguration();
            configuration.UseDateRange = true;
            configuration.StartDateRange = new DateRange(2024, 4, 1);
            configuration.EndDateRange = new DateRange(2024, 5, 31);
            using (var site = new AmebloAccountTop(configuration))
            {
                site.Download("https://ameblo.jp/someone/entry-1.html");
                // Passes 8 to WaitForEnd to give the listing timer time to end the run once the
                // range has been read.
                WaitForEnd(site, 8);
            }
            Assert.That(this.SavedFiles(), Is.EqualTo(new[] { "flower.png", "leaf.png", "spring.png" }));
        }

        [TestCase("https://hayabusa.open2ch.net/test/read.cgi/news/404/")]
        [TestCase("https://ameblo.jp/nobody")]
        public void APageThatCannotBeReadEndsInError(string url)
        {
            // Picks the site class from the address, so one test body covers both sites.
            using (ISite site = url.Contains("ameblo") ? (ISite)new AmebloAccountTop(this.CreateConfiguration()) : new Open2Channel(this.CreateConfiguration()))
            {
                site.Download(url);
                // Polls with a limit of 10 until the site reports Error.
                WaitUntil(() => site.Status == Status.Error, 10);
                Assert.That(site.Status, Is.EqualTo(Status.Error));
            }
        }

        [Test]
        public void StopEndsARunningDownload()
        {
            // The program ends on an unhandled exception, so the stopped list thread must raise none.
            var unhandled = new List<object>();
            // An exception on another thread cannot fail the test directly, so it is collected
            // here and checked at the end.
            UnhandledExceptionEventHandler record = (sender, args) => unhandled.Add(args.ExceptionObject);
            AppDomain.CurrentDomain.UnhandledException += record;
            try
            {
                using (var site = new AmebloAccountTop(this.CreateConfiguration()))
                {
                    site.Download("https://ameblo.jp/someone");
                    // The pause lets the list thread get going before the stop.
                    Thread.Sleep(300);
                    site.StopDownload();
                    Assert.That(site.Status, Is.EqualTo(Status.Ended));
                    // The aborted list thread leaves the status as the stop set it.
                    Thread.Sleep(1000);
                    Assert.That(site.Status, Is.EqualTo(Status.Ended));
                }
            }
            finally
            {
                AppDomain.CurrentDomain.UnhandledException -= record;
            }
            // Checked after the handler is removed, so a failure here still leaves the AppDomain
            // clean for later tests.
            Assert.That(unhandled, Is.Empty);
        }

        [Test]
        public void AUrlOfAnotherSiteIsRefused()
        {
            // Download refuses an address of the other board synchronously, in both directions.
            var error = Assert.Throws<ApplicationException>(() => new FiveChannel(this.CreateConfiguration()).Download(Open2ChannelUrl));
            Assert.That(error.Message, Is.EqualTo("選択されているサイトをご確認下さい。"));
            Assert.Throws<ApplicationException>(() => new Open2Channel(this.CreateConfiguration()).Download(FiveChannelUrl));
        }

        /// <summary>
        /// Each entry changes one setting of the base configuration and is looked up by the
        /// TestCase name below. For example, "extensions" keeps png and gif, so five-b.jpg is
        /// dropped.
        /// </summary>
        private static readonly Dictionary<string, Action<Configuration>> Rules = new Dictionary<string, Action<Configuration>>
        {
            { "extensions", conf => conf.Extensions = new List<Extension> { Extension.Png, Extension.Gif } },
            { "target strings", conf => conf.TargetFilters = new List<string> { "five-b", "five-c" } },
            { "excluded strings", conf => conf.NontargetFilters = new List<string> { "five-a" } },
            { "date range", conf =>
                {
                    conf.UseDateRange = true;
                    // Start and end fall on the same day, so only items dated 2 May 2024 pass; the
                    // test expects just five-c.gif.
                    conf.StartDateRange = conf.EndDateRange = new DateRange(2024, 5, 2);
                }
            },
            { "download limit", conf => conf.MaxDownloadCount = 1 },
        };

        [TestCase("extensions", new[] { "five-a.png", "five-c.gif" })]
        [TestCase("target strings", new[] { "five-b.jpg", "five-c.gif" })]
        [TestCase("excluded strings", new[] { "five-b.jpg", "five-c.gif" })]
        [TestCase("date range", new[] { "five-c.gif" })]
        [TestCase("download limit", new[] { "five-a.png" })]
        public void EveryQueuedItemFollowsTheSettings(string rule, string[] expected)
        {
            var configuration = this.CreateConfiguration();
            Rules[rule](configuration);
            using (var site = new FiveChannel(configuration))
            {
                site.Download(FiveChannelUrl);
                WaitForEnd(site);
                // Checked before disposal: TotalCount must equal the files kept, so filtered items
                // are not counted.
                Assert.That(site.TotalCount, Is.EqualTo(expected.Length));
            }
            Assert.That(this.SavedFiles(), Is.EqualTo(expected));
        }

        /// <summary>
        /// A blank PNG of the given size, enough for the size checks to read real dimensions.
        /// </summary>
        private static byte[] CreateImage(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        [TestCase(FileSaveActionType.Skip, new[] { "a.png" }, "old")]
        [TestCase(FileSaveActionType.Update, new[] { "a.png" }, "new")]
        [TestCase(FileSaveActionType.Rename, new[] { "a(1).png", "a.png" }, "old")]
        public void AnExistingFileIsSkippedOverwrittenOrKeptBesideARenamedOne(FileSaveActionType action, string[] expected, string content)
        {
            var configuration = this.CreateConfiguration();
            configuration.FileSaveAction = action;
            Directory.CreateDirectory(this.OutputDirectory);
            // An a.png holding the text "old" exists before each save.
            File.WriteAllText(Path.Combine(this.OutputDirectory, "a.png"), "old");

            var item = new DownloadedItem("a.png", null, CreateImage(10, 10), configuration);
            item.Save();

            Assert.That(item.Status, Is.EqualTo(Status.Ended));
            Assert.That(this.SavedFiles(), Is.EqualTo(expected));
            var saved = File.ReadAllText(Path.Combine(this.OutputDirectory, "a.png"));
            // Whether a.png still holds "old" is compared rather than its bytes: Skip and Rename
            // leave it, Rename writes a(1).png beside it, and Update replaces it with the PNG.
            Assert.That(saved == "old", Is.EqualTo(content == "old"));
        }

        /// <summary>
        /// The image is 100x100. Limits of 100 by 100 pass, so equal counts as large enough. A
        /// width of 101 or a height of 101 alone rejects it, and a null limit is not checked.
        /// </summary>
        [TestCase(100, 100, true)]
        [TestCase(101, null, false)]
        [TestCase(null, 101, false)]
        public void AnImageSmallerThanTheMinimumSizeIsNotSaved(int? width, int? height, bool saved)
        {
            var configuration = this.CreateConfiguration();
            configuration.TargetImageWidth = width;
            configuration.TargetImageHeight = height;
            Directory.CreateDirectory(this.OutputDirectory);

            var item = new DownloadedItem("a.png", null, CreateImage(100, 100), configuration);
            item.Save();

            // The item ends as Ended even when the size filter keeps it from being written.
            Assert.That(item.Status, Is.EqualTo(Status.Ended));
            Assert.That(this.SavedFiles(), Has.Length.EqualTo(saved ? 1 : 0));
        }
    }
}
