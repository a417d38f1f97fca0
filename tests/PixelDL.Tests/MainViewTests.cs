/*
 * Drives the main window end to end. A saved Configuration file sets its options, then the test
 * picks a site, enters a thread URL, clicks download and polls the status label until it shows the
 * end text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;
using PixelDL.Entity;
using PixelDL.Enums;
using PixelDL.Infrastructure;
using PixelDL.Views;

namespace PixelDL.Tests
{
    [Apartment(ApartmentState.STA)]
    public class MainViewTests : SiteTestBase
    {
        /// <summary>
        /// The window is expected to read this file from the application folder, so the test writes
        /// it there and deletes it afterwards so it cannot affect other tests.
        /// </summary>
        private static readonly string SettingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configuration.xml");

        [TearDown]
        public void DeleteSettings()
        {
            File.Delete(SettingsFile);
        }

        [Test, Timeout(60000)]
        public void TheMainWindowDownloadsTheChosenSiteWithTheSavedSettings()
        {
            var configuration = this.CreateConfiguration();
            configuration.Extensions = new List<Extension> { Extension.Png };
            configuration.TopMost = true;
            new CustomXmlSerializer<Configuration>(SettingsFile).Serialize(configuration);

            using (var view = new MainView())
            {
                view.Show();
                var sites = ((IEnumerable<KeyValuePair<WebSite, string>>)view.CmbWebSite.DataSource).Select(site => site.Value);
                // The list is exact and ordered, so the combo box must offer only these six
                // labels; other WebSite members, such as Pixiv, must not be in its data source.
                Assert.That(sites, Is.EqualTo(new[] { "Instagram", "Google＋", "Amebaブログ", "5ちゃんねる", "お-ぷん2ちゃんねる", "Instagram画像検索" }));
                Assert.That(view.TopMost, Is.True);

                view.CmbWebSite.SelectedValue = WebSite.FiveChannel;
                view.TxtUrl.Text = "https://egg.5ch.net/test/read.cgi/pic/1714521600/";
                view.BtnDownload.PerformClick();
                WaitUntil(() =>
                {
                    // The test runs on the STA thread that owns the window, so DoEvents processes
                    // pending window messages between polls; without it the window gets no chance
                    // to handle queued updates while the loop runs.
                    Application.DoEvents();
                    return view.LblStatus.Text == "終了";
                });
                // WaitUntil returns quietly on timeout, so this assertion is what fails a stalled
                // download.
                Assert.That(view.LblStatus.Text, Is.EqualTo("終了"));
                Assert.That(view.LblProgress.Text, Is.EqualTo("1 / 1"));
            }
            // With Extensions limited to Png, exactly one saved file is expected.
            Assert.That(this.SavedFiles(), Is.EqualTo(new[] { "five-a.png" }));
        }
    }
}
