/*
 * Checks an update service on a timer for a newer plugin version, downloads an updater program and
 * a zip package into an Update subfolder beside the plugin assembly, and unpacks them there.
 * SetTimer drives the cycle: CheckVersionFromServerAsync stores the package path and server
 * version in static fields, then DownloadUpdater, DownloadUpdateFile and UnZipUpdateFiles run in
 * that order and set instance flags. StartUpdateProcess launches the updater with elevation only
 * when all three flags are set. The HttpClient is static and shared by every instance.
 */
using Newtonsoft.Json;
using Resto.Front.Api;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using Microsoft.Win32;
using System.IO;
using BankTerminalConnector.Extensions;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Threading;
using System.Reflection;

namespace BankTerminalConnector
{    
    /// <summary>
    /// Request body for the version check; JavaScriptSerializer turns the public field names into
    /// JSON keys, so renaming a field changes what the server receives. CRMID is never assigned in
    /// CheckVersionFromServerAsync and goes out as 0.
    /// </summary>
    public class UpdateRequest
    {
        public string productName = "BankTerminalConnector";
        public string iikoVersion;
        public string currentPluginVersion;
        public string name;
        public int CRMID;
    }

    /// <summary>
    /// Reply of the version check; partUriForUpdate is requested relative to the client's base
    /// address and also becomes the local package file name, and newPluginVersion must parse or the
    /// check fails.
    /// </summary>
    public class UpdateResponse
    {
        public string partUriForUpdate;
        public bool isUpdate;
        public string newPluginVersion;
        public string message;
    }

    public class Updater
    {
        
        /// <summary>
        /// These statics rely on declaration order: the update folder and updater path are combined
        /// from the plugin folder above them, so reordering them breaks type initialization.
        /// </summary>
        private static string pathToPrroFolder = GetPluginFolder();
        private static string pathToPrroUpdateFolder = Path.Combine(pathToPrroFolder, "Update");
        private static String updateUrl = Environment.GetEnvironmentVariable("BANKTERMINALCONNECTOR_UPDATE_URL") ?? "https://prro.braderix.example:8990/Update/";
        /// <summary>
        /// Set by each answered version check and read when downloading and unzipping, so it always
        /// names the package of the latest reply.
        /// </summary>
        private static string updatePartPathUri;
        private static String updaterFile = "Updater.exe";
        private static string updaterExePath = Path.Combine(pathToPrroUpdateFolder, updaterFile);
        private static Version pluginVersion = Assembly.GetExecutingAssembly().GetName().Version;
        private static Version pluginVersionOnServer;
        private static Version iikoVersion = new Version();
        /// <summary>
        /// Version of the package already on disk; it stops later ticks from fetching the same
        /// release again.
        /// </summary>
        private static Version nowDownloadedVersion;

        private bool checkUpdatePossible = true;
        private bool needUpdate = false;
        private bool successCheckVersion = false;
        private bool updateDownloaded = false;
        private bool updaterDownloaded = false;
        private bool nextTryLoadPossible = true;
        /// <summary>
        /// Guards against overlapping timer ticks, which can happen because a download may run up
        /// to the two-hour client timeout while the next tick fires.
        /// </summary>
        private bool downloadingInProgress = false;
        private bool unzipSuccess = false;

        private static System.Net.Http.HttpClient client = new HttpClient();
        private System.Threading.Timer timer;

        public Updater()
        {
            // The out argument overwrites the static iikoVersion; if parsing fails, the timer
            // never checks for updates.
            if (Version.TryParse(PluginContext.Integration.GetApplicationVersion(), out iikoVersion))
            {
                PluginContext.Log.Info("Success parse iikoFront version");
                checkUpdatePossible = true;
            }
            else
            {
                checkUpdatePossible = false;
                needUpdate = false;
                PluginContext.Log.Warn("Can`t parse iikoFront version");
            }

            client.BaseAddress = new Uri(updateUrl);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.Timeout = new TimeSpan(hours: 2, minutes: 0, seconds: 0);
        }

