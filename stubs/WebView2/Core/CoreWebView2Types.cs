// A plain stand-in for Microsoft's WebView2: the Edge WebView2 runtime is a renderer no Linux
// machine has, so this assembly gives the browser's own code the few types it uses and lets it run
// under Mono. This file: enums, event arguments and the small data classes.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionKind
    {
        UnknownPermission = 0, Microphone = 1, Camera = 2, Geolocation = 3, Notifications = 4,
        OtherSensors = 5, ClipboardRead = 6, MultipleAutomaticDownloads = 7, FileReadWrite = 8,
        Autoplay = 9, LocalFonts = 10, MidiSystemExclusiveMessages = 11, WindowManagement = 12
    }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2PreferredColorScheme { Auto, Light, Dark }
    /// <summary>
    /// Other is 7 in this stub; the real enum also has request types such as XmlHttpRequest and
    /// Fetch between Script and Other, so Other has a larger number there.
    /// </summary>
    public enum CoreWebView2WebResourceContext { All, Document, Stylesheet, Image, Media, Font, Script, Other }
    public enum CoreWebView2FaviconImageFormat { Png, Jpeg }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
    public enum CoreWebView2MemoryUsageTargetLevel { Normal, Low }
    public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow, Cancel, Default }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds
    {
        /// <summary>
        /// These flag values belong to this stub; the real enum numbers its kinds differently and
        /// has more of them, so a stored number does not carry over.
        /// </summary>
        BrowsingHistory = 1, AllSite = 2, DiskCache = 4, DownloadHistory = 8
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok) { IsSuccess = ok; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs
    {
        internal CoreWebView2SourceChangedEventArgs() { }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; }
        public string Uri { get; }
    }

    public class CoreWebView2WebResourceResponse
    {
        /// <summary>
        /// Holds no status, headers or content in this stub, unlike the real response, which
        /// carries all three.
        /// </summary>
        internal CoreWebView2WebResourceResponse() { }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(string uri) { Request = new CoreWebView2WebResourceRequest(uri); }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
    {
        public CoreWebView2ServerCertificateErrorAction Action { get; set; } = CoreWebView2ServerCertificateErrorAction.Default;
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation op)
        {
            DownloadOperation = op; ResultFilePath = op.ResultFilePath;
        }
        public CoreWebView2DownloadOperation DownloadOperation { get; }
        public string ResultFilePath { get; }
    }

    // One download: the body is copied to ResultFilePath on a worker thread, and the change of
    // State is made and announced on the UI thread.
    public class CoreWebView2DownloadOperation
    {
        readonly SynchronizationContext ui;

        internal CoreWebView2DownloadOperation(string uri, string path, SynchronizationContext ui)
        {
            Uri = uri; ResultFilePath = path; this.ui = ui;
        }

        public string Uri { get; }
        public string ResultFilePath { get; }
        public CoreWebView2DownloadState State { get; private set; } = CoreWebView2DownloadState.InProgress;
        public event EventHandler<object> StateChanged;

        internal void Start(Stream body)
        {
            Task.Run(() =>
            {
                CoreWebView2DownloadState end = CoreWebView2DownloadState.Completed;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ResultFilePath));
                    using (body)
                    using (FileStream file = File.Create(ResultFilePath))
                    {
                        body.CopyTo(file);
                    }
                }
                catch (Exception) { end = CoreWebView2DownloadState.Interrupted; }
                ui.Post(_ => { State = end; StateChanged?.Invoke(this, null); }, null);
            });
        }
    }
}
