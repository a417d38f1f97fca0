/*
 * Backs a settings dialog by reading a stored Configuration through the XML serializer, filling
 * the dialog's combo boxes and controls from it, and writing a new Configuration back when OK
 * passes validation. The constructor loads the settings before it binds any list data or wires
 * events, and the Load handler applies them once every combo has its items. The Load handler and
 * the application-auth button both authenticate, and their result decides whether the
 * download-count and thread controls can be edited. CreateConfiguration is the reverse of
 * ApplyConfiguration and reads every value from the controls, so anything the user has not edited
 * is saved exactly as it was displayed.
 */
using System;
using System.Windows.Forms;
using PixelDL.Views;
using NLog;
using System.Collections.Generic;
using PixelDL.Entity;
using PixelDL.Infrastructure;
using System.Linq;
using PixelDL.Models;
using PixelDL.Attributes;
using PixelDL.Enums;

namespace PixelDL.Presenters
{
    internal class ConfigurationViewPresenter
    {
        /// <summary>
        /// The form this presenter drives; every read and write of settings goes through its
        /// controls.
        /// </summary>
        private readonly ConfigurationView _view;
        /// <summary>
        /// Reads the stored settings once in the constructor and writes them only from
        /// OkButtonClicked.
        /// </summary>
        private readonly CustomXmlSerializer<Configuration> _xmlSerializer;
        /// <summary>
        /// Settings as loaded at construction; LoadView applies them and authenticates with them,
        /// and they are not refreshed after that.
        /// </summary>
        private readonly Configuration _initConf;

        /// <summary>
        /// One logger shared by all instances of this presenter.
        /// </summary>
        private static Logger Logger = LogManager.GetCurrentClassLogger();

        public ConfigurationViewPresenter(ConfigurationView view, CustomXmlSerializer<Configuration> xmlSerializer)
        {
            // Both fields must be assigned before the calls below, because LoadConfiguration uses
            // the serializer and the other steps use the view.
            this._view = view;
            this._xmlSerializer = xmlSerializer;

            //初期化
            this._initConf = this.LoadConfiguration();
            // Data sources are bound here, before the form's Load event, so that
            // ApplyConfiguration in LoadView can select items by their value.
            this.InitializeView();
            // Handlers are attached after binding; from here on, changing ChkDateRange raises
            // UseRageChanged.
            this.SetEvent();
        }

        /// <summary>
        /// コンポーネントの初期化
        /// </summary>
        private void InitializeView()
        {
            // コンボ
            this._view.CmbFileSaveAction.DataSource =
                 EnumDisplayAttribute.GetDisplayNames<FileSaveActionType>().ToList();

            // Offers thread counts 1 to 5; SelectedIndex 0 elsewhere therefore means one thread.
            this._view.CmbThreadCount.DataSource = CreateNumericRange(1, 5);

            this._view.OtherSiteHierarchry.DataSource =
                 EnumDisplayAttribute.GetDisplayNames<DownloadSiteHierarchy>().ToList();

            //-----------------------
            // 期間設定
            //-----------------------
            // 初期年
            this._view.CmbStartYear.DataSource =
                CreateNumericRange(1990, DateTime.Now.Year);
            // Every month is offered days 1 to 31, so dates such as month 2 day 30 can be picked;
            // ValidateConfiguratiton is where these are rejected.
            this._view.CmbStartMonth.DataSource =
                CreateNumericRange(1, 12);
            this._view.CmbStartDay.DataSource =
                CreateNumericRange(1, 31);

            // 終了年
            this._view.CmbEndYear.DataSource =
                CreateNumericRange(1990, DateTime.Now.Year);
            this._view.CmbEndMonth.DataSource =
                CreateNumericRange(1, 12);
            this._view.CmbEndDay.DataSource =
                CreateNumericRange(1, 31);

            //-----------------
            // ピクシブ向け
            //-----------------
            this._view.CmbPixivContents.DataSource =
                EnumDisplayAttribute.GetDisplayNames<PixivContentsType>().ToList();

        }

