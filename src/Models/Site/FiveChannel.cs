/*
 * Collects downloadable file links from a 5ch.net thread page. Download checks the URL and fetches
 * the page synchronously. It passes each post div through CreateDownLoadItem, which reads the
 * post's date and keeps message links that start with http and end in one of the inherited
 * TargetExtensions. Every resulting item goes to AddDownloadItem. The inherited Status becomes
 * Downloading on entry, or Error if anything in the fetch or parse throws.
 */
using HtmlAgilityPack;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace PixelDL.Models.Site
{
    class FiveChannel : SiteBase, ISite
    {
        /// <summary>
        /// Matches a slash-separated date such as 2024/03/09 anywhere in the text; only the first
        /// match is parsed.
        /// </summary>
        static Regex DateRegex = new Regex(@"\d{2,4}/\d{1,2}/\d{1,2}");

        public FiveChannel(Entity.Configuration conf) : base(conf)
        {

        }

        public void Download(string url)
        {
            if (url?.StartsWith("http", StringComparison.InvariantCultureIgnoreCase) != true
                ||
                (url.IndexOf(".5ch.net/", StringComparison.InvariantCultureIgnoreCase) == -1))
            {
                throw new ApplicationException("選択されているサイトをご確認下さい。");
            }
            this.Status = Enums.Status.Downloading;
            try
            {
                using (var client = new WebClient())
                {
                    var doc = new HtmlDocument();

                    string txt = client.DownloadString(url);
                    doc.LoadHtml(txt);

                    // SelectNodes returns null when the page has no post div, so Select throws
                    // here and the catch sets Error; each post yields an array, which SelectMany
                    // flattens into one sequence.
                    var itemList = doc.DocumentNode.SelectNodes("//div[@class='post']").Select(CreateDownLoadItem).SelectMany(i => i);

                    foreach (var item in itemList)
                    {
                        AddDownloadItem(item);
                    }
                }
                // Reached only after every item was added, so a failure part way through leaves
                // the flag unset.
                this._isDownloadItemListuped = true;
            }
            catch
            {
                this.Status = Enums.Status.Error;
                throw;
            }
        }

        private IDownLoadItem[] CreateDownLoadItem(HtmlNode node)
        {
            if (node == null)
            {
                return new IDownLoadItem[] { };
            }

            var registerDate = AnalyzeImageDateTime(node.SelectSingleNode("div[@class='meta']/span[@class='date']")?.InnerText);

            // Every step is null-conditional, so a post with no message link yields null, which
            // the return below turns into an empty array; the saved file name is the last path
            // segment of the URL.
            var res = node.SelectNodes("div[@class='message']//a/@href")
                            ?.Where(ContainTargetExtension)
                            ?.Select(n => n?.InnerText)
                            ?.Where(n => !string.IsNullOrEmpty(n))
                            ?.Where(n => n.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
                            ?.Select(url => new DownLoadItem(url, registerDate, Path.GetFileName(url.Replace(":orig", "").Replace(":orig", ":large ")), this._configuration.OutputDirectory, this._configuration))
                            ?.ToArray();

            return res ?? new IDownLoadItem[] { };
        }

        private static DateTime? AnalyzeImageDateTime(string title)
        {
            if (string.IsNullOrEmpty(title))
            {
                return null;
            }
            // An unparsable date is logged and treated as absent rather than aborting the page.
            try
            {
                return DateTime.ParseExact(DateRegex.Match(title).Value, "yyyy/MM/dd", null);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex);
                return null;
            }
        }

        private bool ContainTargetExtension(HtmlNode node)
        {
            if (node == null)
            {
                return false;
            }

            var extension = Path.GetFileName(node.InnerText.Replace(":orig", "").Replace(":orig", ":large "));
            return (TargetExtensions.Any(ext => extension.EndsWith(ext, StringComparison.InvariantCultureIgnoreCase)));
        }

    }
}