        public async Task<Version> CheckVersionFromServerAsync()
        {
            try
            {
                // Task.Run unwraps the task returned by DoRequestCheckVersion, so its exceptions
                // surface at this await; the catch turns any failure, such as a network error, a
                // non-200 reply or an unparsable version, into null.
                return await Task.Run(() =>
                {
                    var hostRestaurant = PluginContext.Operations.GetHostRestaurant();
                    PluginContext.Log.Info("Check update");

                    UpdateRequest request = new UpdateRequest
                    {
                        currentPluginVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                        iikoVersion = PluginContext.Integration.GetApplicationVersion().ToString(),
                        name = hostRestaurant.CompanyName,
                    };
                    return DoRequestCheckVersion(request);
                });
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info("Check update exception " + ex.Message);
                return null;
            }
        }        

        public void StartUpdateProcess()
        {
            // All three flags come from timer cycles; until a package has been downloaded and
            // unpacked, this only logs.
            if (!unzipSuccess || !updaterDownloaded || !updateDownloaded)
            {
                PluginContext.Log.Info("Start update process not possible");
                return;
            }

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(updaterExePath);
                startInfo.UseShellExecute = true;
                // With shell execute, the "runas" verb requests elevation, and the plugin folder
                // is passed as the updater's only argument.
                startInfo.Verb = "runas";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.Arguments = pathToPrroFolder;

                PluginContext.Log.Info("Start update process " + updaterExePath + " with args " + pathToPrroFolder);
                if (Process.Start(startInfo) == null)
                {
                    PluginContext.Log.Info("Process empty...");
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // 1223 is the Win32 code for a cancelled operation, which a declined elevation
                // prompt produces; other Win32 errors are logged too, while exceptions of other
                // types propagate to the caller.
                if (ex.NativeErrorCode == 1223)
                {
                    PluginContext.Log.Warn("User not confirmed updater start");
                }
                else
                {
                    PluginContext.Log.Warn( ex.Message);
                }

            }
        }

