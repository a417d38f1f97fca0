// Stand-in for the embedded Chromium browser (CefSharp): the renderer is not rebuilt. Only the
// members that PixelDL calls are here; pages are fetched over HTTP and no script is run.
using System;
using System.Threading.Tasks;

namespace CefSharp
{
    /// <summary>Receives the body of every response the browser loads.</summary>
    public interface IRequestHandler
    {
        void OnResourceLoadComplete(string url, byte[] body);
    }

    public interface IFrame
    {
        bool IsMain { get; }

        Task<string> GetSourceAsync();

        /// <summary>The stand-in runs no script; the task ends at once with no result.</summary>
        Task<object> EvaluateScriptAsync(string script);
    }

    public interface IBrowserHost
    {
        void SendMouseClickEvent(int x, int y, bool mouseUp);

        void SendKeyEvent(int windowsKeyCode);
    }

    public interface IBrowser
    {
        IFrame MainFrame { get; }

        IBrowserHost GetHost();
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IFrame frame)
        {
            this.Frame = frame;
        }

        public IFrame Frame { get; }
    }

    /// <summary>A loaded page: its source, and nothing to script, click or type into.</summary>
    internal class LoadedFrame : IFrame, IBrowser, IBrowserHost
    {
        private readonly string _source;

        public LoadedFrame(string source)
        {
            this._source = source;
        }

        public bool IsMain => true;

        public IFrame MainFrame => this;

        public Task<string> GetSourceAsync() => Task.FromResult(this._source);

        public Task<object> EvaluateScriptAsync(string script) => Task.FromResult<object>(null);

        public IBrowserHost GetHost() => this;

        public void SendMouseClickEvent(int x, int y, bool mouseUp)
        {
        }

        public void SendKeyEvent(int windowsKeyCode)
        {
        }
    }
}
