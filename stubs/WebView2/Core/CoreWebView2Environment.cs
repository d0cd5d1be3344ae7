// A plain stand-in for Microsoft's WebView2: the Edge WebView2 runtime is a renderer no Linux
// machine has, so this assembly gives the browser's own code the few types it uses and lets it run
// under Mono. This file: the environment, its options, profiles and their in-memory permissions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// The extra browser arguments are discarded, whereas WebView2 keeps them in
        /// AdditionalBrowserArguments.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { }
        public string Language { get; set; }
    }

    public class CoreWebView2ControllerOptions
    {
        internal CoreWebView2ControllerOptions() { }
        public string ProfileName { get; set; }
        public bool IsInPrivateModeEnabled { get; set; }
    }

    public class CoreWebView2FindOptions
    {
        internal CoreWebView2FindOptions() { }
        public bool SuppressDefaultFindDialog { get; set; }
        public bool ShouldHighlightAllMatches { get; set; }
    }

    // Find in page is the engine's own UI: there is none here.
    public class CoreWebView2Find
    {
        internal CoreWebView2Find() { }
        public Task StartAsync(CoreWebView2FindOptions options) { return Task.CompletedTask; }
    }

    public class CoreWebView2Settings
    {
        internal CoreWebView2Settings() { }
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    public class CoreWebView2Environment
    {
        // Profiles are shared by every core of this environment that names the same one.
        readonly Dictionary<string, CoreWebView2Profile> profiles = new Dictionary<string, CoreWebView2Profile>();

        /// <summary>
        /// Always completes at once with a new environment and ignores the executable folder and
        /// the options; only the user data folder is created. WebView2 itself starts its runtime
        /// and fails when none is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2FindOptions CreateFindOptions() { return new CoreWebView2FindOptions(); }

        public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() { return new CoreWebView2ControllerOptions(); }

        /// <summary>
        /// All four arguments are dropped and an empty response comes back, unlike WebView2, which
        /// builds the response from the given stream, status, reason and headers.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse();
        }

        internal CoreWebView2Profile Profile(CoreWebView2ControllerOptions options)
        {
            string name = options == null || string.IsNullOrEmpty(options.ProfileName) ? "Default" : options.ProfileName;
            bool priv = options != null && options.IsInPrivateModeEnabled;
            string key = (priv ? "inprivate:" : "") + name;
            CoreWebView2Profile p;
            if (!profiles.TryGetValue(key, out p)) profiles[key] = p = new CoreWebView2Profile(name);
            return p;
        }
    }

    public class CoreWebView2PermissionSetting
    {
        internal CoreWebView2PermissionSetting(CoreWebView2PermissionKind kind, string origin, CoreWebView2PermissionState state)
        {
            PermissionKind = kind; PermissionOrigin = origin; PermissionState = state;
        }
        public CoreWebView2PermissionKind PermissionKind { get; }
        public string PermissionOrigin { get; }
        public CoreWebView2PermissionState PermissionState { get; }
    }

    public class CoreWebView2Profile
    {
        readonly List<CoreWebView2PermissionSetting> permissions = new List<CoreWebView2PermissionSetting>();

        internal CoreWebView2Profile(string name) { ProfileName = name; }

        public string ProfileName { get; }
        public CoreWebView2PreferredColorScheme PreferredColorScheme { get; set; }

        // The stand-in keeps no browsing data, so there is nothing to clear.
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds) { return Task.CompletedTask; }

        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds, DateTime startTime, DateTime endTime)
        {
            return Task.CompletedTask;
        }

        public Task SetPermissionStateAsync(CoreWebView2PermissionKind permissionKind, string origin, CoreWebView2PermissionState state)
        {
            permissions.RemoveAll(p => p.PermissionKind == permissionKind && p.PermissionOrigin == origin);
            if (state != CoreWebView2PermissionState.Default)
                permissions.Add(new CoreWebView2PermissionSetting(permissionKind, origin, state));
            return Task.CompletedTask;
        }

        public Task<IReadOnlyList<CoreWebView2PermissionSetting>> GetNonDefaultPermissionSettingsAsync()
        {
            return Task.FromResult<IReadOnlyList<CoreWebView2PermissionSetting>>(permissions.ToArray());
        }
    }
}
