/*
 * Downloads the images of an Instagram user's timeline through an embedded Chromium browser.
 * Download trims the URL to the profile root, marks the status as downloading and loads the page.
 * When a frame finishes loading, LoadImageList reads the first page of posts from the page's
 * embedded window._sharedData JSON. Later pages arrive as raw response bytes through the request
 * handler's ReceivedDataEvent and are parsed as JSON by ReceiveLazyLoadedData. For every post,
 * AnalyzeDownloadItem fetches the post page and turns it into one item, or one per carousel child.
 * Both handlers stop the listup timer while they parse and restart it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Json;
using System.Linq;
using System.Text;
using System.Threading;
using HtmlAgilityPack;
using Newtonsoft.Json;
using PixelDL.Entity;
using PixelDL.Enums;
using PixelDL.Infrastructure;
using Timer = System.Timers.Timer;

namespace PixelDL.Models.Site
{
    /// <summary>
    /// インスタ用のトップダウンローダー
    /// </summary>
    internal class InstagramAccountTop : SiteWithCefBrowserBase, ISite
    {
        /// <summary>
        /// Script run in the page's main frame after each first-page parse: for every div whose
        /// descendants match the given class names, it dispatches mouseover, mousedown and click on
        /// the first match.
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
        /// Serializes ReceiveLazyLoadedData runs, so that two data events never parse and add items
        /// at the same time.
        /// </summary>
        private readonly object _lockObject = new object();

        /// <summary>
        /// Unix Epoch
        /// </summary>
        private static DateTime UNIX_EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, 0);

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public InstagramAccountTop(Configuration configuration, CefSharp.WinForms.ChromiumWebBrowser cefWebBrowser) :
            base(configuration, cefWebBrowser)
        {
            // Both handlers are registered once per instance, so every frame load and every
            // received response from this point on goes through this class.
            AddFrameLoadEndedDelegate(LoadImageList);
            CefRequestHandler.ReceivedDataEvent += this.ReceiveLazyLoadedData;
        }

        /// <summary>
        /// 遅延ロードされたデータを受け取る
        /// </summary>
        /// <param name="binaryData"></param>
        private void ReceiveLazyLoadedData(byte[] binaryData)
        {
            //値が取れなかった場合
            if (binaryData == null)
            {
                // Events with no payload are ignored, while the listup timer keeps running.
                return;
            }

            //ページで別の取得処理をしており該当データがない場合は処理を行わない
            if (binaryData.Length < 70)
            {
                // Bodies shorter than 70 bytes are dropped before any JSON parsing is tried.
                return;
            }

            //初回ページのラストが取れてない場合は処理を行わない
            if (!ReadFirstPage)
            {
                return;
            }

            //リストアップ完了していた場合は処理を行わない
            if (_isDownloadItemListuped)
            {
                return;
            }

            //ダウンロード中出ない場合は処理をしない
            if (Status != Status.Downloading)
            {
                return;
            }

            // The early returns above sit outside this try, so only payloads that pass every check
            // stop and later restart the timer.
            try
            {
                StopDownloadListuppedTimer();
                lock (_lockObject)
                {
                    // The whole body is decoded as UTF-8 JSON. A payload with another shape throws
                    // inside the lookup below, is logged at trace level and is otherwise dropped.
                    var resultString = Encoding.UTF8.GetString(binaryData);

                    //JSONとして解析
                    var obj = JsonValue.Parse(resultString);

                    foreach (JsonValue edge in obj["data"]["user"]["edge_owner_to_timeline_media"]["edges"])
                    {
                        string shortCode = edge["node"]["shortcode"];
                        // taken_at_timestamp is Unix seconds. For example, 86400 becomes
                        // 1970-01-02 00:00:00.
                        var timestamp = (int)edge["node"]["taken_at_timestamp"];

                        DateTime takenDateTime = UNIX_EPOCH.AddSeconds(timestamp);

                        int errCount = 0;
                        // A post gets at most five attempts: errCount reaches 1 to 4 after a
                        // failure and loops again, and reaching 5 ends the loop. A success breaks
                        // out at once, and each failure, the last one included, waits one second.
                        do
                        {
                            try
                            {
                                AddDownloadItem(AnalyzeDownloadItem("https://www.instagram.com/p/" + shortCode,
                                    takenDateTime));
                                break;
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex);
                                errCount++;

                                //5回までは1秒待って回す
                                Thread.Sleep(1000);
                            }
                        } while (errCount != 0 && errCount < 5);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Trace(ex);
            }
            finally
            {
                // Runs even after a parse error, so the timer is always restarted for a payload
                // that passed the checks.
                StartDownloadListuppedTimer();
            }
        }

        /// <summary>
        /// ダウンロード処理を行います。
        /// </summary>
        /// <param name="url">URL</param>
        public void Download(string url)
        {
            // A null URL gives null here, which is not true, so null and non-http input are both
            // rejected.
            if (url?.StartsWith("http", StringComparison.InvariantCultureIgnoreCase) != true)
            {
                throw new ApplicationException("選択されているサイトをご確認下さい。");
            }

            //ユーザページ以外は弾く
            var indexOfInstagram = url.IndexOf(@"instagram.com/");
            if (indexOfInstagram == -1)
            {
                throw new ApplicationException("選択されているサイトをご確認下さい。");
            }

            var indexOfSlash = url.IndexOf('/', indexOfInstagram + @"instagram.com/".Length);
            url = indexOfSlash == -1 ? url : url.Substring(0, indexOfSlash);

            //ダウンロード中にする
            Status = Status.Downloading;

            try
            {
                //対象のページへ遷移
                CefBrowser.Load(url);
                // The status is set to Downloading before the load, so that data events fired
                // during navigation already pass the Downloading check.
                StartDownloadListuppedTimer(10, 10);
            }
            catch
            {
                // The status is set to Error only if starting the load or the timer throws, and
                // the exception is then passed on to the caller.
                Status = Status.Error;
                throw;
            }
        }

        /// <summary>
        /// ユーザの画像一覧を取得する
        /// </summary>
        private void LoadImageList(string html)
        {
            try
            {
                StopDownloadListuppedTimer();
                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(html);
                // Takes the first body script that has a type attribute and assumes that it holds
                // the window._sharedData assignment.
                string sharedDataScript = doc.DocumentNode.SelectNodes("html/body/script")
                    .FirstOrDefault(i => i.Attributes.FirstOrDefault(x => x.Name == "type") != null).InnerHtml;

                // Removes the "window._sharedData =" prefix and the trailing semicolons so that
                // the rest parses as a JSON object.
                var obj = JsonValue.Parse(sharedDataScript.Replace("window._sharedData =", "").TrimEnd(';'));
                foreach (JsonValue edge in obj["entry_data"]["ProfilePage"][0]["graphql"]["user"]["edge_owner_to_timeline_media"]
                    ["edges"])
                {
                    string shortCode = edge["node"]["shortcode"];
                    var timestamp = (int)edge["node"]["taken_at_timestamp"];

                    DateTime takenDateTime = UNIX_EPOCH.AddSeconds(timestamp);

                    // Same five-attempt retry with one-second waits as in ReceiveLazyLoadedData.
                    int errCount = 0;
                    do
                    {
                        try
                        {
                            AddDownloadItem(
                                AnalyzeDownloadItem("https://www.instagram.com/p/" + shortCode, takenDateTime));
                            break;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex);
                            errCount++;
                            //5回までは1秒待って回す
                            Thread.Sleep(1000);
                        }
                    } while (errCount != 0 && errCount < 5);
                }
            }
            finally
            {
                // Runs whether parsing succeeded or threw, and the exception still propagates
                // afterwards. The script runs without waiting for its result before the timers are
                // started.
                CefBrowser.GetBrowser()
                    .MainFrame.EvaluateScriptAsync(ClickUnreads);
                StartEndKeyScrollTimer();
                StartDownloadListuppedTimer();
            }
        }

        /// <summary>
        /// ダウンロードアイテムを解析する
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="registerDateTime">URLアップ日時</param>
        /// <returns>ダウンロードアイテム一覧</returns>
        private IEnumerable<IDownLoadItem> AnalyzeDownloadItem(string url, DateTime registerDateTime)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            // Called with the post's date before its page is fetched.
            ContainTargetDateWithListupMark(registerDateTime);

            using (var webClient = new System.Net.WebClient())
            {
                webClient.Encoding = Encoding.UTF8;
                string htmlString = webClient.DownloadString(url);


                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(htmlString);
                string sharedDataScript = doc.DocumentNode.SelectNodes("html/body/script")
                    .FirstOrDefault(i => i.Attributes.FirstOrDefault(x => x.Name == "type") != null).InnerHtml;

                // Same script lookup and prefix stripping as in LoadImageList, but read as dynamic
                // JSON so that IsDefined can test for optional members.
                dynamic root = DynamicJson.Parse(sharedDataScript.Replace("window._sharedData =", "").TrimEnd(';'));

                dynamic postData = root.entry_data.PostPage[0].graphql["shortcode_media"];

                // A post without edge_sidecar_to_children holds one image, so a one-element array
                // with its display_url is returned.
                if (!postData.IsDefined(@"edge_sidecar_to_children"))
                {
                    return new IDownLoadItem[]
                    {
                        new DownLoadItem(postData.display_url, registerDateTime, GetFileName(postData.display_url),
                            _configuration.OutputDirectory, _configuration)
                    };
                }
                // A carousel post gives one item per child edge, each from that child's
                // display_url and with the parent post's date.
                return ((object[])postData["edge_sidecar_to_children"]["edges"])
                    .Select(i => ((dynamic)i).node.display_url as string)
                    .Select(dlUrl => new DownLoadItem(dlUrl, registerDateTime, GetFileName(dlUrl),
                        _configuration.OutputDirectory, _configuration));
            }
        }
    }
}
