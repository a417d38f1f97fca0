/*
 * Drives the main window. It fills the site list, builds a fresh site object from the saved
 * configuration on each Download click, and shows that site's progress and status in the bar and
 * labels. The stop button and closing the window act on the current site. The settings dialog uses
 * the same serializer this presenter reads from, so the next Download click picks up changed
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using NLog;
using PixelDL.Attributes;
using PixelDL.Entity;
using PixelDL.Enums;
using PixelDL.Infrastructure;
using PixelDL.Models.Site;
using PixelDL.Views;

namespace PixelDL.Presenters
{
    internal class MainViewPresenter
    {
        private readonly MainView _view;
        private readonly CustomXmlSerializer<Configuration> _xmlSerializer;

        /// <summary>
        /// サイトの種類ごとのサイトクラスの作成処理
        /// </summary>
        private readonly Dictionary<WebSite, Func<Configuration, ISite>> _siteFactories;

        /// <summary>
        /// ダウンロード中のサイト
        /// </summary>
        private ISite _site;

        private static Logger Logger = LogManager.GetCurrentClassLogger();

        public MainViewPresenter(MainView view, CustomXmlSerializer<Configuration> xmlSerializer)
        {
            this._view = view;
            this._xmlSerializer = xmlSerializer;
            // Only sites in this table can be chosen. The browser-based sites all share the view's
            // single CefBrowser, which is read each time a factory runs.
            this._siteFactories = new Dictionary<WebSite, Func<Configuration, ISite>>
            {
                { WebSite.InstagramAccountTop, conf => new InstagramAccountTop(conf, this._view.CefBrowser) },
                { WebSite.GooglePlus, conf => new GooglePlus(conf, this._view.CefBrowser) },
                { WebSite.AmebloAccountTop, conf => new AmebloAccountTop(conf) },
                { WebSite.FiveChannel, conf => new FiveChannel(conf) },
                { WebSite.Open2Channel, conf => new Open2Channel(conf) },
                { WebSite.InstagramSearchKeyword, conf => new InstagramSearchKeyword(conf, this._view.CefBrowser) },
            };

            // InitializeView needs the factory table to be filled first, because it keeps only
            // sites that have a factory.
            this.InitializeView();
            this.SetEvent();
        }

        /// <summary>
        /// コンポーネントの初期化
        /// </summary>
        private void InitializeView()
        {
            // サイトクラスのあるサイトのみ選択できる
            this._view.CmbWebSite.DataSource = EnumDisplayAttribute.GetDisplayNames<WebSite>()
                .Where(site => this._siteFactories.ContainsKey(site.Key))
                .ToList();
            // The loaded configuration is used here only for TopMost; each download loads it
            // again.
            this._view.TopMost = this.LoadConfiguration().TopMost;
        }

        private void SetEvent()
        {
            this._view.BtnDownload.Click += (sender, args) => this.DownloadButtonClicked();
            // Both handlers do nothing when no download has been started.
            this._view.BtnStop.Click += (sender, args) => this._site?.StopDownload();
            this._view.BtnConfiguration.Click += (sender, args) => this.ConfigurationButtonClicked();
            this._view.FormClosed += (sender, args) => this._site?.Dispose();
        }

        /// <summary>
        /// 設定情報を読み込む。読み込めない場合は初期設定。
        /// </summary>
        private Configuration LoadConfiguration()
        {
            try
            {
                return this._xmlSerializer.Deseriaize();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "設定の読込に失敗しました。初期設定を使用します。");
                return Configuration.CreateInitConf();
            }
        }

        /// <summary>
        /// ダウンロードボタン押下時
        /// </summary>
        private void DownloadButtonClicked()
        {
            // Disposing the previous site stops its download before the new one is created.
            this._site?.Dispose();
            // Settings are reloaded from the file on every click. SelectedValue must be a WebSite
            // present in the table, or the lookup throws.
            this._site = this._siteFactories[(WebSite)this._view.CmbWebSite.SelectedValue](this.LoadConfiguration());
            // PropertyChanged is raised on worker and timer threads, so the update is posted to
            // the UI thread with BeginInvoke.
            this._site.PropertyChanged += (sender, args) => this._view.BeginInvoke((Action)this.ShowProgress);
            this.ShowProgress();

            try
            {
                // Only an ApplicationException is shown to the user as a warning; any other
                // exception propagates out of the click handler.
                this._site.Download(this._view.TxtUrl.Text);
            }
            catch (ApplicationException ex)
            {
                Logger.Warn(ex);
                MessageBox.Show(this._view, ex.Message, Properties.Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// 進捗とステータスを表示する
        /// </summary>
        private void ShowProgress()
        {
            // Maximum is kept at 1 or more and Value is clamped to it, because a ProgressBar
            // rejects a value above its maximum. With 0 of 0 items this gives Maximum 1, Value 0
            // and the label 0 / 0.
            this._view.PrgDownload.Maximum = Math.Max(1, this._site.TotalCount);
            this._view.PrgDownload.Value = Math.Min(this._site.DownloadedCount, this._view.PrgDownload.Maximum);
            this._view.LblProgress.Text = $"{this._site.DownloadedCount} / {this._site.TotalCount}";
            this._view.LblStatus.Text = EnumDisplayAttribute.GetDisplyName(this._site.Status);
        }

        /// <summary>
        /// 設定ボタン押下時
        /// </summary>
        private void ConfigurationButtonClicked()
        {
            using (var view = new ConfigurationView())
            {
                // Created for its effect on the dialog; the reference is not kept.
                new ConfigurationViewPresenter(view, this._xmlSerializer);
                if (view.ShowDialog(this._view) == DialogResult.OK)
                {
                    // Only TopMost is applied right away; other changed settings take effect on
                    // the next Download click.
                    this._view.TopMost = this.LoadConfiguration().TopMost;
                }
            }
        }
    }
}
