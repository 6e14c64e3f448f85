// Stand-in for the plug-in's update server (version check, updater and package download); not the vendor's server.
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace TerminalServers
{
    /// <summary>
    /// Serves a folder: POST (any path) answers the newest BankTerminalConnector_x.y.z.w.zip in it;
    /// GET of a path ending in "/" sends Updater.exe, GET of ".../name" sends that file from the folder.
    /// </summary>
    public sealed class UpdateServer : HttpStubServer
    {
        private static readonly Regex PackageName = new Regex(@"^BankTerminalConnector_(\d+(?:\.\d+){1,3})\.zip$", RegexOptions.IgnoreCase);
        private readonly string folder;

        private UpdateServer(string folder)
        {
            if (!Directory.Exists(folder))
            {
                throw new DirectoryNotFoundException(folder);
            }
            this.folder = Path.GetFullPath(folder);
        }

        public static UpdateServer Start(int port, string folder)
        {
            var server = new UpdateServer(folder);
            server.Listen(port);
            return server;
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response, string body)
        {
            if (request.HttpMethod == "POST")
            {
                Reply(response, 200, CheckAnswer());
                return;
            }
            var path = request.Url.AbsolutePath;
            var name = Uri.UnescapeDataString(path.Substring(path.LastIndexOf('/') + 1));
            if (name.Length == 0)
            {
                name = "Updater.exe";
            }
            var file = Path.Combine(folder, name);
            if (request.HttpMethod != "GET" || name == "." || name == ".." || name.IndexOfAny(new[] { '/', '\\', ':', '\0' }) >= 0 || !File.Exists(file))
            {
                Reply(response, 404, new JObject { ["message"] = "not found" });
                return;
            }
            Reply(response, 200, name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? "application/zip" : "application/octet-stream", File.ReadAllBytes(file));
        }

        private JObject CheckAnswer()
        {
            Version newest = null;
            string package = null;
            foreach (var file in Directory.GetFiles(folder))
            {
                var match = PackageName.Match(Path.GetFileName(file));
                Version version;
                if (match.Success && Version.TryParse(match.Groups[1].Value, out version) && (newest == null || version > newest))
                {
                    newest = version;
                    package = Path.GetFileName(file);
                }
            }
            return new JObject
            {
                ["newPluginVersion"] = newest == null ? "0.0.0.0" : newest.ToString(),
                ["partUriForUpdate"] = package,
                ["isUpdate"] = newest != null,
                ["message"] = newest == null ? "No update package" : "Update " + newest + " available"
            };
        }
    }
}
