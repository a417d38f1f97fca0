/*
 * Builds a download list for an account's photo albums from JSON embedded in pages shown in a
 * Chromium browser control. Download loads the album page. When that page finishes loading,
 * LoadImageList takes JSON from the last AF_initDataCallback script, and data passed up later by
 * the request handler reaches ReceiveLazyLoadedData, which cuts out a JSON fragment of its own.
 * Both routes feed AddDownloadItems, which works under one lock and, for each image, either
 * unpacks a zip into in-memory items or fetches the photo's page and adds its addresses through
 * AddDownloadChildItem. Status must be Downloading for new items to be taken, and the listup timer
 * is stopped while each image is handled and restarted after it.
 */
using CefSharp.WinForms;
using HtmlAgilityPack;
using PixelDL.Compornent;
using PixelDL.Entity;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Json;
using System.Linq;
using System.Net;
using System.Text;
using System.Timers;

namespace PixelDL.Models.Site
{
    /// <summary>
    /// GooglePlusのフォトアルバムのダウンロードを行うモデルクラス
    /// </summary>
    class GooglePlus : SiteWithCefBrowserBase, ISite
    {
        /// <summary>
        /// ダウンロードリスト生成時のロックオブジェクト
        /// </summary>
        private readonly object _lockObject = new object();

        #region コンストラクタ
        /// <summary>
        /// デフォルトコンストラクタ
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="cefWebBrowser"></param>
        public GooglePlus(Configuration configuration, ChromiumWebBrowser cefWebBrowser) : base(configuration, cefWebBrowser)
        {
            if (cefWebBrowser == null)
            {
                throw new ArgumentNullException("cefWebBrowser");
            }

            // この値を0, 100取得する処理が 再生/停止のボタンをクリックする事になる。
            CefClickPoint = new Point(0, 100);

            /*
             * ページをロードしたイベントのイベントハンドラを登録する
             */
            AddFrameLoadEndedDelegate(LoadImageList);

            /*
             * ハンドリングハンドラから返されたデータからダウンロードリストのアップを行うハンドラを登録する
             */
            CefRequestHandler.ReceivedDataEvent += ReceiveLazyLoadedData;
        }
        #endregion

        #region データ受信時の処理

        /// <summary>
        /// 遅延ロード画像リストを受け取るイベントハンドラ
        /// </summary>
        /// <param name="data"></param>
        private void ReceiveLazyLoadedData(byte[] data)
        {
            // デフォルトのページ読込画像のダウンロードリストが生成される前はなにもしない
            if (!ReadFirstPage)
            {
                // Data that arrives in any of these three states is dropped, not kept for later.
                return;
            }

            // すでにダウンロードのアップが終ったら以下の処理は行わない。
            if (_isDownloadItemListuped)
            {
                return;
            }

            // 現在ダウンロード中以外はなにもしない。
            if (Status != PixelDL.Enums.Status.Downloading)
            {
                return;
            }

            // Any failure below, such as a payload that is not JSON of the expected shape or
            // markers that give a negative length, is swallowed, so a bad response costs only its
            // own images.
            try
            {
                /* データから、画像一覧の内容の部分を抽出する */
                string dataString = Encoding.UTF8.GetString(data);
                int indexJsonStart = dataString.IndexOf("\":");
                if (indexJsonStart == -1)
                {
                    return;
                }
                indexJsonStart += "\":".Length;

                int indexJsonEnd = dataString.LastIndexOf("}]");
                if (indexJsonEnd == -1 && indexJsonStart > indexJsonEnd)
                {
                    return;
                }

                // The fragment runs from just after the first `":` to just before the last `}]`;
                // for `{"k":[1]}]` the start is 5 and the end is 8, giving `[1]`.
                var dataJsonString = dataString.Substring(indexJsonStart, indexJsonEnd - indexJsonStart);
                AddDownloadItems(dataJsonString);
            }
            catch (Exception)
            {
                // 取得できないデータは排除
            }
        }