        /// <summary>
        /// Builds consecutive integers paired with their text, e.g. (1, 12) gives a count of 12 - 1
        /// + 1 = 12 pairs (1,"1")…(12,"12"). The (int) casts on SelectedValue later need the combo
        /// to return the boxed int key, or they throw InvalidCastException.
        /// </summary>
        private static List<KeyValuePair<int,string>> CreateNumericRange(int start, int end)
        {
          return  Enumerable.Range(start, end - start + 1)
                .Select(i => new KeyValuePair<int, string>(i, i.ToString()))
                .ToList();
        }

        /// <summary>
        /// Each handler is a lambda, so none of them can be detached later; the presenter stays
        /// attached for as long as the form lives.
        /// </summary>
        private void SetEvent()
        {
            //フォーム表示イベント
            this._view.Load += (sender, args) => this.LoadView();

            //OK押下イベント
            this._view.BtnOk.Click += (sender, args) => this.OkButtonClicked();
            //Cancel押下イベント
            this._view.BtnCancel.Click += (sender, args) => this.CancelButtonClicked();
            //初期値入力ボタン押下時
            this._view.BtnInitialize.Click += (sender, args) => this.InitializeConfButtonClicked();
            //出力先ボタン押下時
            this._view.BtnOutputDirectory.Click += (sender, args) => this.OutputDirectoryButtonClicked();
            //アプリケーション認証ボタン押下時
            this._view.BtnAppAuth.Click += (sender, args) => this.ApplicationAuthButtonClicked();

            // 日付のチェック
            this._view.ChkDateRange.CheckedChanged += (sender, args) => this.UseRageChanged();

        }

        /// <summary>
        /// 入力フォーム表示時
        /// </summary>
        private void LoadView()
        {
            // Control values are applied first, and the authentication result below may then
            // overwrite the download count and thread selection.
            this.ApplyConfiguration(this._initConf);

            // Any exception here, including a NullReferenceException if _initConf is null, ends in
            // the catch, which applies the fixed limit of 30.
            try
            {
                // Authenticates with the saved credentials and not with what is typed in
                // AppAuthControl, which the auth button uses.
                var autInfo = ApplicationAuth.Authenticate(this._initConf.ApplicationAuthentication);

                if (autInfo.IsAuthenticated)
                {
                    // When authenticated, the user may edit the download count and thread count,
                    // and the applied values are kept.
                    this._view.NudMaxDownloadCount.Enabled = true;
                    this._view.CmbThreadCount.Enabled = true;

                }
                else
                {
                    this._view.NudMaxDownloadCount.Enabled = false;
                    // Without authentication the count is forced to the returned Limit. If Limit
                    // lies outside the control's Minimum..Maximum, NumericUpDown throws
                    // ArgumentOutOfRangeException and control passes to the catch.
                    this._view.NudMaxDownloadCount.Value = autInfo.Limit;

                    this._view.CmbThreadCount.Enabled = false;
                    // Index 0 selects one thread, the first item of the 1–5 list.
                    this._view.CmbThreadCount.SelectedIndex = 0;
                }
            }
            catch(Exception ex)
            {
                Logger.Warn(ex);

                // Fallback limit used whenever authentication cannot be completed.
                this._view.NudMaxDownloadCount.Value = 30;
                this._view.NudMaxDownloadCount.Enabled = false;

                this._view.CmbThreadCount.Enabled = false;
                this._view.CmbThreadCount.SelectedIndex = 0;
            }   

        }

        /// <summary>
        /// 設定情報を読み込む。
        /// </summary>
        private Configuration LoadConfiguration()
        {
            // A failed read is logged and does not propagate, so the dialog still opens with
            // defaults.
            try
            {
                Logger.Info("設定の読込を開始します");
                return this._xmlSerializer.Deseriaize();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "設定の読込に失敗しました。");
                // Falls back to the built-in defaults; these are not written to disk until OK
                // succeeds.
                return Configuration.CreateInitConf();
            }
        }

