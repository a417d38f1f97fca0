/*
 * Builds the settings dialog as a two-column table: each AddRow call puts a label in the first
 * column and a non-wrapping flow panel of the given controls in the second, in the order the rows
 * are added. The inputs are internal readonly fields so that the presenter and the tests can fill,
 * read and click them directly. The view itself attaches no handlers and holds no settings. Combo
 * boxes are set up to bind key/value pairs, showing Value and returning Key, and all six date
 * combos start disabled.
 */
using System.Drawing;
using System.Windows.Forms;
using PixelDL.Compornent;

namespace PixelDL.Views
{
    /// <summary>
    /// 設定画面。処理は ConfigurationViewPresenter が行う。
    /// </summary>
    internal class ConfigurationView : Form
    {
        internal readonly TextBox TxtOutputDirectory = new TextBox { Width = 300 };
        internal readonly Button BtnOutputDirectory = new Button { Text = "参照...", AutoSize = true };
        /// <summary>
        /// Maximum is raised from the control's default of 100 so counts up to 100000 can be
        /// entered; the minimum stays at the default 0.
        /// </summary>
        internal readonly NumericUpDown NudMaxDownloadCount = new NumericUpDown { Maximum = 100000 };
        internal readonly ComboBox CmbThreadCount = CreateComboBox(60);
        internal readonly ComboBox CmbFileSaveAction = CreateComboBox(150);
        internal readonly CheckBox ChkTopMost = new CheckBox { Text = "最前面に表示する", AutoSize = true };

        internal readonly CheckBox ChkDateRange = new CheckBox { Text = "期間を指定する", AutoSize = true };
        /// <summary>
        /// Year combos are 70 wide, month and day combos 50. All six start disabled, and the tests
        /// expect checking ChkDateRange to enable them.
        /// </summary>
        internal readonly ComboBox CmbStartYear = CreateDateComboBox(70);
        internal readonly ComboBox CmbStartMonth = CreateDateComboBox(50);
        internal readonly ComboBox CmbStartDay = CreateDateComboBox(50);
        internal readonly ComboBox CmbEndYear = CreateDateComboBox(70);
        internal readonly ComboBox CmbEndMonth = CreateDateComboBox(50);
        internal readonly ComboBox CmbEndDay = CreateDateComboBox(50);

        internal readonly TextBox TxtTargetString = new TextBox { Width = 300 };
        internal readonly TextBox TxtNonTargetString = new TextBox { Width = 300 };
        internal readonly CheckBox ChkTargetPng = CreateCheckBox("png");
        internal readonly CheckBox ChkTargetJpg = CreateCheckBox("jpg");
        internal readonly CheckBox ChkTargetJpeg = CreateCheckBox("jpeg");
        internal readonly CheckBox ChkTargetGif = CreateCheckBox("gif");
        internal readonly CheckBox ChkTargetTif = CreateCheckBox("tif");
        internal readonly CheckBox ChkTargetTiff = CreateCheckBox("tiff");
        internal readonly CheckBox ChkTargetBmp = CreateCheckBox("bmp");
        internal readonly CheckBox ChkTargetSvg = CreateCheckBox("svg");
        /// <summary>
        /// Minimum size filters. In the tests, a box left at its initial 0 reads back as a null
        /// limit, while 640 reads back as 640.
        /// </summary>
        internal readonly NumericUpDown NudImageWidthCondition = new NumericUpDown { Maximum = 100000 };
        internal readonly NumericUpDown NudImageHeightCondition = new NumericUpDown { Maximum = 100000 };

        internal readonly ComboBox OtherSiteHierarchry = CreateComboBox(100);
        internal readonly AuthenticationControl PixivAuth = new AuthenticationControl();
        internal readonly CheckBox ChkPixivFileNameIllustTitle = new CheckBox { Text = "イラストのタイトルをファイル名にする", AutoSize = true };
        internal readonly ComboBox CmbPixivContents = CreateComboBox(150);
        internal readonly AuthenticationControl NicoNicoAuth = new AuthenticationControl();
        internal readonly CheckBox ChkNicoNicoFileNameIllustTitle = new CheckBox { Text = "イラストのタイトルをファイル名にする", AutoSize = true };
        internal readonly AuthenticationControl AppAuthControl = new AuthenticationControl();
        internal readonly Button BtnAppAuth = new Button { Text = "認証", AutoSize = true };

