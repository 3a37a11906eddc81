/*
 * Brings the files under a local folder up to date from a JSON manifest read from the update URL.
 * Each manifest entry's MD5 is compared with the hash of the local file, and each mismatched file
 * is downloaded to a .tmp file and then moved into place. Progress is reported through the public
 * counters and the Progressed event. Failures go to ErorrHandler, which hands them to ErrorEmail
 * to POST to the server without waiting and without throwing. IsInsideBase rejects entries whose
 * dir or fnm resolves outside the target folder.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalmeLio
{
    public class ErorrHandler
    {
        public static void handle(string message, string stackTrace)
        {
            // The stack trace may be empty, as in the out-of-folder report in UpdateFiles.
            ErrorEmail.Send(string.Format("ex.Message: {0}\r\nstackTrace: {1}\r\n", message, stackTrace));
        }
    }
    public class ErrorEmail
    {
        public static void Send(string msg)
        {
            try
            {
                string url = Program.ServerUrl + "api/no_authentication/error_email";
                string message = "==============================\r\n" + DateTime.Now.ToString() + "\r\n==============================\r\n" + msg;
                // Backslashes are escaped first so the backslashes added for quotes are not
                // doubled again. "\r\n" is replaced before "\n" so no stray "\r" is left, which
                // keeps raw line breaks out of the JSON string.
                message = message.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r\n", "<p></p>").Replace("\n", "<p></p>");
                string postData = "{\"ErrorMessage\":\"" + message + "\"}";
                WebClient client = new WebClient();
                // The upload is started and not awaited, so Send returns at once and a failed
                // request raises nothing here. The empty catch only absorbs errors thrown while
                // building the request.
                client.UploadDataAsync(new Uri(url), "POST", Encoding.UTF8.GetBytes(postData));
            }catch (Exception ex) { }
        }
    }

    public class RalmeLio
    {
        /// <summary>
        /// UpdateFiles sets these fields before each Progressed event, so handlers read them from
        /// the sender rather than from the EventArgs.
        /// </summary>
        public EventHandler Progressed;
        public int Maximum;
        public int NowValue;
        public string NowFnm = string.Empty;
        private string UpdateInfoUrl = string.Empty;

        #region Public method
        // 생성자
        public RalmeLio(string updateInfoUrl)
        {
            UpdateInfoUrl = updateInfoUrl;
        }

        // 업데이트 서버가 가동 중인지 확인하는 함수
        public async Task<bool> IsUpdateServerAvailable()
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    // Any exception, such as a bad URL, a network failure or an HTTP error status,
                    // yields false. The body is discarded.
                    await client.DownloadStringTaskAsync(new Uri(UpdateInfoUrl));
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        // 서버에서 업데이트 정보를 받아오는 함수
        public async Task<string> GetUpdateInfo()
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    return await client.DownloadStringTaskAsync(new Uri(UpdateInfoUrl));
                }
            }
            catch
            {
                // An empty string marks failure. Passed on to UpdateFiles, it ends in that
                // method's outer catch as a failed result.
                return string.Empty;
            }
        }

        // 파일 업데이트 함수
        public async Task<UpdateResult> UpdateFiles(string path, string updateInfo)
        {
            UpdateResult updateResult = new UpdateResult();
            string fnm = string.Empty;
            string des = string.Empty;
            string url = string.Empty;
            string md5 = string.Empty;
            string dir = string.Empty;
            string error = string.Empty;

            try
            {
                JObject jobj = JsonConvert.DeserializeObject<JObject>(updateInfo);
                // Each entry needs fnm, url, md5 and dir, and a dir of "\" means the base folder
                // itself.
                JArray files = (JArray)jobj["files"];
                Maximum = files.Count;
                NowValue = 0;
                for (int i = 0; i < files.Count; i++)
                {
                    JObject currentFile = (JObject)files[i];
                    fnm = (string)currentFile["fnm"];
                    url = (string)currentFile["url"];
                    md5 = (string)currentFile["md5"];
                    dir = (string)currentFile["dir"];
                    string currentMd5 = string.Empty;

                    try
                    {
                        // With path "C:\App", dir "\bin" gives "C:\App\bin\a.dll" and dir "\"
                        // gives "C:\App\a.dll". A missing file hashes as "0", which never matches,
                        // so it is downloaded. The comparison is case-sensitive against GetMd5's
                        // uppercase hex.
                        currentMd5 = GetMd5(path + (dir == @"\" ? string.Empty : dir) + @"\" + fnm);
                    }
                    catch
                    {
                        currentMd5 = "0";
                    }

                    string targetDir = path + (dir == @"\" ? string.Empty : dir);
                    string targetFile = targetDir + @"\" + fnm;
                    // The folder check runs only for files that need downloading. A rejected entry
                    // is reported but is neither counted as an error nor reported as progress.
                    if (md5 != currentMd5 && !(IsInsideBase(path, targetDir) && IsInsideBase(path, targetFile)))
                    {
                        ErorrHandler.handle(url + "\r\n" + "Target path is outside the update folder: " + targetFile, string.Empty);
                    }
                    else if (md5 != currentMd5)
                    {
                        try
                        {
                            if (!Directory.Exists(path + (dir == @"\" ? string.Empty : dir)))
                            {
                                Directory.CreateDirectory(path + (dir == @"\" ? string.Empty : dir));
                            }

                            using (WebClient client = new WebClient())
                            {
                                // Downloading to .tmp first leaves the old file in place if the
                                // download fails. File.Delete does not throw when the file is
                                // absent.
                                await client.DownloadFileTaskAsync(url, targetFile + ".tmp");
                            }
                            File.Delete(targetFile);
                            File.Move(targetFile + ".tmp", targetFile);
                        }
                        catch (Exception ex)
                        {
                            ErorrHandler.handle(url + "\r\n" + ex.Message, ex.StackTrace);
                            // Only the last error message is kept, and the loop goes on to the
                            // next entry.
                            error = ex.Message;
                        }
                        // Only changed entries raise Progressed, so NowValue can jump: with five
                        // entries where only the third changed, one event reports 3/5.
                        NowValue = i + 1;
                        NowFnm = string.Format("진행율: {0}/{1}\n\n", NowValue, Maximum) + "원본:\n" + url + "\n복사:\n" + targetFile;
                        if (Progressed != null)
                        {
                            this.Progressed(this, new EventArgs());
                        }
                    }
                }
                updateResult.IsSuccess = error == string.Empty;
                updateResult.Message = updateResult.IsSuccess ? "업데이트성공" : "업데이트실패 : " + error;
                return updateResult;
            }
            catch (Exception ex)
            {
                ErorrHandler.handle(url + "\r\n" + ex.Message, ex.StackTrace);
                updateResult.IsSuccess = false;
                updateResult.Message = "업데이트실패 : " + ex.Message;
                return updateResult;
            }
        }

        // 대상 경로가 업데이트 폴더 안에 있는지 확인하는 함수
        private static bool IsInsideBase(string basePath, string target)
        {
            try
            {
                // The trailing separator stops "C:\App" from matching "C:\AppOld". GetFullPath
                // resolves "..", so a dir of "\..\Other" gives "C:\Other\" and returns false.
                // Invalid paths throw, which also returns false.
                string root = Path.GetFullPath(basePath + @"\").TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(target).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        // 파일의 MD5를 구하는 함수
        public string GetMd5(string fileName)
        {
            using (MD5 md5 = MD5.Create())
            {
                using (FileStream stream = File.OpenRead(fileName))
                {
                    // The result is 32 uppercase hex characters with the dashes removed.
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// IsSuccess is true only when no download or move failed. Message holds the last error.
    /// </summary>
    public class UpdateResult
    {
        public bool IsSuccess = false;
        public string Message = string.Empty;
    }
}
