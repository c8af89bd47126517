/*
 * Handles the network side of the app: connectivity check, OTA version query, package download and
 * unzip, signed firmware lookup, file upload, and a retrying request helper. CheckVersion drives
 * the first half of the self-update. It asks the OTA service whether a newer version exists,
 * downloads the zip into the package folder and extracts it beside the zip. It then writes the
 * current install folder into Config.NeedUpdateFile and launches the packaged executable with the
 * OTA flag, which App.UpdateApp picks up. Downloads share one static cancellation source and one
 * last-progress timestamp, so only one download should run at a time. HTTP helpers build
 * HttpWebRequest objects through CreateHttpWebRequest, and CheckFirmware signs its request with an
 * HMAC-SHA1 header pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using ValleTo.helper;
using System.Timers;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web;
using ICSharpCode.SharpZipLib.Zip;
using System.Windows.Controls;

namespace ValleTo
{
    public class WebService
    {
        /// <summary>
        /// Both the download target and the archive extracted by Decompression, whose output lands
        /// in the same package folder.
        /// </summary>
        private static string PackageFile = Config.LocalFolderPath + @"package\ValleTo.zip";
        /// <summary>
        /// download timeout check
        /// </summary>
        private static DateTime _lastDownloaded;
        /// <summary>
        /// Serves as both the timer interval and the stall threshold. With checks at 30 s, 60 s and
        /// so on, progress last seen at 29.9 s is not flagged at 30 s but is cancelled at 60 s, so
        /// a stall is caught 30 to 60 s after the last progress.
        /// </summary>
        private const double _timeOutMilliSecond = 30000;
        /// <summary>
        /// Number of attempts Query makes, not the number of extra retries.
        /// </summary>
        private const int _retry = 3;
        /// <summary>
        /// Replaced by each StartDownload call, so CancelDownload only affects the download started
        /// most recently.
        /// </summary>
        private static CancellationTokenSource _cts = new CancellationTokenSource();

        #region Network Status
        [DllImport("wininet")]
        static extern bool InternetGetConnectedState(ref uint lpdwFlags, uint dwReserved);
        /// <summary>
        /// The wininet call reports whether the system considers itself connected. The returned
        /// flags are not used, and a debug flag forces true.
        /// </summary>
        public static bool HasInternetConnected()
        {
            uint flags = 0;
            if (Config.Ft_DbgIgnrNtwk)
            {
                // ignore network
                return true;
            }
            return WebService.InternetGetConnectedState(ref flags, 0);
        }
        #endregion

        /// <summary>
        /// Does nothing when offline, leaving the UI unchanged. Otherwise it switches from
        /// checkUpdate to startUpdate on every path except a successful update, which relaunches
        /// from the package and shuts this process down.
        /// </summary>
        public static async Task CheckVersion(Grid checkUpdate, Grid startUpdate, object checkUpdatePage, bool isCn)
        {
            if (WebService.HasInternetConnected())
            {
                Log.Debug(string.Format("Check OTA Version, isCN:{0}", isCn));
                // The China variant queries the same service with ".cn" appended to the package
                // name.
                string name = isCn ? (Config.PackageName + ".cn") : Config.PackageName;
                var api = Config.Production ? "https://ota.example/tvservice_api/api/response.php" : "https://ota-staging.example/tvservice_api/api/response.php";
                var url = $"{api}" + $"?packageName={name}&versionCode={Config.OTAVersion}";
                bool canUpdate = false;
                string lastVersionName = "";
                string downloadLink = "";
                Dictionary<string, string> headers = new Dictionary<string, string>
                {
                    { "Action", "CheckAndroidVerInfo" },
					{ "APIVersion", "1.0" },
					{ "Language", "zh_cn" },
                    { "Encoding-Type", "gzip" }
                };
                // The request runs on a thread-pool task and writes into the captured locals. Any
                // exception, including a missing JSON field, is only logged, and canUpdate stays
                // false, so failures look like "no update".
                await Task.Run(async () => {
                    try
                    {
                        JObject ret = await WebService.GetObjectAsync(url, headers, "application/json");
                        // An update is offered only when ResultCode equals this exact literal.
                        // Download link and version name are read only in that case.
                        canUpdate = (ret["ResultCode"].ToString() == "9906") ? true : false;
                        downloadLink = (canUpdate) ? ret["getUpdateList"]["downloadLink"].ToString() : "";
                        lastVersionName = (canUpdate) ? ret["getUpdateList"]["versionName"].ToString() : "";
                    }
                    catch(Exception e)
                    {
                        Log.Debug("WebException" + e.ToString());
                    }
                });
                
                if (canUpdate)
                {
                    // Sets the CheckUpdateMsg property by reflection so any page object with that
                    // property can be passed in. A null page skips the call.
                    checkUpdatePage?.GetType().GetProperty("CheckUpdateMsg").SetValue(checkUpdatePage, CultureHelper.Translate("Download_Install"));
                    Directory.CreateDirectory(Config.LocalFolderPath + "package");
                    if (await WebService.StartDownload(downloadLink, PackageFile, true))
                    {
                        Log.Debug("Download package successed");
                        if (WebService.Decompression(PackageFile))
                        {
                            Log.Debug("UZIP package successed");
                            // Stores the running install folder for App.UpdateApp, which copies
                            // the extracted files back into it after the relaunch below.
                            System.IO.File.WriteAllText(Config.NeedUpdateFile, AppDomain.CurrentDomain.BaseDirectory);
                            Thread.Sleep(500);
                            System.Diagnostics.Process.Start((Config.PackagePath + @"\ValleTo.exe"), Config.OTA);
                            System.Windows.Application.Current.Shutdown();
                        }
                        else
                        {
                            Log.Debug("UZIP package failed");
                            checkUpdate.Visibility = System.Windows.Visibility.Collapsed;
                            startUpdate.Visibility = System.Windows.Visibility.Visible;
                        }
                    }
                    else
                    {
                        Log.Debug("Download package failed");
                        checkUpdate.Visibility = System.Windows.Visibility.Collapsed;
                        startUpdate.Visibility = System.Windows.Visibility.Visible;
                    }
                }
                else
                {
                    checkUpdate.Visibility = System.Windows.Visibility.Collapsed;
                    startUpdate.Visibility = System.Windows.Visibility.Visible;
                    Log.Debug("no need OTA update");
                    // When no update is offered, a leftover package folder from an earlier
                    // download is removed with the default three attempts.
                    if(Directory.Exists(Config.LocalFolderPath + "package")){
                        try
                        {
                            Log.Debug("Clean OTA Package");
                            App.FileOrDirectoryDeleteWithRetry(false, Config.LocalFolderPath + "package");
                        }
                        catch (Exception e)
                        {
                            Log.Debug($"Clean OTA Package fail:{e.Message}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the download task completed without fault or cancellation.
        /// Cancellation comes from either the stall timer or CancelDownload, and CancelDownload is
        /// honoured only when cancelable is true and the next progress event fires.
        /// </summary>
        public static async Task<bool> StartDownload(string downloadlink, string path, bool cancelable = false)
        {
            // The previous source is disposed and replaced, so any earlier cancellation request
            // does not carry over.
            _cts.Dispose();
            _cts = new CancellationTokenSource();
            using (WebClient webClient = new WebClient())
            {
                webClient.DownloadProgressChanged += (o, e) =>
                {
                    _lastDownloaded = DateTime.Now;
                    if (_cts.Token.IsCancellationRequested == true && cancelable)
                    {
                        Log.Debug("Download cancel");
                        webClient.CancelAsync();
                    }
                };

                System.Timers.Timer timer = new System.Timers.Timer(_timeOutMilliSecond);
                timer.Elapsed += (s, o) =>
                {
                    if ((DateTime.Now - _lastDownloaded).TotalMilliseconds > _timeOutMilliSecond)
                    {
                        Log.Debug("Download Timeout");
                        webClient.CancelAsync();
                        timer.Stop();
                        timer.Dispose();
                    }
                };
                timer.Start();
                // The link is URL-decoded once before it is used as the download address.
                string url = HttpUtility.UrlDecode(downloadlink).ToString();
                // Maps the outcome to a string: "DownloadIsCanceled" for a cancelled task, the
                // exception text for a faulted task, and null for success, which the return
                // statement tests.
                var ret = await webClient.DownloadFileTaskAsync(url, path).ContinueWith(task =>
                {
                    return (!task.IsCanceled) ? task.Exception?.ToString() : "DownloadIsCanceled";
                });

                // Stops the timer after the download ends so no stall check fires afterwards.
                timer.Stop();
                timer.Dispose();

                return (ret == null);
            }
        }

        /// <summary>
        /// Only sets the flag. The running download stops at its next progress event, and only if
        /// it was started as cancelable.
        /// </summary>
        public static void CancelDownload()
        {
            Console.WriteLine("Cancel Download");
            _cts.Cancel();
        }

        /// <summary>
        /// Creates an HTTP or HTTPS web request using the specified URL.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="contentType"></param>
        /// <param name="headers">The headers.</param>
        /// <param name="accept"></param>
        /// <param name="method"></param>
        /// <param name="timeout"></param>
        /// <param name="keepAlive"></param>
        /// <returns></returns>
        public static HttpWebRequest CreateHttpWebRequest(string url, Dictionary<string, string> headers = null, string contentType = null,
            string accept = "", string method = "GET", int timeout = 3000, bool keepAlive = true)
        {
            // Headers are added one by one. An empty contentType or accept leaves that property
            // unset, and the default timeout is 3000 ms.
            var request = WebRequest.Create(url) as HttpWebRequest;
            if (headers != null)
                foreach (KeyValuePair<string, string> header in headers)
                    request.Headers.Add(header.Key, header.Value);
            if (!string.IsNullOrEmpty(contentType))
                request.ContentType = contentType;
            if (!string.IsNullOrEmpty(accept))
                request.Accept = accept;
            request.KeepAlive = keepAlive;
            request.Timeout = timeout;
            request.Method = method;

            return request;
        }

        /// <summary>
        /// Gets the object asynchronous, support chain exiting
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="headers">The headers.</param>
        /// <param name="contentType"></param>
        /// <param name="method"></param>
        /// <param name="postData"></param>
        /// <returns></returns>
        public static async Task<JObject> GetObjectAsync(string url, Dictionary<string, string> headers = null, string contentType = null,
            string method = "GET", string postData = null)
        {
            // Accept is fixed to JSON. The body is written only when postData is non-empty, so the
            // default call sends no body.
            var req = CreateHttpWebRequest(url, headers, contentType, "application/json", method);

            try
            {
                if (!string.IsNullOrEmpty(postData))
                {
                    using (var stream = await req.GetRequestStreamAsync())
                    {
                        using (var writer = new StreamWriter(stream))
                        {
                            await writer.WriteAsync(postData);
                        }
                    }
                }

                string json = null;
                using (var response = (HttpWebResponse)await req.GetResponseAsync())
                {
                    if (response?.GetResponseStream() != null)
                    using (var sr = new StreamReader(response.GetResponseStream()))
                    {
                        json = await sr.ReadToEndAsync();
                    }
                }
                Log.Debug("Response: " + json);

                return JObject.Parse(json);
            }
            catch (WebException e)
            {
                var errResp = e.Response as HttpWebResponse;

                if (errResp != null)
                {
                    Log.Error($"HTTP Status: {errResp.StatusCode}, Description: {errResp.StatusDescription}");

                    using (var stream = errResp.GetResponseStream())
                    using (var sr = new StreamReader(stream))
                    {
                        Log.Error("Response: " + await sr.ReadToEndAsync());
                    }
                }

                throw;
            }
        }

        /// <summary>
        /// Decompression
        /// </summary>
        /// <param name="zipPath">Archive file path</param>
        /// <param name="targetPath">directory path</param>
        /// <param name="password">zip password</param>
        /// <param name="targetFileName">File to extract (if empty, it means all files)</param>
        ///<returns>true if extraction succeeded, otherwise false</returns>
        public static bool Decompression(string zipPath, string targetPath = "", string password = "", string targetFileName = "")
        {
            // Every failure, including the ArgumentNullException for an empty path and an entry
            // rejected by ExtractEntry, is caught below and reported as false. Files extracted
            // before the failure stay on disk.
            try
            {
                if (string.IsNullOrEmpty(zipPath))
                {
                    throw new ArgumentNullException();
                }
                // With no target given, files go next to the archive. For PackageFile that is the
                // package folder.
                targetPath = string.IsNullOrEmpty(targetPath) ? Path.GetDirectoryName(zipPath) : targetPath;

                using (FileStream fs = File.OpenRead(zipPath))
                using (ZipFile zip = new ZipFile(fs))
                {
                    if (!string.IsNullOrEmpty(password))
                    {
                        zip.Password = password;
                    }

                    // 如果指定了目标文件名
                    if (!string.IsNullOrEmpty(targetFileName))
                    {
                        ZipEntry entry = zip.GetEntry(targetFileName);
                        if (entry != null)
                        {
                            ExtractEntry(zip, entry, targetPath);
                        }
                        else
                        {
                            throw new FileNotFoundException($"File '{targetFileName}' not found in ZIP archive.");
                        }
                    }
                    else
                    {
                        // Directory entries are skipped because ExtractEntry creates each file's
                        // parent folders itself.
                        foreach (ZipEntry entry in zip)
                        {
                            if (entry.IsFile)
                            {
                                ExtractEntry(zip, entry, targetPath);
                            }
                        }
                    }
                    return true;
                }
            }
            catch (FileNotFoundException e)
            {
                Log.Debug(e.ToString());
                return false;
            }
            catch (NullReferenceException e)
            {
                Log.Debug(e.ToString());
                System.Windows.MessageBox.Show("ZIP NullReferenceException");
                Log.Debug(e.ToString());
                return false;
            }
            catch (Exception e)
            {
                Log.Debug(e.ToString());
                
                return false;
            }
        }

        /// <summary>
        /// unzip with creater path
        /// </summary>
        /// <param name="zip"></param>
        /// <param name="entry"></param>
        /// <param name="targetPath"></param>
        private static void ExtractEntry(ZipFile zip, ZipEntry entry, string targetPath)
        {
            // The base path is given a trailing separator so the prefix test below compares whole
            // folder names. For example, a base ending in "out" would otherwise also accept a
            // sibling folder named "output".
            string basePath = string.IsNullOrEmpty(targetPath) ? Directory.GetCurrentDirectory() : Path.GetFullPath(targetPath);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string entryPath = Path.GetFullPath(Path.Combine(basePath, entry.Name));
            // An entry name whose full path resolves outside the target folder, for example
            // through "..", is refused with an exception instead of being written.
            if (!entryPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"Entry '{entry.Name}' is outside the target directory.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(entryPath));

            using (Stream zipStream = zip.GetInputStream(entry))
            using (FileStream output = File.Create(entryPath))
            {
                zipStream.CopyTo(output);
            }
        }

        /// <summary>
        /// Posts the serialized query with a signed header pair and returns the parsed reply. Query
        /// retries up to three times and returns an empty string if all attempts fail.
        /// </summary>
        public async Task<JObject> CheckFirmware(JObject jObject)
        {
            Dictionary<string, string> headers = CreaterHeader("<SIGNING_KEY>");
            string api;
            if (Config.Production)
            {
                api = "https://firmware.example/api/v2/model/latestVersion";
            }
            else
            {
                api = "https://firmware-staging.example/api/v2/model/latestVersion";
            }

            HttpWebRequest httpWebRequest = WebService.CreateHttpWebRequest(api, headers, "application/json", "application/json", "POST", 5000);
            String queryJobj = JsonConvert.SerializeObject(jObject);
            // Overrides the 5000 ms timeout passed to CreateHttpWebRequest, so 10 seconds applies
            // to each attempt in Query.
            httpWebRequest.Timeout = 10000;
            String result = await Query(httpWebRequest, queryJobj);
            Log.Debug($"[Cloud]CheckFirmware 's postApi is check firmware \nand queryJobj is {queryJobj}\nand result JSON is {result}");
            return JsonConvert.DeserializeObject<JObject>(result);
        }

        /// <summary>
        /// The signature covers only the current Unix time in seconds, sent alongside it, so both
        /// headers must come from the same call.
        /// </summary>
        public static Dictionary<string, string> CreaterHeader(string encryptKey)
        {
            string timeStamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            string encryptText = GenerateHmacSha1(timeStamp, encryptKey);
            Dictionary<string, string> returnHeaders = new Dictionary<string, string>
            {
                { "Signature-Time", timeStamp },
                { "Signature", encryptText }
            };
            return returnHeaders;
        }

        /// <summary>
        /// Key and message are UTF-8 encoded. The 20-byte HMAC-SHA1 digest encodes to a
        /// 28-character Base64 string.
        /// </summary>
        public static string GenerateHmacSha1(string message, string key)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] keyBytes = encoding.GetBytes(key);
            byte[] messageBytes = encoding.GetBytes(message);
            using (var hmacSha1 = new HMACSHA1(keyBytes))
            {
                var hashMessage = hmacSha1.ComputeHash(messageBytes);
                return Convert.ToBase64String(hashMessage);
            }
        }

        /// <summary>
        /// Streams the file with PUT in 1 MiB chunks, so a 2.5 MiB file is written as 1 MiB, 1 MiB
        /// and 0.5 MiB. Returns true only for status 200. Any exception, including an error status
        /// raised by GetResponseAsync, is logged and returned as false.
        /// </summary>
        public static async Task<bool> UploadFileAsync(string url, string filePath)
        {
            try
            {
                HttpWebRequest req = CreateHttpWebRequest(url, null, "application/zip", "application/json", "PUT");

                int readLength = 0;
                byte[] buffer = new byte[1024 * 1024];
                using (var stream = await req.GetRequestStreamAsync())
                {
                    using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        readLength = await fileStream.ReadAsync(buffer, 0, buffer.Length);

                        while (readLength > 0)
                        {
                            await stream.WriteAsync(buffer, 0, readLength);
                            readLength = await fileStream.ReadAsync(buffer, 0, buffer.Length);
                        }
                    }
                }
                
                using (var resp = await req.GetResponseAsync() as HttpWebResponse)
                {
                    Log.Debug($"Upload response: {resp.StatusCode}");
                    return resp.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception e)
            {
                Log.Error("Upload failed: " + e.Message);
                return false;
            }
        }
        
        /// <summary>
        /// Makes up to _retry attempts and returns the body of the first non-null response. After a
        /// failed attempt it waits 1000 ms, including after the last one. With three failures it
        /// returns an empty string after about three extra seconds.
        /// </summary>
        public static async Task<string> Query(HttpWebRequest httpWebRequest, String postData = "")
        {
            String result = "";
            for (int i = 0; i < _retry; i++)
            {
                try
                {
                    if (i > 0) // a request that was sent can't be sent again, so each retry sends a copy
                    {
                        HttpWebRequest sent = httpWebRequest;
                        // The copy keeps the URI, method, timeout and keep-alive, and takes the
                        // original's header collection on the next line.
                        httpWebRequest = CreateHttpWebRequest(sent.RequestUri.ToString(), null, null, "", sent.Method, sent.Timeout, sent.KeepAlive);
                        httpWebRequest.Headers = sent.Headers;
                    }
                    // Any postData other than the empty string is written synchronously as the
                    // request body before the response is read.
                    if (postData != string.Empty) // POST
                    {
                        StreamWriter stramWriter = new StreamWriter(httpWebRequest.GetRequestStream())
                        {
                            AutoFlush = true
                        };
                        using (StreamWriter streamWriter = stramWriter)
                        {
                            streamWriter.Write(postData);
                        }
                    }
                    using (HttpWebResponse httpWebResponse = await httpWebRequest.GetResponseAsync() as HttpWebResponse)
                    {
                        if (httpWebResponse == null)
                        {
                            Log.Debug($"{i}-th response is null");
                        }
                        else
                        {
                            using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                            {
                                result = streamReader.ReadToEnd();
                            }
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Debug($"{i}-th Query error - {e.Message} and postData :{postData}");
                }
                await Task.Delay(1000);
            }
            return result;
        }
    }
}
