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
    public enum CoreWebView2WebResourceContext { All, Document, Stylesheet, Image, Media, Font, Script, Other }
    public enum CoreWebView2FaviconImageFormat { Png, Jpeg }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
    public enum CoreWebView2MemoryUsageTargetLevel { Normal, Low }
    public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow, Cancel, Default }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown, CertificateIsInvalid, Timeout, HostNameNotResolved, CannotConnect,
        OperationCanceled, ConnectionAborted
    }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds
    {
        BrowsingHistory = 1, AllSite = 2, DiskCache = 4, DownloadHistory = 8
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong id) { Uri = uri; NavigationId = id; }
        public string Uri { get; }
        public ulong NavigationId { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, ulong id, int status, CoreWebView2WebErrorStatus error)
        {
            IsSuccess = ok; NavigationId = id; HttpStatusCode = status; WebErrorStatus = error;
        }
        public bool IsSuccess { get; }
        public ulong NavigationId { get; }
        public int HttpStatusCode { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs
    {
        internal CoreWebView2SourceChangedEventArgs(bool isNew) { IsNewDocument = isNew; }
        public bool IsNewDocument { get; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; }
        public string Uri { get; }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream content, int status, string reason, string headers)
        {
            Content = content; StatusCode = status; ReasonPhrase = reason; Headers = headers;
        }
        public Stream Content { get; }
        public int StatusCode { get; }
        public string ReasonPhrase { get; }
        public string Headers { get; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(string uri, CoreWebView2WebResourceContext ctx)
        {
            Request = new CoreWebView2WebResourceRequest(uri); ResourceContext = ctx;
        }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceContext ResourceContext { get; }
        // A handler that sets a response answers the request itself: the stand-in counts it as blocked.
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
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
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    // One download: the body is copied to ResultFilePath on a worker thread, and every change of
    // BytesReceived and State is made and announced on the UI thread.
    public class CoreWebView2DownloadOperation
    {
        readonly SynchronizationContext ui;

        internal CoreWebView2DownloadOperation(string uri, long? total, string path, SynchronizationContext ui)
        {
            Uri = uri; TotalBytesToReceive = total; ResultFilePath = path; this.ui = ui;
        }

        public string Uri { get; }
        public string ResultFilePath { get; internal set; }
        public CoreWebView2DownloadState State { get; private set; } = CoreWebView2DownloadState.InProgress;
        public long BytesReceived { get; private set; }
        public long? TotalBytesToReceive { get; }
        public event EventHandler<object> StateChanged;
        public event EventHandler<object> BytesReceivedChanged;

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
                        byte[] buf = new byte[81920];
                        long done = 0;
                        int n;
                        while ((n = body.Read(buf, 0, buf.Length)) > 0)
                        {
                            file.Write(buf, 0, n);
                            done += n;
                            long now = done;
                            ui.Post(_ => { BytesReceived = now; BytesReceivedChanged?.Invoke(this, null); }, null);
                        }
                    }
                }
                catch (Exception) { end = CoreWebView2DownloadState.Interrupted; }
                ui.Post(_ => { State = end; StateChanged?.Invoke(this, null); }, null);
            });
        }
    }
}