        private async Task DeleteUpdateFiles()
        {
            await Task.Run(() => {
                try
                {
                    // Removes the whole Update folder, including an old updater and earlier
                    // extracted files, so ZipFile.ExtractToDirectory, which refuses to overwrite
                    // existing files, starts from an empty folder; failures here are only logged.
                    if (Directory.Exists(pathToPrroUpdateFolder))
                    {
                        Directory.Delete(pathToPrroUpdateFolder, true);
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Info("Delete folder " + pathToPrroUpdateFolder + " exception " + ex.Message);
                }
            });            
        }

        public bool isNeedUpdate(){
            if (!checkUpdatePossible)
                return false;
            try
            {
                // Before any successful check the server version is null, and Version's comparison
                // then yields false, so this reports no update.
                if (pluginVersionOnServer > pluginVersion)
                    return true;
                return false;
            }
            catch
            {
                PluginContext.Log.Info("isNeedUpdate exception");
                return false;
            }
        }

        /// <summary>
        /// Both arguments are milliseconds: by default the first check runs after 5 s and then
        /// every hour. A second call while a timer exists does nothing; DeleteTimer allows a new
        /// one.
        /// </summary>
        public void SetTimer(int period = 3600000, int firstStart = 5000)
        {
            if (this.timer == null)
            {               
                PluginContext.Log.Info(string.Format("Setupdate timer: start {0} sec, repeat {1} sec", firstStart / 1000, period / 1000));
                this.timer = new System.Threading.Timer(async (object state) =>
                {
                    Version lastRequestVersion = null;
                    if (checkUpdatePossible)
                    {
                        lastRequestVersion = await CheckVersionFromServerAsync();
                        successCheckVersion = true;
                    }
                    else
                    {
                        PluginContext.Log.Info("Update not possible");
                        return;
                    }

                    if(lastRequestVersion == null)
                    {
                        PluginContext.Log.Info("Unknown version on server, abort");
                        return;
                    }

                    // Skips when the server is not ahead of the running plugin or of a package
                    // already fetched; for example, running 1.2 with server 1.3 and nothing
                    // downloaded proceeds, and the next tick with 1.3 already downloaded stops
                    // here.
                    if(lastRequestVersion <= pluginVersion ||
                       (nowDownloadedVersion!=null && lastRequestVersion <= nowDownloadedVersion)
                       )
                    {
                        PluginContext.Log.Info(string.Format("No need update download, version on server: {0}, current: {1}, already downloaded: {2}", lastRequestVersion, pluginVersion, nowDownloadedVersion==null?"-":nowDownloadedVersion.ToString()));
                        return;
                    }

                    if(downloadingInProgress)
                    {
                        PluginContext.Log.Info("Previous downloading in process");
                        return;
                    }

                    if (successCheckVersion && lastRequestVersion > pluginVersion)
                    {
                        await DeleteUpdateFiles();

                        downloadingInProgress = true;
                        updaterDownloaded = await DownloadUpdater();

                        // The package is fetched only after the updater is on disk, and
                        // nowDownloadedVersion is recorded only when both succeed, so a failed
                        // tick is retried in full on the next one.
                        if (updaterDownloaded)
                        {
                            updateDownloaded = await DownloadUpdateFile(updatePartPathUri);
                            if (updateDownloaded)
                                nowDownloadedVersion = lastRequestVersion;
                        }
                        downloadingInProgress = false;

                        // If extraction fails, no notification appears, and the same version is
                        // not fetched again because nowDownloadedVersion is already set.
                        if (updateDownloaded)
                        {
                            await UnZipUpdateFiles();

                            if (unzipSuccess)
                                PluginContext.Operations.AddNotificationMessage("Оновлення пРРО завантажено, очікує перезапуску iikoFront для застосування", "пРРО");
                        }
                    }
                    else
                    {
                        downloadingInProgress = false;
                        PluginContext.Log.Info("Check version for update failed");
                    }
                }, this, firstStart, period);
            }
        }

        public void DeleteTimer()
        {
            PluginContext.Log.Info("Delete update timer");
            if (this.timer != null)
            {
                this.timer.Dispose();
                this.timer = null;
            }
        }

        private static string GetPluginFolder()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        private static string GetUpdateFilePath(string fileName)
        {
            // Resolves a server-supplied name inside the Update folder and rejects anything that
            // escapes it; for example, "../x.zip" resolves into the plugin folder and throws, and
            // the trailing separator in the prefix keeps a sibling such as "Update2" from passing.
            string basePath = Path.GetFullPath(pathToPrroUpdateFolder);
            string fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            string basePrefix = basePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Update file name points outside of update folder: " + fileName);
            }
            return fullPath;
        }

        private async Task<Version> DoRequestCheckVersion(UpdateRequest requestBody)
        {
            String requestBodyJson = new JavaScriptSerializer().Serialize(requestBody);
            // Posts to the absolute update URL; any status other than 200 throws, with the
            // response body as the message.
            HttpResponseMessage response = await client.PostAsync(updateUrl, new StringContent(requestBodyJson, Encoding.UTF8, "application/json"));
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(await response.Content.ReadAsStringAsync());
            }
            String result = await response.Content.ReadAsStringAsync();
            UpdateResponse answer = new JavaScriptSerializer().Deserialize<UpdateResponse>(result);
            // The download steps and isNeedUpdate read these static values later; the package path
            // is stored even when the version check below throws.
            updatePartPathUri = answer.partUriForUpdate;
            Version versionOnServer = answer.newPluginVersion.GetVersionFromString();
            if (versionOnServer == null)
            {
                throw new Exception("Version from server is null");
            }
            pluginVersionOnServer = versionOnServer;
            return versionOnServer;
        }

