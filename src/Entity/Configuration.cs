/*
 * Holds the user settings that the site classes read when filtering and downloading, and is
 * written to and read from XML as a whole through its public properties. CreateInitConf supplies
 * the values used when no saved file can be read. The list properties start empty rather than
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PixelDL.Enums;

namespace PixelDL.Entity
{
    /// <summary>
    /// 設定情報
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// 出力先フォルダ
        /// </summary>
        public string OutputDirectory { get; set; }

        /// <summary>
        /// 最大ダウンロード数
        /// </summary>
        public int MaxDownloadCount { get; set; }

        /// <summary>
        /// ダウンロードスレッド数
        /// </summary>
        public int DownloadThreads { get; set; }

        /// <summary>
        /// ファイルが存在している場合の処理
        /// </summary>
        public FileSaveActionType FileSaveAction { get; set; }

        /// <summary>
        /// 最前面に表示するか
        /// </summary>
        public bool TopMost { get; set; }

        /// <summary>
        /// 期間を指定するか
        /// </summary>
        public bool UseDateRange { get; set; }

        /// <summary>
        /// 開始期間
        /// </summary>
        public DateRange StartDateRange { get; set; }

        /// <summary>
        /// 終了期間
        /// </summary>
        public DateRange EndDateRange { get; set; }

        /// <summary>
        /// 対象の文字列
        /// </summary>
        public List<string> TargetFilters { get; set; } = new List<string>();

        /// <summary>
        /// 対象の拡張子
        /// </summary>
        public List<Extension> Extensions { get; set; } = new List<Extension>();

        /// <summary>
        /// 除外の文字列
        /// </summary>
        public List<string> NontargetFilters { get; set; } = new List<string>();

        /// <summary>
        /// 対象の画像の最小幅。未設定の場合は条件なし
        /// </summary>
        public int? TargetImageWidth { get; set; }

        /// <summary>
        /// 対象の画像の最小高さ。未設定の場合は条件なし
        /// </summary>
        public int? TargetImageHeight { get; set; }

        /// <summary>
        /// その他のサイトでダウンロードする階層
        /// </summary>
        public DownloadSiteHierarchy DownloadSiteHierarchy { get; set; }

        /// <summary>
        /// pixivの認証情報
        /// </summary>
        public AuthenticationInfo PixivAuth { get; set; }

        /// <summary>
        /// ニコニコ静画の認証情報
        /// </summary>
        public AuthenticationInfo NicoNicoSeigaAuth { get; set; }

        /// <summary>
        /// アプリケーションの認証情報
        /// </summary>
        public AuthenticationInfo ApplicationAuthentication { get; set; }

        /// <summary>
        /// pixiv向けの設定
        /// </summary>
        public PixivConfiguration PixivConf { get; set; }

        /// <summary>
        /// ニコニコ静画向けの設定
        /// </summary>
        public NicoNicoConfiguration NicoNicoConf { get; set; }

        /// <summary>
        /// 初期設定を作成する。
        /// 未認証の制限(30件、1スレッド)のまま、すぐにダウンロードできる値にする。
        /// </summary>
        public static Configuration CreateInitConf()
        {
            // DateTime.Today has no time part, so the end range is today's date, and SiteBase
            // treats that end day as inclusive.
            var today = DateTime.Today;
            // All three authentication objects and both site configurations are created empty
            // rather than left null. Extensions lists every Extension value, so no file type is
            // filtered out at first. Existing files are skipped. The 1990-01-01 start only applies
            // once UseDateRange is turned on, and it stays false here.
            return new Configuration
            {
                OutputDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                MaxDownloadCount = 30,
                DownloadThreads = 1,
                FileSaveAction = FileSaveActionType.Skip,
                StartDateRange = new DateRange(1990, 1, 1),
                EndDateRange = new DateRange(today.Year, today.Month, today.Day),
                Extensions = Enum.GetValues(typeof(Extension)).Cast<Extension>().ToList(),
                DownloadSiteHierarchy = DownloadSiteHierarchy.First,
                PixivAuth = new AuthenticationInfo(),
                NicoNicoSeigaAuth = new AuthenticationInfo(),
                ApplicationAuthentication = new AuthenticationInfo(),
                PixivConf = new PixivConfiguration(),
                NicoNicoConf = new NicoNicoConfiguration(),
            };
        }
    }
}
