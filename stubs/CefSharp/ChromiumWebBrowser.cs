// Stand-in for CefSharp.WinForms.ChromiumWebBrowser: a plain control that fetches a page over HTTP
// (the default proxy applies), hands the body to the request handler and raises FrameLoadEnd.
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control
    {
        private LoadedFrame _frame = new LoadedFrame(string.Empty);

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public IRequestHandler RequestHandler { get; set; }

        public IBrowser GetBrowser() => this._frame;

        /// <summary>Loads the page in the background, as the real browser does.</summary>
        public void Load(string url)
        {
            Task.Run(() =>
            {
                byte[] body;
                try
                {
                    using (var client = new WebClient())
                    {
                        body = client.DownloadData(url);
                    }
                }
                catch (WebException)
                {
                    // A page that cannot be fetched ends its load empty, like an error page.
                    body = new byte[0];
                }
                this.RequestHandler?.OnResourceLoadComplete(url, body);
                this._frame = new LoadedFrame(Encoding.UTF8.GetString(body));
                this.FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(this._frame));
            });
        }
    }
}