        private async Task<bool> DownloadUpdater()
        {
            try
            {
                PluginContext.Log.Info("Try download Updater...");
                // An empty relative URI requests the client's base address itself, and the
                // response body is saved as the updater executable.
                var httpResponse = await client.GetAsync("");
                if (httpResponse.StatusCode != HttpStatusCode.OK)
                {
                    PluginContext.Log.Info("Error download Updater " + httpResponse.Content.ReadAsStringAsync().Result);
                    return false;
                }
                if (!System.IO.Directory.Exists(pathToPrroUpdateFolder))
                {
                    System.IO.Directory.CreateDirectory(pathToPrroUpdateFolder);
                }
                System.IO.FileStream fileStream = null;
                try
                {
                    fileStream = new System.IO.FileStream(Path.Combine(pathToPrroUpdateFolder, updaterFile), System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
                    // The continuation closes the file before rethrowing any copy error through
                    // GetResult, so the stream is released either way and the inner catch still
                    // sees the failure.
                    await httpResponse.Content.CopyToAsync(fileStream).ContinueWith((copyTask) =>
                    {
                        fileStream.Close();
                        copyTask.GetAwaiter().GetResult();
                    });
                    updaterDownloaded = true;
                }
                catch
                {
                    if (fileStream != null)
                        fileStream.Close();
                    PluginContext.Log.Info("Error write plugin update on disk");
                    throw;
                }
                PluginContext.Log.Info("Download Updater success");
                return true;
            }
            catch (Exception ex)
            {
                // Every failure, including the rethrow from the inner catch, ends as false, which
                // makes the timer skip the package download.
                PluginContext.Log.Info("Download Updater exception " + ex.Message);
                return false;
            }
        }

        private async Task<bool> DownloadUpdateFile(string fileName)
        {
            try
            {
                PluginContext.Log.Info("Try download " + fileName + "...");
                // The request uses the fileName argument, while the file is written to the path
                // built from updatePartPathUri; the timer passes that same field, so the two
                // agree.
                var httpResponse = await client.GetAsync(fileName);

                if (httpResponse.StatusCode != HttpStatusCode.OK)
                {
                    PluginContext.Log.Info("Error download " + fileName + " " + httpResponse.Content.ReadAsStringAsync().Result);
                    return false;
                }

                if (!System.IO.Directory.Exists(pathToPrroUpdateFolder))
                {
                    System.IO.Directory.CreateDirectory(pathToPrroUpdateFolder);
                }

                System.IO.FileStream fileStream = null;

                try
                {
                    // GetUpdateFilePath throws for a name outside the Update folder, which ends
                    // here as a write error and a false result.
                    fileStream = new System.IO.FileStream(GetUpdateFilePath(updatePartPathUri), System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
                    await httpResponse.Content.CopyToAsync(fileStream).ContinueWith((copyTask) =>
                    {
                        fileStream.Close();
                        copyTask.GetAwaiter().GetResult();
                    });
                    updateDownloaded = true;
                }
                catch
                {
                    if (fileStream != null)
                        fileStream.Close();
                    PluginContext.Log.Info("Error write plugin update on disk");
                    throw;
                }
                PluginContext.Log.Info("Download success " + fileName);
                return true;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info("DownloadFile exception " + ex.Message);
                return false;
            }
        }

        private async Task UnZipUpdateFiles()
        {
            try
            {
                PluginContext.Log.Info("Start unzip...");
                await Task.Run(() =>
                {
                    if (!System.IO.Directory.Exists(pathToPrroUpdateFolder))
                    {
                        System.IO.Directory.CreateDirectory(pathToPrroUpdateFolder);
                    }
                    // Extracts the package into the Update folder that holds both the package and
                    // the updater.
                    ZipFile.ExtractToDirectory(GetUpdateFilePath(updatePartPathUri), pathToPrroUpdateFolder);
                });
                // Only reached when extraction finished; the catch resets the flag, so
                // StartUpdateProcess refuses to run after a failed extraction.
                unzipSuccess = true;
                PluginContext.Log.Info("Unzip done");
            }
            catch(Exception ex)
            {
                unzipSuccess = false;
                PluginContext.Log.Info("Unzip exception " + ex.Message);
            }
        }
    }
}
