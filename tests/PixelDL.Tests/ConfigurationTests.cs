/*
 * Drives the settings dialog and its presenter against a temporary file, and checks the serializer
 * and the licence check on their own. Each test gets a fresh temp path whose file starts out
 * absent and is removed again in TearDown. The dialog tests set controls, click OK or Cancel with
 * PerformClick, then read the file back through a new serializer. They run on an STA thread, as
 * Windows Forms requires, and time out after a minute.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NUnit.Framework;
using PixelDL.Entity;
using PixelDL.Enums;
using PixelDL.Infrastructure;
using PixelDL.Presenters;
using PixelDL.Views;

namespace PixelDL.Tests
{
    [Apartment(ApartmentState.STA)]
    public class ConfigurationTests
    {
        private string _file;

        [SetUp]
        public void ChooseFile()
        {
            this._file = Path.GetTempFileName();
            // GetTempFileName creates an empty file. Deleting it leaves a unique path with no file
            // behind it, so each test starts without settings unless it writes some.
            File.Delete(this._file);
        }

        [TearDown]
        public void DeleteFile()
        {
            File.Delete(this._file);
        }

        private ConfigurationView OpenView()
        {
            var view = new ConfigurationView();
            // Wired the same way MainView wires its presenter, but to the temporary file.
            new ConfigurationViewPresenter(view, new CustomXmlSerializer<Configuration>(this._file));
            view.Show();
            return view;
        }

        /// <summary>
        /// A separate serializer reads what is actually on disk, not anything held by the dialog.
        /// </summary>
        private Configuration ReadSaved() => new CustomXmlSerializer<Configuration>(this._file).Deseriaize();

        [Test, Timeout(60000)]
        public void OkSavesTheEnteredSettingsUnderTheRefusedLicence()
        {
            using (var view = this.OpenView())
            {
                // With the licence refused, the count and thread boxes are disabled. The 30 and 1
                // read back below are never entered by the test.
                Assert.That(view.NudMaxDownloadCount.Enabled || view.CmbThreadCount.Enabled, Is.False);

                view.TxtOutputDirectory.Text = "/tmp/pixeldl";
                view.CmbFileSaveAction.SelectedValue = FileSaveActionType.Rename;
                view.ChkTopMost.Checked = true;
                view.ChkDateRange.Checked = true;
                // Only some date parts are set. The year, end month and end day are the ones
                // checked after saving.
                view.CmbStartYear.SelectedValue = 2020;
                view.CmbEndMonth.SelectedValue = 2;
                view.CmbEndDay.SelectedValue = 28;
                view.TxtTargetString.Text = "cat,dog";
                // Clearing six of the eight extension boxes leaves png and gif, which are expected
                // back in the order Png, Gif.
                view.ChkTargetJpg.Checked = view.ChkTargetJpeg.Checked = view.ChkTargetTif.Checked = false;
                view.ChkTargetTiff.Checked = view.ChkTargetBmp.Checked = view.ChkTargetSvg.Checked = false;
                view.NudImageWidthCondition.Value = 640;
                view.BtnOk.PerformClick();
                Assert.That(view.DialogResult, Is.EqualTo(System.Windows.Forms.DialogResult.OK));
            }

            var saved = this.ReadSaved();
            Assert.That(saved.OutputDirectory, Is.EqualTo("/tmp/pixeldl"));
            Assert.That(saved.MaxDownloadCount, Is.EqualTo(30));
            Assert.That(saved.DownloadThreads, Is.EqualTo(1));
            Assert.That(saved.FileSaveAction, Is.EqualTo(FileSaveActionType.Rename));
            Assert.That(saved.TopMost && saved.UseDateRange, Is.True);
            Assert.That(saved.StartDateRange.Year, Is.EqualTo(2020));
            // Month and day are checked as one number: 28 February gives 2 * 100 + 28 = 228.
            Assert.That(saved.EndDateRange.Month * 100 + saved.EndDateRange.Day, Is.EqualTo(228));
            // The comma-separated text is saved as two filters, cat and dog.
            Assert.That(saved.TargetFilters, Is.EqualTo(new[] { "cat", "dog" }));
            Assert.That(saved.Extensions, Is.EqualTo(new[] { Extension.Png, Extension.Gif }));
            Assert.That(saved.TargetImageWidth, Is.EqualTo(640));
            // The height box was left at its initial value and reads back as no limit.
            Assert.That(saved.TargetImageHeight, Is.Null);
        }

        [Test, Timeout(60000)]
        public void AnUnreadableFileShowsTheDefaultsWhichPassValidation()
        {
            // Content that is not a settings file, so reading it fails and the dialog must fall
            // back to the defaults.
            File.WriteAllText(this._file, "not a settings file");
            var defaults = Configuration.CreateInitConf();
            using (var view = this.OpenView())
            {
                Assert.That(view.TxtOutputDirectory.Text, Is.EqualTo(defaults.OutputDirectory));
                Assert.That(view.CmbEndYear.SelectedValue, Is.EqualTo(defaults.EndDateRange.Year));
                // The defaults leave the date range off, so the date combos stay disabled.
                Assert.That(view.ChkDateRange.Checked || view.CmbStartYear.Enabled, Is.False);
                // OK on the untouched defaults must pass validation and write the file that is
                // read below.
                view.BtnOk.PerformClick();
            }

            var saved = this.ReadSaved();
            Assert.That(saved.Extensions, Is.EquivalentTo(defaults.Extensions));
            Assert.That(saved.TargetImageWidth, Is.Null);
            // Dates are compared through GetDateTime rather than field by field.
            Assert.That(saved.EndDateRange.GetDateTime(), Is.EqualTo(defaults.EndDateRange.GetDateTime()));
        }

        [Test, Timeout(60000)]
        public void CancelLeavesTheFileAndTheDateCheckboxEnablesTheDates()
        {
            // Defaults are written first so there is exact file text to compare after Cancel.
            new CustomXmlSerializer<Configuration>(this._file).Serialize(Configuration.CreateInitConf());
            var before = File.ReadAllText(this._file);
            using (var view = this.OpenView())
            {
                view.ChkDateRange.Checked = true;
                // Checking the box enables the date combos that CreateDateComboBox created
                // disabled.
                Assert.That(view.CmbEndDay.Enabled, Is.True);
                view.TxtOutputDirectory.Text = "/tmp/other";
                view.BtnCancel.PerformClick();
                Assert.That(view.DialogResult, Is.EqualTo(System.Windows.Forms.DialogResult.Cancel));
            }
            // The edited output directory is discarded, and the file text is unchanged character
            // for character.
            Assert.That(File.ReadAllText(this._file), Is.EqualTo(before));
        }

        [Test]
        public void TheSerializerRoundTripsEverySetting()
        {
            // The configuration differs from the defaults in several fields, including a set
            // height beside a null width, so each one must survive the XML round trip.
            var configuration = Configuration.CreateInitConf();
            configuration.TargetFilters = new List<string> { "a" };
            configuration.TargetImageHeight = 480;
            configuration.ApplicationAuthentication = new AuthenticationInfo { Id = "user", Password = "secret" };
            configuration.PixivConf.TargetContentsType = PixivContentsType.Mange;
            var serializer = new CustomXmlSerializer<Configuration>(this._file);

            serializer.Serialize(configuration);
            var read = serializer.Deseriaize();

            Assert.That(read.Extensions, Is.EqualTo(configuration.Extensions));
            Assert.That(read.TargetFilters, Is.EqualTo(new[] { "a" }));
            Assert.That(read.TargetImageHeight, Is.EqualTo(480));
            Assert.That(read.TargetImageWidth, Is.Null);
            Assert.That(read.ApplicationAuthentication.Password, Is.EqualTo("secret"));
            Assert.That(read.PixivConf.TargetContentsType, Is.EqualTo(PixivContentsType.Mange));
            Assert.That(read.StartDateRange.GetDateTime(), Is.EqualTo(configuration.StartDateRange.GetDateTime()));
        }

        [Test]
        public void TheLicenceServerRefusesWithTheUnlicensedLimit()
        {
            // These credentials are refused and come back with a limit of 30, the same
            // MaxDownloadCount the OK test reads back.
            var result = ApplicationAuth.Authenticate(new AuthenticationInfo { Id = "user", Password = "secret" });

            Assert.That(result.IsAuthenticated, Is.False);
            Assert.That(result.Limit, Is.EqualTo(30));
        }
    }
}
