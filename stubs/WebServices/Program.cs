// Stands in for the maker's web services: a loopback HTTP server that gives no engine keys, refuses every licence activation, and serves app updates, browser data (CCDB) and the remote whitelist from its data folder.
//
// Usage: mono Stubs.WebServices.exe [port] [data folder]   (defaults: 8765, the data folder next to the exe)
// Routes (all answers JSON unless said):
//   GET  /keys                             {"arw":"","dci":"","sdk":"","url":""}: no engine keys, ever.
//   POST /licence/activate                 {"status_code":"Invalid","activation_key":"","message":...}: always refused.
//   GET  /appupdate?version=1.0.0.0        data/appupdate.json as an update envelope signed with data/signing-key.xml when its Version is newer
//                                          than the query's, {} when not; 404 without appupdate.json or its package.
//   GET  /setups/Installer_Ralriro/{name}  the file data/setups/{name} (application/octet-stream); 404 if missing.
//   GET  /ccdb                             data/ccdb.json (browser data); 404 if missing.
//   GET  /whitelist                        data/whitelist.json (a JSON array of file paths); 404 if missing.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElreRo.Stubs.WebServices
{
    class Program
    {
        /// <summary>
        /// The key base the hub's AppUpdateStation.GetKeyBase() returns; the token key is this plus
        /// the package hash's hex digits at these positions.
        /// </summary>
        const string UpdateKeyBase = "UPDATE_KEY_PLACEHOLDER";
        static readonly int[] HashPositions = { 2, 23, 25, 31, 39, 45, 52, 60 };

        static string _data;

        static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            _data = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            Console.WriteLine($"WebServices stand-in on http://localhost:{port}/ serving {_data}");
            while (true)
            {
                var context = listener.GetContext();
                System.Threading.Tasks.Task.Run(() => Handle(context));
            }
        }

        static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.TrimEnd('/');
            int status;
            try
            {
                status = request.HttpMethod == "GET" && path == "/keys" ? Json(context, new { arw = "", dci = "", sdk = "", url = "" })
                    : request.HttpMethod == "POST" && path == "/licence/activate" ? Json(context, new { status_code = "Invalid", activation_key = "", message = "licence activation refused: this stand-in grants no licence" })
                    : request.HttpMethod == "GET" && path == "/appupdate" ? AppUpdate(context)
                    : request.HttpMethod == "GET" && path.StartsWith("/setups/Installer_Ralriro/") ? SendFile(context, Path.Combine("setups", Uri.UnescapeDataString(path.Substring(26))), "application/octet-stream")
                    : request.HttpMethod == "GET" && path == "/ccdb" ? SendFile(context, "ccdb.json", "application/json")
                    : request.HttpMethod == "GET" && path == "/whitelist" ? SendFile(context, "whitelist.json", "application/json")
                    : Fail(context, 404, "no such route");
            }
            catch (Exception ex)
            {
                status = Fail(context, 500, ex.Message);
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {request.Url.PathAndQuery} {status}");
        }

        /// <summary>
        /// Builds the envelope from appupdate.json: the update (ChangeLog base64-encoded), the token
        /// (the update's fields, encrypted with the key made from the package's SHA-256) and its
        /// signature, so the hub's check passes only for the package served here, unaltered.
        /// </summary>
        static int AppUpdate(HttpListenerContext context)
        {
            var file = Path.Combine(_data, "appupdate.json");
            if (!File.Exists(file))
            {
                return Fail(context, 404, "no appupdate.json");
            }
            var info = JObject.Parse(File.ReadAllText(file));
            var served = Version.Parse((string)info["Version"]);
            Version.TryParse(context.Request.QueryString["version"] ?? "", out var current);
            if (current != null && served <= current)
            {
                return Json(context, new JObject());
            }
            var package = Path.Combine(_data, "setups", Path.GetFileName((string)info["UrlCCSetup"]));
            if (!File.Exists(package))
            {
                return Fail(context, 404, "update package missing in data/setups");
            }
            var update = new JObject
            {
                ["Version"] = served.ToString(),
                ["ChangeLog"] = Convert.ToBase64String(Encoding.UTF8.GetBytes((string)info["ChangeLog"] ?? "")),
                ["UrlCCSetup"] = (string)info["UrlCCSetup"],
                ["UrlSetupIss"] = (string)info["UrlSetupIss"]
            };
            string hash;
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(package))
            {
                hash = string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
            var token = Encrypt(update.ToString(Formatting.None), UpdateKeyBase + string.Concat(HashPositions.Select(i => hash[i])));
            // Signed with data/signing-key.xml, whose public half the hub's AppUpdatePublicKey setting holds.
            using (var signer = new RSACryptoServiceProvider())
            {
                signer.FromXmlString(File.ReadAllText(Path.Combine(_data, "signing-key.xml")));
                return Json(context, new JObject
                {
                    ["Update"] = update,
                    ["Token"] = token,
                    ["Signature"] = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(token), "SHA256")),
                    ["SignaturePubKey"] = signer.ToXmlString(false)
                });
            }
        }

        /// <summary>
        /// The hub's EncryptorHelper format: base64 of IV, AES-256-CBC ciphertext and HMAC-SHA256 of
        /// both, keyed by the SHA-256 of the key text.
        /// </summary>
        static string Encrypt(string text, string key)
        {
            using (var sha = SHA256.Create())
            using (var aes = Aes.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                using (var hmac = new HMACSHA256(aes.Key))
                {
                    var plain = Encoding.UTF8.GetBytes(text);
                    var body = aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
                    return Convert.ToBase64String(body.Concat(hmac.ComputeHash(body)).ToArray());
                }
            }
        }

        /// <summary>
        /// Sends a file under the data folder; names that leave it answer 404.
        /// </summary>
        static int SendFile(HttpListenerContext context, string relative, string type)
        {
            var file = Path.GetFullPath(Path.Combine(_data, relative));
            if (!file.StartsWith(_data + Path.DirectorySeparatorChar) || !File.Exists(file))
            {
                return Fail(context, 404, $"{relative} not found");
            }
            return Send(context, 200, File.ReadAllBytes(file), type);
        }

        static int Json(HttpListenerContext context, object body)
        {
            return Send(context, 200, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)), "application/json");
        }

        static int Fail(HttpListenerContext context, int status, string message)
        {
            return Send(context, status, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { error = message })), "application/json");
        }

        static int Send(HttpListenerContext context, int status, byte[] body, string type)
        {
            var response = context.Response;
            response.StatusCode = status;
            response.ContentType = type;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.OutputStream.Close();
            return status;
        }
    }
}
