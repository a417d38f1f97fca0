/*
 * Lists the Instagram posts for a hashtag by driving an embedded Chromium browser, and turns each
 * post into download items. Download loads the tag page. When the frame finishes loading,
 * LoadImageList reads the page's embedded shared-data JSON, then starts injected clicks, the
 * end-key scroll timer and a listing timer. Later response bodies that the request handler reports
 * go to ReceiveLazyLoadedData. Both paths pass each edge to AnalyzeNode, which fetches the post
 * page and hands the resulting items to AddDownloadItem. The base-class listing timer is stopped
 * while a batch is parsed and restarted afterwards.
 */
using CefSharp;
using CefSharp.WinForms;
using HtmlAgilityPack;
using PixelDL.Entity;
using PixelDL.Enums;
using PixelDL.Infrastructure;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Json;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using HtmlDocument = HtmlAgilityPack.HtmlDocument;

namespace PixelDL.Models.Site
{
    class InstagramSearchKeyword : SiteWithCefBrowserBase, ISite, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Script run by LoadImageList: for every div containing an element with the class names
        /// below, it fires mouseover, mousedown and click, in that order, on that div's first
        /// match.
        /// </summary>
        private static string ClickUnreads = @"(function(x) {
let chatsEl = document.querySelectorAll('div');
for (let x = 0; x < chatsEl.length; x++) {
    let unread = chatsEl[x].getElementsByClassName('_1cr2e _epyes');
    if (unread.length > 0) {
        let hoverEvent = document.createEvent ('MouseEvents');
        hoverEvent.initEvent ('mouseover', true, true);
        unread[0].dispatchEvent (hoverEvent);

        let downEvent = document.createEvent ('MouseEvents');
        downEvent.initEvent ('mousedown', true, true);
        unread[0].dispatchEvent (downEvent);

        let clickEvent = document.createEvent ('MouseEvents');
        clickEvent.initEvent ('click', true, true);
        unread[0].dispatchEvent (clickEvent);
    }
}
})();";

        /// <summary>
        /// Same event sequence as ClickUnreads but for a different class name; run after every base
        /// scroll step in ScrollBrowserAction.
        /// </summary>
        private static string ClickRetry = @"(function(x) {