        /// <summary>
        /// OKボタン押下時
        /// </summary>
        private void OkButtonClicked()
        {
            // 検証
            Logger.Info("設定情報を検証します");
            // Every failed rule adds a message, so an empty array means the values can be saved.
            var errors = this.ValidateConfiguratiton();

            // On error the messages are shown one per line and the dialog stays open, so the user
            // can correct the input and press OK again.
            if (errors.Length > 0)
            {
                System.Windows.Forms.MessageBox.Show
                    (this._view, string.Join(Environment.NewLine, errors), Properties.Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                // シリアライズ
                Logger.Info("設定情報をファイルに保存します");
                // Exceptions from Serialize are not caught here; if one is thrown, the dialog does
                // not close.
                this._xmlSerializer.Serialize(this.CreateConfiguration());

                // 閉じる
                this._view.DialogResult = DialogResult.OK;
                // DialogResult is set before Close so that the caller of ShowDialog receives OK.
                this._view.Close();
            }
        }

        /// <summary>
        /// Cancelボタン押下時
        /// </summary>
        private void CancelButtonClicked()
        {
            // 閉じる
            this._view.DialogResult = DialogResult.Cancel;
            // Nothing is serialized, so the stored settings stay as they were.
            this._view.Close();
        }

        /// <summary>
        /// 初期値入力ボタン押下時
        /// </summary>
        private void InitializeConfButtonClicked()
        {
            // Asks for confirmation first, because the reset replaces every control value at once.
            var dialogResult = System.Windows.Forms.MessageBox.Show(
                this._view, "初期設定に戻しますがよろしいですか？", "確認画面", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);

            // Only the controls are reset; the file changes only if OK is pressed later, and the
            // enabled state of the count and thread controls is left as it was.
            if (dialogResult == DialogResult.OK)
            {
                Logger.Info("設定を初期設定に戻します。");
                // コントロールに対する初期の値を入力する
                this.ApplyConfiguration(Configuration.CreateInitConf());

            }

        }

        /// <summary>
        /// 出力ディレクトリボタン押下時
        /// </summary>
        private void OutputDirectoryButtonClicked()
        {
            // The using block disposes the dialog after it is shown, whatever the user chose.
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "音声の保存先を選択してください";
                // Opens the browser at the current text so the user starts from the folder already
                // set.
                dialog.SelectedPath = this._view.TxtOutputDirectory.Text;
                var dialogResult = dialog.ShowDialog(this._view);

                // On Cancel the text box keeps its previous value.
                if (dialogResult == DialogResult.OK)
                {
                    this._view.TxtOutputDirectory.Text = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// アプリケーション認証ボタン押下時
        /// </summary>
        private void ApplicationAuthButtonClicked()
        {
            // Uses the credentials currently entered in the control, so the user can test new ones
            // before saving them with OK.
            var authInfo = this._view.AppAuthControl.AuthenticationInfo;

            try
            {
                // Follows the same decision as LoadView, and adds a message box for each outcome.
                var autInfo = ApplicationAuth.Authenticate(authInfo);

                if (autInfo.IsAuthenticated)
                {
                    this._view.NudMaxDownloadCount.Enabled = true;
                    this._view.CmbThreadCount.Enabled = true;

                    System.Windows.Forms.MessageBox.Show
                        (this._view, "アプリケーション認証に成功しました。", "PixcelDL", MessageBoxButtons.OK, MessageBoxIcon.Information);

                }
                else
                {
                    this._view.NudMaxDownloadCount.Enabled = false;
                    this._view.CmbThreadCount.Enabled = false;
                    // The limit is applied after the controls are disabled; an out-of-range Limit
                    // throws and is handled by the catch below.
                    this._view.NudMaxDownloadCount.Value = autInfo.Limit;

                    System.Windows.Forms.MessageBox.Show
                        (this._view, "アプリケーション認証に失敗しました。", "PixcelDL", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }


            }
            catch (Exception ex)
            {
                Logger.Warn(ex);

                // Same fallback limit of 30 as LoadView uses when authentication throws.
                this._view.NudMaxDownloadCount.Value = 30;
                this._view.NudMaxDownloadCount.Enabled = false;
                this._view.CmbThreadCount.Enabled = false;

                System.Windows.Forms.MessageBox.Show
                    (this._view, "アプリケーション認証に失敗しました。", "PixcelDL", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
           

        }


        /// <summary>
        /// 設定を反映する
        /// </summary>
        /// <param name="conf"></param>
        private void ApplyConfiguration(Configuration conf)
        {
            // A null configuration leaves every control as it is.
            if (conf == null)
            {
                return;
            }

            this._view.TxtOutputDirectory.Text = conf.OutputDirectory;
            // NumericUpDown throws ArgumentOutOfRangeException for a value outside its
            // Minimum..Maximum range.
            this._view.NudMaxDownloadCount.Value = conf.MaxDownloadCount;
            this._view.CmbThreadCount.SelectedValue = conf.DownloadThreads;
            this._view.CmbFileSaveAction.SelectedValue = conf.FileSaveAction;
            this._view.ChkTopMost.Checked = conf.TopMost;

            // CheckedChanged fires only if this changes the checkbox state, so the date combos are
            // enabled or disabled here only when the value differs from the current one.
            this._view.ChkDateRange.Checked = conf.UseDateRange;
            // 開始期間
            this._view.CmbStartYear.SelectedValue = conf.StartDateRange.Year;
            // Each part is selected by its key; the year list covers only 1990 to the current
            // year.
            this._view.CmbStartMonth.SelectedValue = conf.StartDateRange.Month;
            this._view.CmbStartDay.SelectedValue = conf.StartDateRange.Day;
            // 終了期間
            this._view.CmbEndYear.SelectedValue = conf.EndDateRange.Year;
            this._view.CmbEndMonth.SelectedValue = conf.EndDateRange.Month;
            this._view.CmbEndDay.SelectedValue = conf.EndDateRange.Day;

            // Joined with commas so that the Split in CreateConfiguration reads the list back,
            // e.g. ["cat","dog"] gives "cat,dog". Split does not trim, so "cat, dog" would come
            // back as "cat" and " dog".
            this._view.TxtTargetString.Text = string.Join(",", conf.TargetFilters.ToArray());
            // Each extension has its own checkbox; the list order does not matter here.
            this._view.ChkTargetPng.Checked = conf.Extensions.Contains(Extension.Png);
            this._view.ChkTargetGif.Checked = conf.Extensions.Contains(Extension.Gif);
            this._view.ChkTargetBmp.Checked = conf.Extensions.Contains(Extension.Bmp);
            this._view.ChkTargetJpg.Checked = conf.Extensions.Contains(Extension.Jpg);
            this._view.ChkTargetTif.Checked = conf.Extensions.Contains(Extension.Tif);
            this._view.ChkTargetJpeg.Checked = conf.Extensions.Contains(Extension.Jpeg);
            this._view.ChkTargetTiff.Checked = conf.Extensions.Contains(Extension.Tiff);
            this._view.ChkTargetSvg.Checked = conf.Extensions.Contains(Extension.Svg);

            this._view.TxtNonTargetString.Text = string.Join(",", conf.NontargetFilters.ToArray());

            // 画像サイズ
            if(conf.TargetImageWidth.HasValue)
            {
                this._view.NudImageWidthCondition.Value = conf.TargetImageWidth.Value;
            }
            else
            {
                // Clearing the text shows "no limit", and CreateConfiguration reads blank text
                // back as a null width.
                this._view.NudImageWidthCondition.Text = null;
            }

            if (conf.TargetImageHeight.HasValue)
            {
                this._view.NudImageHeightCondition.Value = conf.TargetImageHeight.Value;
            }
            else
            {
                this._view.NudImageHeightCondition.Text = null;
            }

            this._view.PixivAuth.AuthenticationInfo = conf.PixivAuth;
            this._view.ChkPixivFileNameIllustTitle.Checked = conf.PixivConf.UseIllustrationTitle;
            this._view.CmbPixivContents.SelectedValue = conf.PixivConf.TargetContentsType;


            this._view.NicoNicoAuth.AuthenticationInfo = conf.NicoNicoSeigaAuth;
            this._view.ChkNicoNicoFileNameIllustTitle.Checked = conf.NicoNicoConf.UseIllustrationTitle;

            this._view.AppAuthControl.AuthenticationInfo = conf.ApplicationAuthentication;

            // -----------------------
            // その他のサイト
            // -----------------------
            this._view.OtherSiteHierarchry.SelectedValue = conf.DownloadSiteHierarchy;
        }


        /// <summary>
        /// 設定情報を作成する。
        /// </summary>
        /// <returns></returns>
        private Configuration CreateConfiguration()
        {
            // Builds a new object from the controls alone; no values are carried over from
            // _initConf.
            return new Configuration
            {
                OutputDirectory = this._view.TxtOutputDirectory.Text,
                MaxDownloadCount = (int)this._view.NudMaxDownloadCount.Value,
                DownloadThreads = (int)this._view.CmbThreadCount.SelectedValue,
                FileSaveAction = (FileSaveActionType)this._view.CmbFileSaveAction.SelectedValue,
                TopMost = this._view.ChkTopMost.Checked,

                UseDateRange = this._view.ChkDateRange.Checked,
                StartDateRange = this.CreateStartRange(),
                EndDateRange = this.CreateEndRange(),

                TargetFilters =
                    this._view.TxtTargetString.Text?.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList() ??
                    new List<string>(),
                Extensions = this.CreateTargetExtensions() ?? new List<Extension>(),

                NontargetFilters =
                    this._view.TxtNonTargetString.Text?.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList() ??
                    new List<string>(),
                TargetImageWidth = string.IsNullOrWhiteSpace(this._view.NudImageWidthCondition.Text) ? ((int?)null) : (int)this._view.NudImageWidthCondition.Value,
                TargetImageHeight = string.IsNullOrWhiteSpace(this._view.NudImageHeightCondition.Text) ? ((int?)null) : (int)this._view.NudImageHeightCondition.Value,

                //-------------------------
                // そのほかのサイト
                //-------------------------
                DownloadSiteHierarchy = (DownloadSiteHierarchy)this._view.OtherSiteHierarchry.SelectedValue,

                //-------------------------
                // ピクシブ向け
                //-------------------------
                PixivAuth = this._view.PixivAuth.AuthenticationInfo,
                PixivConf = new PixivConfiguration
                {
                    UseIllustrationTitle = this._view.ChkPixivFileNameIllustTitle.Checked,
                    TargetContentsType = (PixivContentsType)this._view.CmbPixivContents.SelectedValue
                },
                NicoNicoSeigaAuth = this._view.NicoNicoAuth.AuthenticationInfo,
                NicoNicoConf = new NicoNicoConfiguration
                {
                    UseIllustrationTitle = this._view.ChkNicoNicoFileNameIllustTitle.Checked,
                },
                ApplicationAuthentication = this._view.AppAuthControl.AuthenticationInfo

            };


        }

        //---------------------------------
        // 以下、共通メソッド
        //---------------------------------

        /// <summary>
        /// チェックされている拡張子を作成する。
        /// </summary>
        /// <returns></returns>
        private List<Extension> CreateTargetExtensions()
        {
            // Returns a new list on every call, never null, so callers may count or store it
            // directly.
            var extensions = new List<Extension>();

            // Extensions are added in a fixed order (Png, Gif, Bmp, Jpg, Tif, Jpeg, Tiff, Svg),
            // whatever order the boxes were checked in.
            if (this._view.ChkTargetPng.Checked)
            {
                extensions.Add(Extension.Png);
            }
            if (this._view.ChkTargetGif.Checked)
            {
                extensions.Add(Extension.Gif);
            }
            if (this._view.ChkTargetBmp.Checked)
            {
                extensions.Add(Extension.Bmp);
            }
            if (this._view.ChkTargetJpg.Checked)
            {
                extensions.Add(Extension.Jpg);
            }
            if (this._view.ChkTargetTif.Checked)
            {
                extensions.Add(Extension.Tif);
            }
            if (this._view.ChkTargetJpeg.Checked)
            {
                extensions.Add(Extension.Jpeg);
            }
            if (this._view.ChkTargetTiff.Checked)
            {
                extensions.Add(Extension.Tiff);
            }
            if (this._view.ChkTargetSvg.Checked)
            {
                extensions.Add(Extension.Svg);
            }

            return extensions;

        }

        /// <summary>
        /// 開始日時の作成する
        /// </summary>
        /// <returns></returns>
        private DateRange CreateStartRange() => new DateRange(
                    (int)this._view.CmbStartYear.SelectedValue,
                    (int)this._view.CmbStartMonth.SelectedValue,
                    (int)this._view.CmbStartDay.SelectedValue);

        /// <summary>
        /// 終了日時の作成する
        /// </summary>
        /// <returns></returns>
        private DateRange CreateEndRange() => new DateRange(
                    (int)this._view.CmbEndYear.SelectedValue,
                    (int)this._view.CmbEndMonth.SelectedValue,
                    (int)this._view.CmbEndDay.SelectedValue);

        /// <summary>
        /// 設定情報の検証を行う
        /// </summary>
        /// <returns></returns>
        private string[] ValidateConfiguratiton()
        {
            // Collects every failing rule rather than stopping at the first, so the user sees all
            // problems at once.
            var list = new List<string>();

            // 拡張子
            if (this.CreateTargetExtensions().Count == 0)
            {
                list.Add("対象の拡張子が設定されていません。");
            }

            // 対象文字列
            if (this._view.TxtTargetString.Text?.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).Count() > 5)
            {
                // Counts entries without empty ones: "a,,b,c,d,e,f" has 6 entries and fails. If
                // Text is null, ?. gives a null count, null > 5 is false, and no error is added.
                list.Add("・対象の文字列の設定数は5つ以内で設定して下さい。");
            }

            // 除外文字列
            if (this._view.TxtNonTargetString.Text?.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).Count() > 5)
            {
                list.Add("・除外の文字列の設定数は5つ以内で設定して下さい。");
            }

            // 日付の制約
            try
            {
                // Runs whether or not the date range checkbox is on, so an invalid period blocks
                // saving in both cases.
                var start = this.CreateStartRange().GetDateTime();
                var end = this.CreateEndRange().GetDateTime();
                // Equal start and end dates pass; only an end date earlier than the start fails.
                if (end < start)
                {
                    list.Add("対象の期間の設定が間違っています。");
                }
            }
            catch (Exception)
            {
                // Any exception from building or converting either date, such as an impossible day
                // for the chosen month, is reported with the same message as a reversed range.
                list.Add("対象の期間の設定が間違っています。");
            }


            return list.ToArray();

        }

        /// <summary>
        /// 使用期間の変更時
        /// </summary>
        private void UseRageChanged()
        {
            var list = new List<ComboBox>
            {
                this._view.CmbStartYear,
                this._view.CmbStartMonth,
                this._view.CmbStartDay,
                this._view.CmbEndYear,
                this._view.CmbEndMonth,
                this._view.CmbEndDay
            };

            // All six date combos follow the checkbox together, so the range can only be edited
            // while it is enabled.
            list.ForEach(ctr => ctr.Enabled = this._view.ChkDateRange.Checked);

        }

    }
}
