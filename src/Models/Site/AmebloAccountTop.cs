using HtmlAgilityPack;
using PixelDL.Entity;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Timers;

namespace PixelDL.Models.Site
{
    /// <summary>
    /// AmebaブログのアカウントTOPからのダウンロードを行うモデルクラス。
    /// ブログ記事からのダウンロードは行わない。
    /// </summary>
    class AmebloAccountTop
        : SiteBase, ISite
    {
        /// <summary>
        /// ダウンロードリスト取得用のスレッド。
        /// ダウンロード処理と同時にリストアップ処理を行うが、
        /// 当サイトの場合はリスト取得にもネットワークのやり取りを行うため、
        /// ダウンロードリストの取得処理をスレッドで行い、月単位で区切りを作り、処理を進める。
        /// </summary>
        private readonly Thread DownloadListGetterThread;

        /// <summary>
        /// デフォルトコンストラクタ
        /// </summary>
        /// <param name="conf"></param>
        internal AmebloAccountTop(Configuration conf) : base(conf)
        {
            // スレッドの設定
            DownloadListGetterThread = new Thread(GetDownloadList);
        }

        /// <summary>
        /// ダウンロードを開始して、ダウンロードリストの取得を始める。
        /// このあとはアプリケーション側でモデルからダウンロードリストを取得して、ダウンロードを進めて行く。
        /// </summary>
        /// <param name="url">ダウンロード対象のユーザーURL</param>
        public void Download(string url)
        {
            // Only absolute http or https addresses pass; a null url makes the comparison false
            // and is rejected the same way.
            if(url?.StartsWith("http", StringComparison.InvariantCultureIgnoreCase) != true)
            {
                throw new ApplicationException(@"選択されているサイトをご確認下さい。");
            }
            // The blog host must appear in the address; anything else is treated as the wrong site
            // being selected.
            var indexOfAmeblo = url.IndexOf("ameblo.jp/");
            if(indexOfAmeblo == -1)
            {
                throw new ApplicationException(@"選択されているサイトをご確認下さい。");
            }
            var indexOfSlash = url.IndexOf('/', indexOfAmeblo + "ameblo.jp/".Length);
            url = indexOfSlash == -1 ? url : url.Substring(0, indexOfSlash);

            // ダウンロードのステータスを切り替え
            this.Status = Enums.Status.Downloading;

            // The status is set before the thread starts so the list loop sees Downloading; any
            // failure to start reverts it to Error and rethrows.
            try
            {
                // The list is fetched on its own thread because each month needs a network
                // request, while the timer lets downloads proceed as items arrive.
                DownloadListGetterThread.Start(url);
                StartDownloadListuppedTimer(10, 10);
            }
            catch
            {
                this.Status = Enums.Status.Error;
                throw;
            }
        }

        /// <summary>
        /// ダウンロードリストの取得。
        /// 月単位でリストを取得して行く。
        /// </summary>
        /// <param name="targetUrl"></param>
        private void GetDownloadList(object targetUrl)
        {
            // 開始月。未設定の場合は現在日時。
            var currentDate = _configuration.UseDateRange ? _configuration.EndDateRange.GetDateTime() : DateTime.Now;
            // 終了月。未設定の場合は最古の年月。
            var endDate = _configuration.UseDateRange ? _configuration.StartDateRange.GetDateTime() : new DateTime(1990, 12, 31);
            // A month page that cannot be read, or an image address without a date folder, ends the
            // list with the Error status; a stop, which aborts this thread, is not an error.
            try
            {
                // One client is reused for every month the loop walks backwards through.
                using (var wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;

                    // ダウンロードリストが取得終了するか、設定した範囲の画像リストアップが完了するまで繰り返す。
                    do
                    {
                        // url の - 以降は "/imagelist-yyyyMM.html" で月が変わるとリンク先がかわる。
                        var targetHtml = wc.DownloadString($"{targetUrl}/imagelist-{currentDate:yyyyMM}.html");
                        var doc = new HtmlDocument();
                        doc.LoadHtml(targetHtml);
                        // リストに含まれている画像Urlをダウンロードリストに記憶する。
                        var imgElements = doc.DocumentNode.SelectNodes("//li//noscript/img");
                        // SelectNodes returns null when a month has no images, so an empty month is
                        // skipped and the loop moves on.
                        if (imgElements != null)
                        {
                            foreach (var liImgElm in imgElements)
                            {
                                string photo_name = liImgElm.GetAttributeValue("alt", null);
                                string image_src = liImgElm.GetAttributeValue("src", null);

                                // The second path segment of the image address must be a date folder
                                // like "20180305/"; otherwise ParseExact throws and the list ends in
                                // Error.
                                Uri imageUri = new Uri(image_src);
                                string photo_ext = Path.GetExtension(imageUri.LocalPath);
                                // Drops the query string, when there is one, so the stored address
                                // points at the image itself.
                                string imgurl = imageUri.Query.Length == 0 ? imageUri.AbsoluteUri : imageUri.AbsoluteUri.Replace(imageUri.Query, "");
                                string photo_date = imageUri.Segments[2];

                                AddDownloadItem(
                                    new DownLoadItem(
                                        imgurl,
                                        DateTime.ParseExact(photo_date, "yyyyMMdd/", null),
                                        photo_name + photo_ext,
                                        _configuration.OutputDirectory,
                                        _configuration)
                                    );
                            }
                        }

                        // ダウンロード対象の月を変更する
                        currentDate = currentDate.AddMonths(-1);
                    } while (Status != Enums.Status.Ended && (endDate < currentDate) && !_isDownloadItemListuped);
                }
                // 対象の月をすべて読み込んだのでリストアップ終了
                _isDownloadItemListuped = true;
            }
            catch (Exception ex)
            {
                // A stop ends the list quietly, whether its abort arrives as it is or, from Mono's
                // WebClient, wrapped in a WebException.
                if ((Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) == 0)
                {
                    Logger.Error(ex);
                    this.Status = Enums.Status.Error;
                }
            }
        }

        /// <summary>
        /// ダウンロード停止メソッドの上書き。
        /// </summary>
        public override void StopDownload()
        {
            // Abort is only valid on a running thread; a finished or never-started thread is left
            // alone.
            if (DownloadListGetterThread.IsAlive)
            {
                DownloadListGetterThread.Abort();
            }

            base.StopDownload();
        }
    }
}
