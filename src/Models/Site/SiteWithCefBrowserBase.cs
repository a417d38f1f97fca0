/*
 * Adds an embedded Chromium browser to SiteBase. Subclasses register callbacks that receive each
 * main-frame HTML after it loads. They can also start a one-second timer that clicks and presses
 * End so the page loads more entries. The browser's request handler is replaced with this site's
 * CefRequestHandler so response bodies reach the subclass.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using PixelDL.Compornent;
using PixelDL.Entity;
using PixelDL.Enums;

namespace PixelDL.Models.Site
{
    /// <summary>
    /// 組み込みブラウザで最初のページを読み込むサイトの基底クラス。
    /// ブラウザは画面で共有しているため、停止時と破棄時にハンドラとタイマーを解除する。
    /// </summary>
    abstract class SiteWithCefBrowserBase : SiteBase
    {
        /// <summary>
        /// Every registered handler is remembered so StopDownload can detach exactly those handlers
        /// from the shared browser.
        /// </summary>
        private readonly List<EventHandler<FrameLoadEndEventArgs>> _frameLoadEndHandlers = new List<EventHandler<FrameLoadEndEventArgs>>();
        /// <summary>
        /// Fires every 1000 ms on a thread-pool thread once started.
        /// </summary>
        private readonly System.Timers.Timer _scrollTimer = new System.Timers.Timer(1000);

        protected SiteWithCefBrowserBase(Configuration configuration, ChromiumWebBrowser cefWebBrowser) : base(configuration)
        {
            this.CefBrowser = cefWebBrowser;
            this.CefRequestHandler = new CefRequestHandler();
            if (cefWebBrowser != null)
            {
                // A null browser leaves the request handler unset, but CefRequestHandler is still
                // created so subclasses can subscribe to it.
                cefWebBrowser.RequestHandler = this.CefRequestHandler;
            }
            this._scrollTimer.Elapsed += (sender, args) => this.ScrollTimerElapsed();
        }

        /// <summary>
        /// ブラウザ
        /// </summary>
        protected ChromiumWebBrowser CefBrowser { get; }

        /// <summary>
        /// ブラウザが受信したデータを渡すハンドラ
        /// </summary>
        protected CefRequestHandler CefRequestHandler { get; }

        /// <summary>
        /// スクロール前にクリックする位置
        /// </summary>
        protected Point CefClickPoint { get; set; }

        /// <summary>
        /// 最初のページを読み込んだか
        /// </summary>
        protected bool ReadFirstPage { get; private set; }

        /// <summary>
        /// メインフレームの読み込み終了時に、そのHTMLを受け取る処理を登録する
        /// </summary>
        protected void AddFrameLoadEndedDelegate(Action<string> action)
        {
            EventHandler<FrameLoadEndEventArgs> handler = (sender, args) =>
            {
                // Child frames also raise FrameLoadEnd and are ignored here.
                if (!args.Frame.IsMain)
                {
                    return;
                }
                try
                {
                    // Result blocks the event's thread until the page source is available.
                    action(args.Frame.GetSourceAsync().Result);
                }
                finally
                {
                    // Set in finally, so the first page counts as read even when the action
                    // throws.
                    this.ReadFirstPage = true;
                }
            };
            this._frameLoadEndHandlers.Add(handler);
            this.CefBrowser.FrameLoadEnd += handler;
        }

        /// <summary>
        /// リストアップが終わるまで、Endキーでスクロールして続きを読み込ませる
        /// </summary>
        protected void StartEndKeyScrollTimer()
        {
            this._scrollTimer.Start();
        }

        private void ScrollTimerElapsed()
        {
            // The timer stops itself once listing is finished or the site is no longer
            // downloading, so no further scroll is sent.
            if (this._isDownloadItemListuped || this.Status != Status.Downloading)
            {
                this._scrollTimer.Stop();
                return;
            }
            this.ScrollBrowserAction();
        }

        /// <summary>
        /// クリック位置をクリックしてからEndキーを押す
        /// </summary>
        protected virtual void ScrollBrowserAction()
        {
            var host = this.CefBrowser.GetBrowser().GetHost();
            host.SendMouseClickEvent(this.CefClickPoint.X, this.CefClickPoint.Y, false);
            host.SendMouseClickEvent(this.CefClickPoint.X, this.CefClickPoint.Y, true);
            host.SendKeyEvent((int)Keys.End);
        }

        public override void StopDownload()
        {
            // Base runs first, so the site is marked finished and its queue drained before the
            // browser hooks are removed.
            base.StopDownload();
            this._scrollTimer.Stop();
            foreach (var handler in this._frameLoadEndHandlers)
            {
                this.CefBrowser.FrameLoadEnd -= handler;
            }
            // The handler is cleared only if no other site has since installed its own on the
            // shared browser.
            if (this.CefBrowser.RequestHandler == this.CefRequestHandler)
            {
                this.CefBrowser.RequestHandler = null;
            }
        }

        public override void Dispose()
        {
            // base.Dispose calls StopDownload, which dispatches to this override, so the handlers
            // are detached before the scroll timer is disposed.
            base.Dispose();
            this._scrollTimer.Dispose();
        }
    }
}