        internal readonly Button BtnInitialize = new Button { Text = "初期設定に戻す", AutoSize = true };
        internal readonly Button BtnOk = new Button { Text = "OK", AutoSize = true };
        internal readonly Button BtnCancel = new Button { Text = "キャンセル", AutoSize = true };

        /// <summary>
        /// With two columns, every AddRow uses exactly one row because it adds two controls: the
        /// label goes to column 0 and the panel to column 1. Adding a single control anywhere else
        /// would shift every later pair into the wrong column.
        /// </summary>
        private readonly TableLayoutPanel _table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };

        public ConfigurationView()
        {
            this.Text = "設定";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScroll = true;
            // The border is fixed, so the client size cannot be dragged larger. AutoScroll lets
            // the table scroll if it outgrows 680x640 instead of being cut off.
            this.ClientSize = new Size(680, 640);

            this.AddRow("出力先", this.TxtOutputDirectory, this.BtnOutputDirectory);
            this.AddRow("最大ダウンロード数", this.NudMaxDownloadCount);
            this.AddRow("スレッド数", this.CmbThreadCount);
            this.AddRow("ファイルが存在する場合", this.CmbFileSaveAction);
            this.AddRow("表示", this.ChkTopMost);
            this.AddRow("期間", this.ChkDateRange);
            this.AddRow("開始日(年/月/日)", this.CmbStartYear, this.CmbStartMonth, this.CmbStartDay);
            this.AddRow("終了日(年/月/日)", this.CmbEndYear, this.CmbEndMonth, this.CmbEndDay);
            this.AddRow("対象の文字列(カンマ区切り)", this.TxtTargetString);
            this.AddRow("除外の文字列(カンマ区切り)", this.TxtNonTargetString);
            this.AddRow("対象の拡張子", this.ChkTargetPng, this.ChkTargetJpg, this.ChkTargetJpeg, this.ChkTargetGif,
                this.ChkTargetTif, this.ChkTargetTiff, this.ChkTargetBmp, this.ChkTargetSvg);
            this.AddRow("最小の幅(px)", this.NudImageWidthCondition);
            this.AddRow("最小の高さ(px)", this.NudImageHeightCondition);
            this.AddRow("その他のサイトの階層", this.OtherSiteHierarchry);
            this.AddRow("pixiv 認証", this.PixivAuth);
            this.AddRow("pixiv ファイル名", this.ChkPixivFileNameIllustTitle);
            this.AddRow("pixiv 対象", this.CmbPixivContents);
            this.AddRow("ニコニコ静画 認証", this.NicoNicoAuth);
            this.AddRow("ニコニコ静画 ファイル名", this.ChkNicoNicoFileNameIllustTitle);
            this.AddRow("アプリケーション認証", this.AppAuthControl, this.BtnAppAuth);
            // The empty label keeps the three buttons in the second column, lined up under the
            // inputs.
            this.AddRow(string.Empty, this.BtnInitialize, this.BtnOk, this.BtnCancel);
            this.Controls.Add(this._table);
        }

        /// <summary>
        /// WrapContents = false keeps a row on one line, so the eight extension checkboxes widen
        /// the panel instead of wrapping. Anchor Left keeps the label at the left of its cell.
        /// Controls appear in argument order.
        /// </summary>
        private void AddRow(string label, params Control[] controls)
        {
            var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            panel.Controls.AddRange(controls);
            this._table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            this._table.Controls.Add(panel);
        }

        /// <summary>
        /// KeyValuePair のリストを表示するコンボ。Value を表示し、Key を値とする。
        /// </summary>
        private static ComboBox CreateComboBox(int width) => new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            DisplayMember = "Value",
            ValueMember = "Key",
            Width = width,
        };

        /// <summary>
        /// 期間のコンボ。期間を指定するまでは無効。
        /// </summary>
        private static ComboBox CreateDateComboBox(int width)
        {
            // Built through CreateComboBox so the date combos share its Key/Value binding and
            // differ only in starting disabled.
            var comboBox = CreateComboBox(width);
            comboBox.Enabled = false;
            return comboBox;
        }

        private static CheckBox CreateCheckBox(string text) => new CheckBox { Text = text, AutoSize = true };
    }
}