let chatsEl = document.querySelectorAll('div');
for (let x = 0; x < chatsEl.length; x++) {
    let unread = chatsEl[x].getElementsByClassName('_6_3uQ');
    if (unread.length > 0) {
        let hoverEvent = document.createEvent ('MouseEvents');
        hoverEvent.initEvent ('mouseover', true, true);
        unread[0].dispatchEvent (hoverEvent);

        let downEvent = document.createEvent ('MouseEvents');
        downEvent.initEvent ('mousedown', true, true);
        unread[0].dispatchEvent (downEvent);

        let clickEvent = document.createEvent ('MouseEvents');
        clickEvent.initEvent ('click', true, true);
        unread[0].dispatchEvent (clickEvent);
    }
}
})();";

        /// <summary>
        /// Post timestamps are added to this as seconds with no time-zone conversion, so the
        /// resulting DateTime has Unspecified kind.
        /// </summary>
        private static DateTime UNIX_EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, 0);

        /// <summary>
        /// Serializes parsing of response batches in ReceiveLazyLoadedData so that two batches
        /// never call AnalyzeNode at the same time.
        /// </summary>
        private readonly object _lockObject = new object();

        public InstagramSearchKeyword(Configuration configuration, ChromiumWebBrowser cefWebBrowser)
            : base(configuration, cefWebBrowser)
        {
            // Both handlers are wired here, so an instance starts reacting to page loads and
            // network data as soon as it is constructed.
            AddFrameLoadEndedDelegate(LoadImageList);
            CefRequestHandler.ReceivedDataEvent += ReceiveLazyLoadedData;
        }

        private void ReceiveLazyLoadedData(byte[] binaryData)
        {
            if (binaryData == null)
            {
                return;
            }

            // Payloads shorter than 70 bytes are dropped before any decoding or JSON parsing.
            if (binaryData.Length < 70)
            {
                return;
            }

            // Data received before the first page has been read is ignored, so LoadImageList
            // always handles the initial posts.
            if (!ReadFirstPage)
            {
                return;
            }

            // 読み込みが完全に終わった後に再度読み込みが走った場合は無視する
            if (_isDownloadItemListuped)
            {
                return;
            }

            // Only accept data while a Download run is active; Error or other states drop it.
            if (Status != Status.Downloading)
            {
                return;
            }

            try
            {
                // Stopped while parsing; the finally block restarts it with 5 whether parsing
                // succeeded or threw.
                StopDownloadListuppedTimer();

                lock (_lockObject)
                {
                    string jsonString = Encoding.UTF8.GetString(binaryData);
                    JsonValue json = JsonValue.Parse(jsonString);
                    // Any payload without this exact path throws, is logged at trace level and
                    // skipped, so unrelated responses do no harm.
                    foreach (JsonValue node in json["data"]["hashtag"]["edge_hashtag_to_media"]["edges"])
                    {
                        AnalyzeNode(node);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Trace(exception);
            }
            finally
            {
                StartDownloadListuppedTimer(5);
            }
        }

        /// <summary>
        /// Sets Status to Downloading before loading, so ReceiveLazyLoadedData accepts data from
        /// the page that follows; the listing timer gets 10 here instead of the 5 used elsewhere.
        /// </summary>
        public void Download(string keyWord)
        {
            if (string.IsNullOrEmpty(keyWord))
            {
                throw new ApplicationException("キーワードが空です");
            }

            Status = Status.Downloading;

            // ブラウザを開いてアクセス
            try
            {
                // The keyword is escaped, so for example "cat dog" becomes "cat%20dog" in the tag
                // URL.
                string url = "https://www.instagram.com/explore/tags/" + Uri.EscapeDataString(keyWord);

                CefBrowser.Load(url);

                StartDownloadListuppedTimer(10);
            }
            catch
            {
                // A failure to start loading leaves the site in Error and rethrows to the caller.
                Status = Status.Error;

                throw;
            }
        }

        private void LoadImageList(string html)
        {
            // 画像が表示されているURLを取得
            try
            {
                StopDownloadListuppedTimer();

                HtmlDocument htmlDocument = new HtmlDocument();
                htmlDocument.LoadHtml(html);

                // Takes the first body script that has a type attribute and treats it as the
                // shared-data assignment.
                HtmlNode nodeScript = htmlDocument.DocumentNode.SelectNodes("html/body/script").FirstOrDefault(i => i.Attributes.FirstOrDefault(x => x.Name == "type") != null);
                string jsonString = nodeScript.InnerHtml;
                // Removing the assignment prefix and the trailing semicolon leaves bare JSON for
                // JsonValue.Parse.
                JsonValue json = JsonValue.Parse(jsonString.Replace("window._sharedData =", "").TrimEnd(';'));

                // Top posts are processed before the regular media list, and a post in both lists
                // is analyzed twice.
                foreach (JsonValue node in json["entry_data"]["TagPage"][0]["graphql"]["hashtag"]["edge_hashtag_to_top_posts"]["edges"])
                {
                    AnalyzeNode(node);
                }

                foreach (JsonValue node in json["entry_data"]["TagPage"][0]["graphql"]["hashtag"]["edge_hashtag_to_media"]["edges"])
                {
                    AnalyzeNode(node);
                }
            }
            finally
            {
                // There is no catch, so parsing errors propagate, but this block still runs the
                // click script and starts both timers.
                CefBrowser.GetBrowser().MainFrame.EvaluateScriptAsync(ClickUnreads);

                StartEndKeyScrollTimer();
                StartDownloadListuppedTimer(5);
            }
        }

        private void AnalyzeNode(JsonValue node)
        {
            // 日時
            string imageShortcode = node["node"]["shortcode"];
            // For example, 86400 gives 1970-01-02 00:00.
            int unixTime = node["node"]["taken_at_timestamp"];
            DateTime targetDateTime = UNIX_EPOCH.AddSeconds(unixTime);

            // 画像URLの取得
            int analyzedErrorCount = 0;
            const int MAX_RETRY_COUNT = 5;
            // Up to five attempts: each failure is logged, adds one to the count and sleeps one
            // second, and the loop ends after the fifth failure.
            do
            {
                try
                {
                    AddDownloadItem(AnalyzeDownloadItem("https://www.instagram.com/p/" + imageShortcode, targetDateTime));
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    analyzedErrorCount++;
                    Thread.Sleep(1000);
                    continue;
                }
            } while (analyzedErrorCount != 0 && analyzedErrorCount < MAX_RETRY_COUNT);
        }

        /// <summary>
        /// Instagramの投稿に含まれる画像のダウンロード項目を返却します
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private IEnumerable<IDownLoadItem> AnalyzeDownloadItem(string url, DateTime registerDateTime)
        {
            // Both null returns reach AddDownloadItem unchanged.
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            // 対象の日時になっているかを判定して判定結果に応じてリストアップを終わらせるタイマーを設定をする
            ContainTargetDateWithListupMark(registerDateTime);

            // Each post is fetched with a separate synchronous HTTP GET outside the browser.
            using (WebClient webClient = new WebClient { Encoding = Encoding.UTF8 })
            {
                string html = webClient.DownloadString(url);

                //解析してダウンロードURLを取得する
                HtmlDocument htmlDocument = new HtmlDocument();
                htmlDocument.LoadHtml(html);

                var sharedDataScript = htmlDocument.DocumentNode.SelectNodes("html/body/script")?.FirstOrDefault(i => i.Attributes.FirstOrDefault(x => x.Name == "type") != null)?.InnerHtml;
                if (sharedDataScript == null)
                {
                    return null;
                }

                // Same prefix and semicolon stripping as LoadImageList, but DynamicJson is used
                // for dynamic member access.
                var json = DynamicJson.Parse(sharedDataScript.Replace("window._sharedData =", "").TrimEnd(';'));
                var postData = json.entry_data.PostPage[0].graphql["shortcode_media"];
                // A multi-image post gives one item per child display_url; otherwise a single item
                // is built from the post's own display_url.
                if (postData.IsDefined("edge_sidecar_to_children"))
                {
                    // The Select is deferred, so GetFileName's HTTP requests for children run only
                    // when the sequence is enumerated.
                    return ((dynamic[])postData["edge_sidecar_to_children"]["edges"])
                        .Select(i => i.node.display_url as string)
                        .Select(dlUrl => new DownLoadItem(
                            dlUrl,
                            registerDateTime,
                            GetFileName(dlUrl),
                            _configuration.OutputDirectory,
                            _configuration));
                }
                else
                {
                    return new IDownLoadItem[] { new DownLoadItem(
                        postData.display_url,
                        registerDateTime,
                        GetFileName(postData.display_url),
                        _configuration.OutputDirectory,
                        _configuration) };
                }
            }
        }

        protected override void ScrollBrowserAction()
        {
            base.ScrollBrowserAction();

            // Runs after the base scroll step on every scroll tick.
            CefBrowser.GetBrowser().MainFrame.EvaluateScriptAsync(ClickRetry);
        }

        private static string GetFileName(string url)
        {
            try
            {
                // A full GET is issued just to read headers and the final response URI.
                var request = (HttpWebRequest)WebRequest.Create(url);
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    var contentDisposition = response.Headers["Content-Disposition"];
                    if (!string.IsNullOrEmpty(contentDisposition))
                    {
                        Match match = FileNameRegex.Match(contentDisposition);
                        if (match.Success)
                        {
                            string headerFileName = ToLeafFileName(match.Groups["filename"].Value);
                            if (headerFileName != null)
                            {
                                return headerFileName;
                            }
                        }
                    }

                    // ResponseUri reflects any redirects, so the leaf name comes from the final
                    // location, for example "/a/b/photo.jpg" gives "photo.jpg".
                    if (!string.IsNullOrEmpty(response?.ResponseUri?.AbsolutePath))
                    {
                        string pathFileName = ToLeafFileName(response.ResponseUri.AbsolutePath);
                        if (pathFileName != null)
                        {
                            return pathFileName;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Reached when neither header nor path yields a usable name, or when the request
            // threw, since the catch swallows every exception.
            return GetFileNameFromUrl(url);
        }

        private static string ToLeafFileName(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            // Trims first and keeps only the last path segment, so " /x/y.jpg " gives "y.jpg"
            // while a trailing slash gives an empty name, which is rejected.
            string name = Path.GetFileName(value.Trim());
            if (string.IsNullOrEmpty(name) || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return null;
            }

            return name;
        }
    }
}
