/*
 * Serves as the shared engine for site downloaders. A subclass lists items and passes them to
 * AddDownloadItem, which filters them by extension, text filters and date range and queues them
 * until MaxDownloadCount is reached. The first time Status becomes Downloading, the output folder
 * is created and worker threads start; they drain the queue and count each save. Listing counts as
 * finished when the cap is hit, when the idle timer runs out, when an item predates the start
 * date, or when a subclass sets the flag. Once listing is finished and every queued item is saved,
 * a worker sets Status to Ended.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using NLog;
using PixelDL.Entity;
using PixelDL.Enums;

namespace PixelDL.Models.Site
{
    /// <summary>
    /// サイトの基底クラス。
    /// サイトがリストアップしたアイテムを設定で絞り込んでダウンロードリストに追加し、
    /// 設定されたスレッド数でダウンロードする。
    /// リストアップ終了後にダウンロードリストが空になるとステータスは終了になる。
    /// </summary>
    abstract class SiteBase : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// ロガー
        /// </summary>
        protected static Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Content-Disposition のファイル名
        /// </summary>
        protected static readonly Regex FileNameRegex =
            new Regex(@"filename\*?=(?:UTF-8'')?""?(?<filename>[^"";]+)""?", RegexOptions.IgnoreCase);

        /// <summary>
        /// 設定情報
        /// </summary>
        protected readonly Configuration _configuration;

        /// <summary>
        /// ダウンロードアイテムのリストアップが終了したか
        /// </summary>
        protected volatile bool _isDownloadItemListuped;

        /// <summary>
        /// Filled by listing code and drained by the worker threads; ConcurrentQueue lets both
        /// sides use it without the lock.
        /// </summary>
        private readonly ConcurrentQueue<IDownLoadItem> _downloadItems = new ConcurrentQueue<IDownLoadItem>();
        /// <summary>
        /// Guards the counts, the last-listed time and the timer settings across the listing, timer
        /// and worker threads.
        /// </summary>
        private readonly object _lockObject = new object();
        private readonly System.Timers.Timer _listuppedTimer = new System.Timers.Timer();
        private DateTime _lastListuppedTime;
        private int _listuppedWaitSeconds;
        /// <summary>
        /// Never reset, so a site instance starts its worker threads at most once.
        /// </summary>
        private bool _isDownloadStarted;
        private Status _status;
        private int _totalCount;
        private int _downloadedCount;

        public event PropertyChangedEventHandler PropertyChanged;

        protected SiteBase(Configuration configuration)
        {
            this._configuration = configuration;
            this._listuppedTimer.Elapsed += (sender, args) => this.ListuppedTimerElapsed();
        }

        /// <summary>
        /// ステータス。ダウンロード中になるとダウンロードスレッドを開始する。
        /// </summary>
        public Status Status
        {
            get { return this._status; }
            protected set
            {
                this.SetProperty(ref this._status, value);
                // Threads start only on the first switch to Downloading; later assignments of the
                // same value just raise PropertyChanged again.
                if (value == Status.Downloading && !this._isDownloadStarted)
                {
                    this._isDownloadStarted = true;
                    this.StartDownloadThreads();
                }
            }
        }

        /// <summary>
        /// 全体の数
        /// </summary>
        public int TotalCount
        {
            get { return this._totalCount; }
            protected set { this.SetProperty(ref this._totalCount, value); }
        }

        /// <summary>
        /// ダウンロードした件数
        /// </summary>
        public int DownloadedCount
        {
            get { return this._downloadedCount; }
            protected set { this.SetProperty(ref this._downloadedCount, value); }
        }

        /// <summary>
        /// 対象の拡張子(".png" の形式)
        /// </summary>
        protected IEnumerable<string> TargetExtensions =>
            this._configuration.Extensions.Select(extension => "." + extension.ToString().ToLowerInvariant());

        /// <summary>
        /// The event is raised even when the value is unchanged, on whichever thread called the
        /// setter.
        /// </summary>
        private void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region ダウンロードリスト

        /// <summary>
        /// 設定の条件に合うアイテムをダウンロードリストに追加する。
        /// 最大ダウンロード数に達するとリストアップを終了する。
        /// </summary>
        protected void AddDownloadItem(IDownLoadItem item)
        {
            lock (this._lockObject)
            {
                // Items that arrive before Status is Downloading, after it has ended, or once the
                // cap is reached are dropped without being counted, so TotalCount counts only
                // accepted items.
                if (item == null || this.Status != Status.Downloading || this.TotalCount >= this._configuration.MaxDownloadCount
                    || !this.IsTargetItem(item))
                {
                    return;
                }
                this._downloadItems.Enqueue(item);
                // Each accepted item restarts the idle period that the listing timer measures.
                this._lastListuppedTime = DateTime.Now;
                this.TotalCount++;
                // With MaxDownloadCount 30, the 30th accepted item marks listing finished, and the
                // check above rejects the 31st.
                if (this.TotalCount >= this._configuration.MaxDownloadCount)
                {
                    this._isDownloadItemListuped = true;
                }
            }
        }

        /// <summary>
        /// 設定の条件に合うアイテムをダウンロードリストに追加する。
        /// </summary>
        protected void AddDownloadItem(IEnumerable<IDownLoadItem> items)
        {
            foreach (var item in items ?? Enumerable.Empty<IDownLoadItem>())
            {
                this.AddDownloadItem(item);
            }
        }

        /// <summary>
        /// 拡張子、対象と除外の文字列、期間の条件に合うか
        /// </summary>
        private bool IsTargetItem(IDownLoadItem item)
        {
            var fileName = item.SaveFileName ?? string.Empty;
            // Path.GetExtension keeps the leading dot, which matches the TargetExtensions form. A
            // name without an extension gives an empty string and never matches.
            var extension = Path.GetExtension(fileName);
            if (!this.TargetExtensions.Any(ext => extension.Equals(ext, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            // The filters test the URL when it is present and the file name otherwise, using
            // case-sensitive Contains.
            var text = item.DownLoadUrl ?? fileName;
            // An empty TargetFilters list accepts everything; otherwise at least one filter must
            // occur in the text.
            if (this._configuration.TargetFilters.Any() && !this._configuration.TargetFilters.Any(text.Contains))
            {
                return false;
            }
            // Any excluded string found in the text rejects the item; the date check runs last.
            return !this._configuration.NontargetFilters.Any(text.Contains) && this.IsInDateRange(item.ImageDateTime);
        }

        /// <summary>
        /// 期間の条件に合うか。期間を使わない場合、日時がない場合は対象。
        /// </summary>
        private bool IsInDateRange(DateTime? date)
        {
            // The end day is inclusive. With EndDateRange 2020-05-10 the bound is 2020-05-11
            // 00:00, so 2020-05-10 23:59 passes and 2020-05-11 00:00 does not.
            return !this._configuration.UseDateRange || date == null
                || (this._configuration.StartDateRange.GetDateTime() <= date
                    && date < this._configuration.EndDateRange.GetDateTime().AddDays(1));
        }

        /// <summary>
        /// 対象の期間内かを判定する。
        /// リストは新しい順に取得されるため、開始日より古い場合はリストアップを終了する。
        /// </summary>
        protected bool ContainTargetDateWithListupMark(DateTime? date)
        {
            // A null date compares false, so it never ends listing. A date before the start ends
            // listing even though this same call then returns false.
            if (this._configuration.UseDateRange && date < this._configuration.StartDateRange.GetDateTime())
            {
                this._isDownloadItemListuped = true;
            }
            return this.IsInDateRange(date);
        }

        #endregion

        #region リストアップ終了タイマー

        /// <summary>
        /// 追加も再開始もないまま指定秒数が経過したらリストアップを終了とするタイマーを開始する。
        /// </summary>
        /// <param name="waitSeconds">リストアップ終了とするまでの秒数</param>
        /// <param name="intervalSeconds">判定する間隔の秒数</param>
        protected void StartDownloadListuppedTimer(int waitSeconds = 10, int intervalSeconds = 1)
        {
            lock (this._lockObject)
            {
                this._listuppedWaitSeconds = waitSeconds;
                this._lastListuppedTime = DateTime.Now;
                // Interval is in milliseconds. The defaults check every second and end listing
                // after 10 idle seconds.
                this._listuppedTimer.Interval = intervalSeconds * 1000;
                this._listuppedTimer.Start();
            }
        }

        /// <summary>
        /// リストアップ終了タイマーを停止する
        /// </summary>
        protected void StopDownloadListuppedTimer()
        {
            this._listuppedTimer.Stop();
        }

        private void ListuppedTimerElapsed()
        {
            lock (this._lockObject)
            {
                // With waitSeconds 10 and a 1-second interval, listing ends between 10 and about
                // 11 seconds after the last accepted item.
                if ((DateTime.Now - this._lastListuppedTime).TotalSeconds >= this._listuppedWaitSeconds)
                {
                    this._listuppedTimer.Stop();
                    this._isDownloadItemListuped = true;
                }
            }
        }

        #endregion

        #region ダウンロード

        private void StartDownloadThreads()
        {
            Directory.CreateDirectory(this._configuration.OutputDirectory);
            // Zero or negative DownloadThreads still yields one worker. Background threads do not
            // keep the process alive.
            for (var i = 0; i < Math.Max(1, this._configuration.DownloadThreads); i++)
            {
                new Thread(this.DownloadWorker) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// ダウンロード中の間、リストのアイテムを保存する。
        /// リストアップ終了後にすべて保存し終えたらステータスを終了にする。
        /// </summary>
        private void DownloadWorker()
        {
            // Workers exit when Status leaves Downloading, after finishing the item they are
            // saving.
            while (this.Status == Status.Downloading)
            {
                IDownLoadItem item;
                if (this._downloadItems.TryDequeue(out item))
                {
                    // Saving happens outside the lock so workers download in parallel.
                    // DownloadedCount rises even when the item ended in Error.
                    item.Save();
                    lock (this._lockObject)
                    {
                        this.DownloadedCount++;
                    }
                    continue;
                }

                lock (this._lockObject)
                {
                    // An empty queue is not enough on its own. DownloadedCount equal to TotalCount
                    // also means no other worker is still saving a dequeued item, and rechecking
                    // Status under the lock lets only one worker set Ended.
                    if (this._isDownloadItemListuped && this.Status == Status.Downloading && this.DownloadedCount == this.TotalCount)
                    {
                        this.StopDownloadListuppedTimer();
                        this.Status = Status.Ended;
                    }
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// ダウンロード処理を中断する
        /// </summary>
        public virtual void StopDownload()
        {
            // The flag is set first so the browser scroll timer in SiteWithCefBrowserBase also
            // stops at its next tick.
            this._isDownloadItemListuped = true;
            this.StopDownloadListuppedTimer();
            IDownLoadItem item;
            // Queued items are discarded without being counted; items already being saved run to
            // completion.
            while (this._downloadItems.TryDequeue(out item))
            {
            }
            if (this.Status == Status.Downloading)
            {
                this.Status = Status.Ended;
            }
        }

        public virtual void Dispose()
        {
            this.StopDownload();
            this._listuppedTimer.Dispose();
        }

        #endregion

        #region ファイル名

        /// <summary>
        /// URLのパスからファイル名を取得する
        /// </summary>
        internal static string GetFileNameFromUrl(string url)
        {
            Uri uri;
            // For an absolute URL the query is dropped, so a path of /a/b.png followed by a query
            // string gives b.png.
            return Uri.TryCreate(url, UriKind.Absolute, out uri) ? Path.GetFileName(uri.LocalPath) : Path.GetFileName(url);
        }

        /// <summary>
        /// Makes a live request to the URL. It prefers the server's Content-Disposition name, then
        /// the final response path after any redirects, then the name taken from the URL itself.
        /// </summary>
        protected static string GetFileName(string url)
        {
            try
            {
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                using (var response =
                    (System.Net.HttpWebResponse)req.GetResponse())
                {
                    string disposition = response.Headers["Content-Disposition"];
                    if (!string.IsNullOrEmpty(disposition))
                    {
                        var m = FileNameRegex.Match(disposition);
                        if (m.Success)
                        {
                            // For the header value attachment; filename="a.jpg" the captured group
                            // is a.jpg, without the quotes.
                            var headerName = ToPlainFileName(m.Groups["filename"].Value);
                            if (headerName != null)
                            {
                                return headerName;
                            }
                        }
                    }

                    // ResponseUri reflects redirects. A path of just / reduces to an empty name,
                    // so control falls through.
                    if (!string.IsNullOrEmpty(response?.ResponseUri?.AbsolutePath))
                    {
                        var pathName = ToPlainFileName(response.ResponseUri.AbsolutePath);
                        if (pathName != null)
                        {
                            return pathName;
                        }
                    }
                }
            }
            catch (Exception)
            {
                //ignore
            }

            // Any request failure, or a response that gives no usable name, ends here with the
            // URL-based name.
            return GetFileNameFromUrl(url);
        }

        private static string ToPlainFileName(string value)
        {
            // Both slash kinds are normalized so that only the last segment survives: a/b\c.png
            // gives c.png, which removes any directory part before the value is used as a save
            // name.
            var name = Path.GetFileName(value.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar));
            // Empty, . and .. are rejected so the caller falls back to its next source.
            if (string.IsNullOrEmpty(name) || name == "." || name == "..")
            {
                return null;
            }

            return name;
        }

        #endregion
    }
}