        /// <summary>
        /// ダウンロードアイテムリストに、取得した値からダウンロードアイテムをリストに追加する
        /// </summary>
        /// <param name="jsonString"></param>
        private void AddDownloadItems(string jsonString)
        {
            if (string.IsNullOrEmpty(jsonString))
            {
                return;
            }

            // LoadImageList and ReceiveLazyLoadedData both call here, so the lock keeps two
            // batches from being listed at once; the detail pages fetched below are downloaded
            // while the lock is held.
            lock (_lockObject)
            {
                var rootJsonValue = JsonValue.Parse(jsonString);
                // The first nested value of the root is the album-list id used to build each
                // photo's album address below, and the root's second element is the list of
                // images.
                string imagelistId = ((string)rootJsonValue[0][0][0]).Trim('"');
                var imageList = rootJsonValue[1];

                /*
                 * それぞれのアルバムの画像の取得
                 */
                foreach (dynamic image in (IEnumerable<dynamic>)imageList)
                {
                    // ダウンロード停止中か、すでにダウンロードのアップが終ったら件ダウンロードのアップは行わない
                    // ループ途中から処理を抜けているので、定期的にチェック
                    if (Status != PixelDL.Enums.Status.Downloading || _isDownloadItemListuped)
                    {
                        // Checked again for each image because listing can be ended or stopped
                        // while the loop runs; returning here also releases the lock.
                        return;
                    }

                    // The timer is stopped here and restarted in finally, so its countdown begins
                    // again after every image, whether it was added, skipped or failed.
                    try
                    {
                        // まだ終る処理が完全ではないからか、データ取得中にタイマーがイベントを起こす場合がある。
                        StopDownloadListuppedTimer();

                        // The details array sits in the first value of the image's second element:
                        // index 1 holds the date text, index 8 the download address, and index 0
                        // the photo id used in the album address. When index 8 is null, the
                        // image's own first element is used instead.
                        var detailsObj = ((IEnumerable<dynamic>)((IEnumerable<dynamic>)image[1].Values).First()).First() as IEnumerable<dynamic>;

                        string dateStr = (string)detailsObj.Skip(1).First();
                        string downloadUrl = (string)detailsObj.Skip(8).First() ?? (string)image[0];

                        var downloadedDate = AnalyzeDateTime(dateStr);

                        // 指定範囲は処理を行わない。
                        // リストアップ終了はJSONで記載されていないので得られないスレッドの外で終了している。
                        if (!ContainTargetDateWithListupMark(downloadedDate))
                        {
                            // Images outside the configured date range are skipped, and the
                            // finally block still restarts the timer.
                            continue;
                        }


                        string fileName = GetFileName(downloadUrl);
                        string ext = Path.GetExtension(fileName);
                        // A .zip address is fetched and unpacked into items that already hold the
                        // image bytes, so no detail page is requested for each photo.
                        if (ext.Equals(".zip", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // 10枚以上ある場合にはzipダウンロードURLが含まれている。
                            // その場合にはzip圧縮の結果を読み取ってダウンロードしたい。
                            var zipDownloadItems = CreateZipDownloadItem(downloadUrl);
                            // CreateZipDownloadItem is an iterator, so the zip is downloaded only
                            // when this loop starts. An entry that cannot be decoded as an image
                            // throws into the catch below, and the entries added before it stay in
                            // the list.
                            foreach (var item in zipDownloadItems)
                            {
                                AddDownloadItem(item);
                            }
                        }
                        else
                        {
                            // ダウンロードリストに画像URL情報が含まれている画像については個別にダウンロード情報を取得する。
                            var url = "https://get.google.com/u/0/albumarchive/" + imagelistId + "/album/" + ((string)detailsObj.First()).Trim('"');

                            // 1枚の画像情報を読み込む処理はここで行っている。以下の処理はここのスレッドで処理ブロックにしていく
                            using (var wc = new WebClient())
                            {
                                wc.Encoding = Encoding.UTF8;
                                var targetHtmlDetail = wc.DownloadString(url);
                                var docDetail = new HtmlDocument();
                                docDetail.LoadHtml(targetHtmlDetail);
                                var dataScriptElement = docDetail.DocumentNode.SelectNodes("//script").Where(i => i.InnerHtml.StartsWith(@"AF_initDataCallback")).Last();

                                string htmlDetail = dataScriptElement.InnerHtml;
                                int indexDetailStart = htmlDetail.IndexOf("data:function(){return ");
                                // Trim strips runs of ')', ';' and '}' from both ends, so
                                // `[1,[2]]}});` becomes `[1,[2]]`.
                                string jsonDetailString = htmlDetail.Substring(indexDetailStart + "data:function(){return ".Length).Trim(')', ';', '}');

                                // The date from the list entry is passed down, so every address
                                // from this page gets the same date, or null when the date could
                                // not be read.
                                AddDownloadChildItem(jsonDetailString, downloadedDate);
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        // データが取れないよろしくないデータは取り込まない
                        Logger.Trace(ex);
                    }
                    finally
                    {
                        StartDownloadListuppedTimer(10, 5);
                    }
                }
            }
        }

        /// <summary>
        /// json文字列から1枚の写真の詳細情報を読み込んで、
        /// ダウンロードアイテムを作成する。
        /// </summary>
        /// <param name="jsonString"></param>
        /// <param name="imageDatetime"></param>
        private void AddDownloadChildItem(string jsonString, DateTime? imageDatetime)
        {
            if (string.IsNullOrEmpty(jsonString))
            {
                return;
            }
            
            var rootJsonValue = JsonValue.Parse(jsonString);
            // Each element under the root's [4][1] value holds an image address at index 1, and
            // each one becomes a separate item named by GetFileName.
            var rootImageObject = rootJsonValue[4][1];

            foreach (dynamic detail in rootImageObject)
            {
                var value = detail[1];
                var name = GetFileName(value);
                AddDownloadItem(new DownLoadItem(value, imageDatetime, name, _configuration.OutputDirectory, _configuration));
            }
        }

        /// <summary>
        /// 受け取った日時情報を正規化して取得
        /// </summary>
        /// <param name="dateString"></param>
        /// <returns></returns>
        private DateTime? AnalyzeDateTime(string dateString)
        {
            try
            {
                DateTime parsedDateTime;
                // Parsing with the current culture is tried first; the rules below run only when
                // it fails.
                if (DateTime.TryParse(dateString, out parsedDateTime))
                {
                    return parsedDateTime;
                }
                // Every part must be a whole number: a word, or an empty part from two separators
                // in a row, makes int.Parse throw and the method return null.
                var dateParts = dateString
                    .Split(new char[] { ':', '/', '-', ' ' })
                    .Select(i => int.Parse(i))
                    .ToArray();
                if (dateParts.Length < 3)
                {
                    return null;
                }
                // The position of a four-digit year sets the order: first means year-month-day,
                // third means day-month-year. Parts after the third are ignored, so "2018-03-05
                // 10:20" gives 5 March 2018 here.
                if (dateParts[0] > 1900)
                {
                    return new DateTime(dateParts[0], dateParts[1], dateParts[2]);
                }
                else if (dateParts[2] > 1900)
                {
                    return new DateTime(dateParts[2], dateParts[1], dateParts[0]);
                }
                else if(dateParts[1] > 12)
                {
                    // A middle part over 12 must be the day, so the order is month-day-year;
                    // "12/25/17" gives 25 December 2017, because two-digit years under 50 get 2000
                    // added.
                    return new DateTime(dateParts[2] > 1000 ? dateParts[2] : dateParts[2] < 50 ? dateParts[2] + 2000 : dateParts[2] + 1900, dateParts[0], dateParts[1]);
                }
                else
                {
                    // Two-digit years of 50 or more get 1900 added, so "5/4/80" gives year 1980.
                    return new DateTime(dateParts[2] < 50 ? dateParts[2] + 2000 : dateParts[2] + 1900, dateParts[1], dateParts[0]);
                }
            }
            catch (Exception ex)
            {
                // An impossible date, such as month 13, makes the DateTime constructor throw and
                // also returns null here.
                Logger.Trace(ex);
                return null;
            }
        }

        #endregion

        #region ダウンロード合図メソッド

        /// <summary>
        /// ダウンロード開始メソッド。
        /// </summary>
        /// <param name="url"></param>
        public void Download(string url)
        {
            if (url?.StartsWith("https:", StringComparison.InvariantCultureIgnoreCase) != true)
            {
                throw new ApplicationException(@"選択されているサイトをご確認下さい。");
            }
            if (url.IndexOf("google.com", StringComparison.InvariantCultureIgnoreCase) == -1)
            {
                throw new ApplicationException(@"選択されているサイトをご確認下さい。");
            }

            var accountId = url
                .Replace("https://plus.google.com/", "")
                .Replace("https://get.google.com/u/0/albumarchive/", "");
            int i = accountId.IndexOf('/');
            if (i > 0)
            {
                accountId = accountId.Substring(0, i);
            }

            // フォトアルバムTOPからのダウンロードリストを読み込む
            this.Status = Enums.Status.Downloading;

            // Status was set to Downloading before the page load because ReceiveLazyLoadedData and
            // AddDownloadItems ignore data in any other state.
            try
            {
                CefBrowser.Load($"https://get.google.com/u/0/albumarchive/{accountId}/albums/photos-from-posts");

                // ダウンロードリストのアップ終了を待つタイマーを開始する
                StartDownloadListuppedTimer(10, 5);
                StartEndKeyScrollTimer();
            }
            catch
            {
                // If loading cannot be started, Status becomes Error and the exception goes on to
                // the caller.
                this.Status = Enums.Status.Error;
                throw;
            }
        }

        #endregion

        #region ページ読込終了時処理

        /// <summary>
        /// 読み込んだページから画像リストを取得してダウンロードリストに追加する。
        /// </summary>
        /// <param name="html"></param>
        private void LoadImageList(string html)
        {
            try
            {
                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(html);
                var scriptElements = doc.DocumentNode.SelectNodes("//script");
                // Only the last script that starts with AF_initDataCallback is read; a page with
                // no script, or with no such script, throws, and the catch sets Error.
                var filteredElements = scriptElements.Where(i => i.InnerHtml.StartsWith(@"AF_initDataCallback"));
                var dataScriptElement = filteredElements.Last();

                string htmlBody = dataScriptElement.InnerHtml;
                int startIndex = htmlBody.IndexOf("data:function(){return ");
                string jsonString = htmlBody.Substring(startIndex + "data:function(){return ".Length).Trim(')', ';', '}');

                AddDownloadItems(jsonString);
            }
            catch (Exception ex)
            {
                // Unlike lazy-loaded data, a first page that cannot be read stops the download
                // with Error.
                Logger.Error(ex);
                this.Status = Enums.Status.Error;
            }
        }

        #endregion

        /// <summary>
        /// Downloads the whole zip into memory and yields one in-memory item, with no date, for
        /// each entry that decodes as an image at least as tall and as wide as the configured
        /// target size.
        /// </summary>
        private  IEnumerable<IDownLoadItem> CreateZipDownloadItem(string zipDownloadUrl)
        {
            using (WebClient webClient = new WebClient())
            {
                byte[] zipBinary = webClient.DownloadData(zipDownloadUrl);
                using (MemoryStream mem = new MemoryStream(zipBinary))
                {
                    using (ZipArchive zipArchive = new ZipArchive(mem))
                    {
                        foreach (var ent in zipArchive.Entries)
                        {
                            using (var st = ent.Open())
                            using (var itemMem = new MemoryStream())
                            {
                                // The entry is copied into a MemoryStream so the image is decoded
                                // from a seekable buffer and the same bytes can go to the item;
                                // Position is reset after the copy so decoding starts at the first
                                // byte.
                                st.CopyTo(itemMem);
                                itemMem.Position = 0;

                                using (var img = Image.FromStream(itemMem))
                                {
                                    // 指定サイズに満たない場合は無視
                                    if (img.Height < _configuration.TargetImageHeight)
                                    {
                                        // Entries smaller than the set height or width are left
                                        // out.
                                        continue;
                                    }
                                    if (img.Width < _configuration.TargetImageWidth)
                                    {
                                        continue;
                                    }

                                    itemMem.Position = 0;
                                    yield return new DownloadedItem(ent.Name, null, itemMem.ToArray(), _configuration);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
