/*
 * Builds the main window from three parts: a top bar with the site choice, the URL or keyword box
 * and the download, stop and settings buttons; a progress row with bar, counter and status text;
 * and an embedded browser filling the rest. The constructor ends by creating MainViewPresenter
 * with this view and a serializer for Configuration.xml in the program's base directory. The
 * presenter is not stored here, so the view's internal fields are its only way in.
 */
using System;
using System.IO;
using System.Windows.Forms;
using CefSharp.WinForms;
using PixelDL.Entity;
using PixelDL.Infrastructure;
using PixelDL.Presenters;

namespace PixelDL.Views
{
    /// <summary>
    /// メイン画面。処理は MainViewPresenter が行う。
    /// </summary>
    internal class MainView : Form
    {
        /// <summary>
        /// Shows each entry's Value and returns its Key, the same binding the settings dialog's
        /// combos use.
        /// </summary>
        internal readonly ComboBox CmbWebSite = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            DisplayMember = "Value",
            ValueMember = "Key",
            Width = 160,
        };
        internal readonly TextBox TxtUrl = new TextBox { Width = 360 };
        internal readonly Button BtnDownload = new Button { Text = "ダウンロード", AutoSize = true };
        internal readonly Button BtnStop = new Button { Text = "停止", AutoSize = true };
        internal readonly Button BtnConfiguration = new Button { Image = Properties.Resources.Menu, Text = "設定", TextImageRelation = TextImageRelation.ImageBeforeText, AutoSize = true };
        internal readonly ProgressBar PrgDownload = new ProgressBar { Width = 300 };
        internal readonly Label LblProgress = new Label { Text = "0 / 0", AutoSize = true };
        internal readonly Label LblStatus = new Label { AutoSize = true };
        internal readonly ChromiumWebBrowser CefBrowser = new ChromiumWebBrowser { Dock = DockStyle.Fill };

        public MainView()
        {
            this.Text = Properties.Resources.AppName;
            this.ClientSize = new System.Drawing.Size(760, 480);

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            top.Controls.AddRange(new Control[]
            {
                new Label { Text = "サイト", AutoSize = true }, this.CmbWebSite,
                new Label { Text = "URL/キーワード", AutoSize = true }, this.TxtUrl,
                this.BtnDownload, this.BtnStop, this.BtnConfiguration,
            });
            var progress = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            progress.Controls.AddRange(new Control[]
            {
                new Label { Text = "進捗", AutoSize = true }, this.PrgDownload, this.LblProgress,
                new Label { Text = "ステータス", AutoSize = true }, this.LblStatus,
            });
            // The order of these adds matters for docking: controls added later are docked first.
            // That puts top at the very top and progress under it, and the Fill browser takes only
            // the space that remains.
            this.Controls.Add(this.CefBrowser);
            this.Controls.Add(progress);
            this.Controls.Add(top);

            // The settings file path is built from the base directory rather than the working
            // directory, so it does not depend on where the program was started from.
            new MainViewPresenter(this, new CustomXmlSerializer<Configuration>(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configuration.xml")));
        }
    }
}
