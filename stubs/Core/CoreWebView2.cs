// Stand-in for the WebView2 runtime, which is a Windows browser engine and is not rebuilt here. It
// renders nothing: Navigate raises NavigationStarting, asks for the page through
// WebResourceRequested, then asks for each src="…" and href="…" link of the returned HTML the same
// way, and hands a log of the answers and the page text to the control for display.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core {
    public sealed class CoreWebView2Environment {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
            // An error while creating the user data folder faults the task.
            return Task.Run(delegate {
                // If userDataFolder is null, this line throws and faults the task, unlike
                // WebView2, which picks a default folder in that case.
                Directory.CreateDirectory(userDataFolder);
                return new CoreWebView2Environment();
            });
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers) {
            return new CoreWebView2WebResourceResponse(Content, StatusCode, ReasonPhrase, Headers);
        }
    }

    public sealed class CoreWebView2 {
        private readonly List<Regex> filters = new List<Regex>();
        private readonly Action<string> display;

        internal CoreWebView2(Action<string> display) {
            this.display = display;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get; } = new CoreWebView2Profile();

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        /// <summary>
        /// This stub never raises this event or the ones below it except WebResourceRequested,
        /// unlike WebView2.
        /// </summary>
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        /// <summary>
        /// The URI pattern is matched whole, with * standing for any run of characters.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext,
                CoreWebView2WebResourceRequestSourceKinds requestSourceKinds) {
            // resourceContext and requestSourceKinds are ignored, so a filter matches requests of
            // every kind, unlike WebView2, which also filters on both.
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.Singleline));
        }

        /// <summary>
        /// Runs the whole navigation synchronously on the caller's thread, unlike WebView2, whose
        /// Navigate returns at once and raises its events later.
        /// </summary>
        public void Navigate(string uri) {
            CoreWebView2NavigationStartingEventArgs start = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, start);
            if (start.Cancel) return;
            StringBuilder log = new StringBuilder();
            string page = Get(uri, log);
            if (page != null) {
                foreach (Match link in Regex.Matches(page, "(?:src|href)=\"([^\"]*)\"")) {
                    Get(new Uri(new Uri(uri), link.Groups[1].Value).AbsoluteUri, log);
                }
                log.AppendLine().Append(page);
            }
            display(log.ToString());
        }

        /// <summary>
        /// Asks WebResourceRequested for a GET of uri and logs the answer; returns the body as text,
        /// or null when no filter matches or no response with content was set.
        /// </summary>
        private string Get(string uri, StringBuilder log) {
            if (!filters.Exists(filter => filter.IsMatch(uri))) return null;
            CoreWebView2WebResourceRequestedEventArgs request =
                new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest("GET", uri));
            WebResourceRequested?.Invoke(this, request);
            CoreWebView2WebResourceResponse response = request.Response;
            // When no response is set, nothing is fetched or logged, unlike WebView2, which then
            // loads the resource from the network.
            if (response == null) return null;
            log.Append(response.StatusCode).Append(' ').Append(response.ReasonPhrase).Append(' ').AppendLine(uri);
            if (response.Content == null) return null;
            using (StreamReader reader = new StreamReader(response.Content)) return reader.ReadToEnd();
        }
    }

    public sealed class CoreWebView2Settings {
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2Profile {
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        internal CoreWebView2NavigationStartingEventArgs(string uri) {
            Uri = uri;
        }

        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
        public bool SavesInProfile { get; set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) {
            Request = request;
        }

        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public sealed class CoreWebView2WebResourceRequest {
        internal CoreWebView2WebResourceRequest(string method, string uri) {
            Method = method;
            Uri = uri;
        }

        public string Method { get; }
        public string Uri { get; }
    }

    public sealed class CoreWebView2WebResourceResponse {
        internal CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) {
            Content = content;
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            Headers = headers;
        }

        public Stream Content { get; }
        public int StatusCode { get; }
        public string ReasonPhrase { get; }
        /// <summary>
        /// The header lines as given, one "Name: value" per CRLF-separated line.
        /// </summary>
        public string Headers { get; }
    }

    public enum CoreWebView2PermissionState {
        /// <summary>
        /// Deny is the only member here and so the zero default of State, unlike WebView2, where
        /// Default is zero.
        /// </summary>
        Deny
    }

    public enum CoreWebView2WebResourceContext {
        All
    }

    public enum CoreWebView2WebResourceRequestSourceKinds {
        All
    }

    public class WebView2RuntimeNotFoundException : Exception {
    }
}
