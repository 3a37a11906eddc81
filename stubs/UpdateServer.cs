// 업데이트 서버의 대역(stand-in): 실제 서버를 구할 수 없어 만든 작은 대체 서버입니다.
// 폴더를 update.json 과 파일로 내어 주고, 에러 보고를 받아 출력합니다.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RalmeLio.Stubs
{
    public class UpdateServer
    {
        public readonly List<string> ErrorMessages = new List<string>();
        private readonly HttpListener listener = new HttpListener();
        private readonly string prefix;
        private readonly string folder;

        // 생성자: prefix 에서 folder 를 내어 주기 시작
        public UpdateServer(string prefix, string folder)
        {
            this.prefix = prefix;
            this.folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            listener.Prefixes.Add(prefix);
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        // 사용법: UpdateServer.exe <prefix> <folder>
        public static void Main(string[] args)
        {
            new UpdateServer(args[0], args[1]);
            Console.WriteLine("업데이트 정보: " + args[0] + "update.json");
            Thread.Sleep(Timeout.Infinite);
        }

        private void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext context = listener.EndGetContext(ar);
            listener.BeginGetContext(OnRequest, null);
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
            string file = Path.Combine(folder, path);
            byte[] body = new byte[0];
            if (context.Request.HttpMethod == "POST" && path == "api/no_authentication/error_email")
            {
                string message = (string)JObject.Parse(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd())["ErrorMessage"];
                Console.WriteLine(message.Replace("<p></p>", Environment.NewLine));
                lock (ErrorMessages)
                {
                    ErrorMessages.Add(message);
                }
            }
            else if (path == "update.json")
            {
                body = Encoding.UTF8.GetBytes(UpdateInfo());
            }
            else if (File.Exists(file))
            {
                body = File.ReadAllBytes(file);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        // 폴더의 파일마다 fnm, url, md5, dir 를 담은 업데이트 정보
        private string UpdateInfo()
        {
            JArray files = new JArray();
            using (MD5 md5 = MD5.Create())
            {
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    string relative = file.Substring(folder.Length + 1);
                    files.Add(new JObject
                    {
                        ["fnm"] = Path.GetFileName(file),
                        ["url"] = prefix + relative.Replace(Path.DirectorySeparatorChar, '/'),
                        ["md5"] = BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(file))).Replace("-", string.Empty),
                        ["dir"] = @"\" + Path.GetDirectoryName(relative).Replace(Path.DirectorySeparatorChar, '\\')
                    });
                }
            }
            return new JObject { ["files"] = files }.ToString();
        }
    }
}
