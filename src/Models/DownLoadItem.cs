/*
 * Fetches a URL into memory and then hands the bytes to DownloadedItem, relaying that item's
 * status changes as its own. The shorter constructor takes the file name from the URL path.
 * SiteBase checks SaveFileName, DownLoadUrl and ImageDateTime against its filters before it queues
 * the item.
 */
using System;
using System.Net;
using PixelDL.Entity;
using PixelDL.Models.Site;

namespace PixelDL.Models
{
    /// <summary>
    /// URLから取得して保存するダウンロードアイテム。
    /// 取得したデータの保存は DownloadedItem が行う。
    /// </summary>
    class DownLoadItem : DownLoadItemBase, IDownLoadItem
    {
        /// <summary>
        /// Passed unchanged to DownloadedItem.
        /// </summary>
        private readonly Configuration _configuration;

        /// <summary>
        /// コンストラクタ。ファイル名はURLから取得する。
        /// </summary>
        /// <param name="url">ダウンロードするURL</param>
        /// <param name="imageDateTime">素材の作成日時</param>
        /// <param name="configuration">保存設定</param>
        public DownLoadItem(string url, DateTime? imageDateTime, Configuration configuration)
            : this(url, imageDateTime, SiteBase.GetFileNameFromUrl(url), configuration.OutputDirectory, configuration)
        {
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="url">ダウンロードするURL</param>
        /// <param name="imageDateTime">素材の作成日時</param>
        /// <param name="fileName">保存ファイル名</param>
        /// <param name="outputDirectory">保存先フォルダ。保存は設定の出力先に対して行う</param>
        /// <param name="configuration">保存設定</param>
        public DownLoadItem(string url, DateTime? imageDateTime, string fileName, string outputDirectory, Configuration configuration)
        {
            this.DownLoadUrl = url;
            this.ImageDateTime = imageDateTime;
            // SaveFileName stays settable after construction, unlike the URL and the date.
            this.SaveFileName = fileName;
            this._configuration = configuration;
        }

        /// <summary>
        /// ダウンロードするURL
        /// </summary>
        public string DownLoadUrl { get; }

        /// <summary>
        /// 素材の作成日時
        /// </summary>
        public DateTime? ImageDateTime { get; }

        /// <summary>
        /// 保存するファイル
        /// </summary>
        public string SaveFileName { get; set; }

        /// <summary>
        /// URLから取得して保存する
        /// </summary>
        public void Save()
        {
            // Marked as downloading before the blocking request starts.
            this.Status = Enums.Status.Downloading;
            byte[] image;
            try
            {
                using (var client = new WebClient())
                {
                    // DownloadData blocks the calling worker thread until the whole body is in
                    // memory.
                    image = client.DownloadData(this.DownLoadUrl);
                }
            }
            catch (Exception e)
            {
                // Any failure is logged, marks the item as Error and skips saving, so the
                // exception does not reach the worker loop.
                Logger.Trace(e);
                this.Status = Enums.Status.Error;
                return;
            }

            var item = new DownloadedItem(this.SaveFileName, this.ImageDateTime, image, this._configuration);
            // Subscribed before Save so that every status DownloadedItem reports while saving,
            // including its final one, becomes this item's status.
            item.StatusChanged += status => this.Status = status;
            item.Save();
        }
    }
}
