/*
 * Collects image sources and linked file URLs from an open2ch.net thread page. Download checks the
 * URL and starts an asynchronous UTF-8 download. A continuation parses the page and treats each dt
 * inside a dl as a post header. CreateDownLoadItem pairs that header with the next dd sibling to
 * gather img sources and anchor hrefs that end in a target extension, dating each item from the
 * header text. Items go to AddDownloadItem, and Status becomes Downloading on entry and Error when
 * starting the request or parsing the page fails.
 */
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace PixelDL.Models.Site
{
    class Open2Channel : SiteBase, ISite
    {

        static Regex DateRegex = new Regex(@"\d{2,4}/\d{1,2}/\d{1,2}");

        public Open2Channel(Entity.Configuration conf) : base(conf)
        {

        }

        public void Download(string url)
        {
            // Unlike the 5ch check, the http prefix test here is case-sensitive and the host has
            // no trailing slash, so any URL merely containing .open2ch.net passes.
            if ((string.IsNullOrWhiteSpace(url))
                || (!url.StartsWith("http"))
                || (url.IndexOf(".open2ch.net", StringComparison.InvariantCultureIgnoreCase) == -1))
            {
                throw new ApplicationException("選択されているサイトをご確認下さい。");
            }
            this.Status = Enums.Status.Downloading;
            try
            {
                using (var client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    // Parsing runs in a continuation, so Download returns before items are added;
                    // exceptions raised there never reach the catch below and set Error in the
                    // continuation itself.
                    client.DownloadStringTaskAsync(url).ContinueWith(task =>
                    {
                        try
                        {
                            var doc = new HtmlDocument();
                            // If the download failed, task.Result rethrows it wrapped in an
                            // AggregateException, which the catch logs before setting Error.
                            doc.LoadHtml(task.Result);
                            // With no dt element on the page SelectNodes returns null and Select
                            // throws, which also lands in the Error branch.
                            var itemList = doc.DocumentNode.SelectNodes(@"//dl/dt").Select(CreateDownLoadItem).SelectMany(i => i);
                            foreach (var item in itemList)
                            {
                                AddDownloadItem(item);
                            }
                            // Set only after all items from the page have been added.
                            this._isDownloadItemListuped = true;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex);
                            this.Status = Enums.Status.Error;
                        }
                    });

                }
            }
            catch
            {
                this.Status = Enums.Status.Error;
                throw;
            }
        }

        private IEnumerable<IDownLoadItem> CreateDownLoadItem(HtmlNode node)
        {
            if (node == null)
            {
                return new IDownLoadItem[] { };
            }

            // The whole header text of the dt is searched, so the first date-like sequence in it,
            // whatever it belongs to, becomes the date.
            var registerDate = AnalyzeImageDateTime(node?.InnerText);

            // dd[1] is the first dd after this dt, which holds the body of the same post. A
            // missing attribute reads as null, so ContainTargetExtension, which runs before the
            // emptiness filter, must handle null itself.
            var images = node.SelectNodes("following-sibling::dd[1]//img/@src")
                            ?.Select(n => n.GetAttributeValue("src", null))
                            ?.Where(ContainTargetExtension)
                            ?.Where(n => !string.IsNullOrEmpty(n))
                            ?.Where(n => n.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
                            ?.Select(txt => new DownLoadItem(txt, registerDate, this._configuration))
                            ?.ToList();
            // A post without images yields null from the chain; an empty list keeps the AddRange
            // below working.
            if (images == null)
            {
                images = new List<DownLoadItem>();
            }
            var links = node.SelectNodes(@"following-sibling::dd[1]//a/@href")
                            ?.Select(n => n.GetAttributeValue("href", null))
                            ?.Where(ContainTargetExtension)
                            ?.Where(n => !string.IsNullOrEmpty(n))
                            ?.Where(n => n.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
                            ?.Select(txt => new DownLoadItem(txt, registerDate, this._configuration))
                            ?.ToList();
            if (links == null)
            {
                links = new List<DownLoadItem>();
            }
            // Images come first, then links; a URL used both as an img src and as an a href is
            // added twice.
            images.AddRange(links);
            return images;
        }

        private static DateTime? AnalyzeImageDateTime(string title)
        {
            if (string.IsNullOrEmpty(title))
            {
                return null;
            }

            // As in FiveChannel, a post with no date or with parts that are not zero-padded, e.g.
            // "2023/1/5", is logged and treated as having no date rather than aborting the page.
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

        /// <summary>
        /// Compares the raw URL's ending, so a URL with a query after the extension, e.g.
        /// .../a.jpg?x=1, is rejected.
        /// </summary>
        private bool ContainTargetExtension(string line)
        {
            if (line == null)
            {
                return false;
            }

            return (TargetExtensions.Any(ext => line?.EndsWith(ext, StringComparison.InvariantCultureIgnoreCase) ?? false));
        }


    }
}
