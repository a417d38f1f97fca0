/*
 * Checks the sites whose first page is loaded through a ChromiumWebBrowser: a Google album
 * archive, an Instagram account and an Instagram tag search. Each test gets a fresh browser in
 * SetUp, passes it to the site, starts a download, waits with the base class helpers and compares
 * the saved file names. The lazy-load tests push an extra JSON body through the browser's
 * RequestHandler, as later responses would arrive, and expect exactly one more saved file.
 */
using System;
using System.Text;
using CefSharp.WinForms;
using NUnit.Framework;
using PixelDL.Entity;
using PixelDL.Models.Site;

namespace PixelDL.Tests
{
    /// <summary>
    /// The sites that load their first page in the browser stand-in, served by the web stand-in.
    /// </summary>
    public class BrowserSiteTests : SiteTestBase
    {
        /// <summary>
        /// Base address of the album archive. One test appends /albums to it, and another uses it
        /// bare.
        /// </summary>
        private const string GoogleAlbumArchive = "https://get.google.com/u/0/albumarchive/112233445566";

        private ChromiumWebBrowser _browser;

        [SetUp]
        public void CreateBrowser()
        {
            // A new browser per test, so a RequestHandler set by one site cannot receive another
            // test's bodies.
            this._browser = new ChromiumWebBrowser();
        }

        [TearDown]
        public void DisposeBrowser()
        {
            // The browser is a Control, so it is disposed even when the test fails.
            this._browser.Dispose();
        }

        /// <summary>
        /// Once the first page is listed, hands a lazily loaded body to the site's request handler,
        /// as the browser does, until the site has read its first page and takes it.
        /// </summary>
        private void AssertLazilyLoadedDataIsAdded(ISite site, string target, int firstPageCount, string json, string file)
        {
            using (site)
            {
                site.Download(target);
                // Waiting for the first page to be counted first keeps the injected body from
                // being taken as part of that page.
                WaitUntil(() => site.TotalCount == firstPageCount);
                // RequestHandler is read on every poll because the site sets it on the browser.
                // The same body may be handed over several times before TotalCount grows, and the
                // final check still expects just one extra file, so repeats must not add files.
                WaitUntil(() =>
                {
                    this._browser.RequestHandler.OnResourceLoadComplete("https://lazy.load/", Encoding.UTF8.GetBytes(json));
                    return site.TotalCount > firstPageCount;
                });
                WaitForEnd(site);
            }
            // For example, the Google case lists 4 files on the first page, so it expects 4 + 1 =
            // 5 files, one of them autumn-1.png.
            Assert.That(this.SavedFiles(), Does.Contain(file).And.Length.EqualTo(firstPageCount + 1));
        }

        [Test]
        public void GooglePlusUnpacksZipAlbumsAndReadsOtherAlbumsFromTheirDetailPage()
        {
            var configuration = this.CreateConfiguration();
            // A 200 px minimum width also runs the album images through the size filter; the three
            // expected names are what pass it.
            configuration.TargetImageWidth = 200;
            using (var site = new GooglePlus(configuration, this._browser))
            {
                site.Download(GoogleAlbumArchive + "/albums");
                WaitForEnd(site);
            }
            // Per the test name, spring-1 comes from a zip album and the summer files from an
            // album read on its detail page.
            Assert.That(this.SavedFiles(), Is.EqualTo(new[] { "spring-1.png", "summer-1.png", "summer-2.png" }));
        }

        [Test]
        public void GooglePlusAddsLazilyLoadedAlbums()
        {
            this.AssertLazilyLoadedDataIsAdded(new GooglePlus(this.CreateConfiguration(), this._browser), GoogleAlbumArchive, 4,
                "[{\"data\":[[[\"998877665544\"]],[[\"https://lh3.googleusercontent.com/album/autumn-1.png\","
                + "{\"1\":[[\"autumn\",\"2024-03-10\",null,null,null,null,null,null,null]]}]]]}]", "autumn-1.png");
        }

        [Test]
        public void InstagramAccountSavesEveryImageOfEveryPost()
        {
            using (var site = new InstagramAccountTop(this.CreateConfiguration(), this._browser))
            {
                site.Download("https://www.instagram.com/someone/");
                WaitForEnd(site);
            }
            // 1つ目の投稿は Content-Disposition のファイル名、2つ目はサイドカーの2枚
            Assert.That(this.SavedFiles(), Is.EqualTo(new[] { "post-2a.png", "post-2b.png", "sunset.png" }));
        }

        [Test]
        public void InstagramAccountKeepsToTheDateRange()
        {
            var configuration = this.CreateConfiguration();
            configuration.UseDateRange = true;
            configuration.StartDateRange = new DateRange(2024, 5, 15);
            configuration.EndDateRange = new DateRange(2024, 5, 31);
            using (var site = new InstagramAccountTop(configuration, this._browser))
            {
                // No trailing slash, unlike the previous test, so both forms of the account
                // address are exercised.
                site.Download("https://www.instagram.com/someone");
                WaitForEnd(site);
            }
            // With the range 15 to 31 May 2024, only sunset.png remains of the three files the
            // unrestricted run saves.
            Assert.That(this.SavedFiles(), Is.EqualTo(new[] { "sunset.png" }));
        }

        [Test]
        public void InstagramAccountAddsLazilyLoadedPosts()
        {
            this.AssertLazilyLoadedDataIsAdded(new InstagramAccountTop(this.CreateConfiguration(), this._browser),
                "https://www.instagram.com/someone", 3, "{\"data\":{\"user\":{\"edge_owner_to_timeline_media\":{\"edges\":["
                + "{\"node\":{\"shortcode\":\"post3\",\"taken_at_timestamp\":1715731200}}]}}}}", "post-3.png");
        }

        [Test]
        public void InstagramSearchSavesTopAndRecentPostsOfTheTag()
        {
            using (var site = new InstagramSearchKeyword(this.CreateConfiguration(), this._browser))
            {
                site.Download("cat");
                WaitForEnd(site);
            }
            // The top and recent lists of the tag together give post-3 and post-4.
            Assert.That(this.SavedFiles(), Is.EqualTo(new[] { "post-3.png", "post-4.png" }));
        }

        [Test]
        public void InstagramSearchAddsLazilyLoadedPosts()
        {
            this.AssertLazilyLoadedDataIsAdded(new InstagramSearchKeyword(this.CreateConfiguration(), this._browser), "cat", 2,
                "{\"data\":{\"hashtag\":{\"edge_hashtag_to_media\":{\"edges\":["
                + "{\"node\":{\"shortcode\":\"post1\",\"taken_at_timestamp\":1716163200}}]}}}}", "sunset.png");
        }

        [Test]
        public void InstagramSearchRefusesAnEmptyKeyword()
        {
            // Download refuses the empty keyword synchronously, before anything is loaded, so the
            // exception reaches the caller directly.
            var error = Assert.Throws<ApplicationException>(() => new InstagramSearchKeyword(this.CreateConfiguration(), this._browser).Download(""));
            Assert.That(error.Message, Is.EqualTo("キーワードが空です"));
        }
    }
}
