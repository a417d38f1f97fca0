/*
 * Passes the body of each resource the browser finishes loading to ReceivedDataEvent subscribers
 * and ignores the URL; with no subscriber the data is dropped.
 */
using System;
using CefSharp;

namespace PixelDL.Compornent
{
    /// <summary>
    /// ブラウザが受信したレスポンスのデータをサイトに渡すハンドラ
    /// </summary>
    internal class CefRequestHandler : IRequestHandler
    {
        /// <summary>
        /// レスポンスのデータを受信したとき
        /// </summary>
        public event Action<byte[]> ReceivedDataEvent;

        public void OnResourceLoadComplete(string url, byte[] body)
        {
            this.ReceivedDataEvent?.Invoke(body);
        }
    }
}
