using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GalriVik
{

    public class Scheduler
    {
        private AutoResetEvent _waiter;
        private Thread t;
        private bool _running;
        private IAPIClient api;
        private IConfigurationRoot cfg;

        public Scheduler()
        { }

        public Scheduler(AutoResetEvent waiter)
        {
            _waiter = waiter;
        }

        public void Start()
        {
            t = new Thread(new ThreadStart(DoWork));
            t.IsBackground = true;
            _running = true;
            t.Start();
        }

        public void Stop()
        {
            _running = false;
            if (_waiter != null)
            {
                _waiter.Set();
            }
        }

        private async void DoWork()
        {
            var services = new ServiceCollection();
            var builder = new ConfigurationBuilder();
            var basePath = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            var jsonFile = Path.Combine(basePath, "GalriVik.settings.json");
            string jsonEncrypted = File.ReadAllText(jsonFile);
            string json = decrypt(jsonEncrypted);
            byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
            builder.AddJsonStream(new MemoryStream(jsonBytes));
            cfg = builder.Build();
            var url = cfg.GetSection("url").Value;
            api = new APIClientFlurl(url);

            while (_running)
            {
                try
                {
                    await UpdateConfig();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                try
                {
                    await ADUpdater.Update(api, cfg);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                int timeout = 60;
                if (!int.TryParse(cfg.GetSection("timeout").Value, out timeout))
                    timeout = 60;
                Thread.Sleep(timeout * 1000);
            }

            if (!_running && _waiter != null)
            {
                _waiter.Set();
                _waiter.Set();
            }
        }

        private async Task UpdateConfig()
        {
            var r = await api.Call(new
            {
                action = "get_settings"
            });
            string newJsonDecrypted = decrypt(r.Result);
            JObject json = JObject.Parse(newJsonDecrypted);
            json["url"] = new JValue(api.URL);
            string newJson = json.ToString();
            string newJsonEncrypted = encrypt(newJson);
            var basePath = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            var jsonFile = Path.Combine(basePath, "GalriVik.settings.json");
            File.WriteAllText(jsonFile, newJsonEncrypted);
            var builder = new ConfigurationBuilder();
            byte[] jsonBytes = Encoding.UTF8.GetBytes(newJson);
            builder.AddJsonStream(new MemoryStream(jsonBytes));
            cfg = builder.Build();
        }

        private string encrypt(string text)
        {
            string encrypted = null;

            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 192;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                var key = "AESKEYPLACEHOLDERAESKEYPLACEHOLD";
                var iv = "IVPLACEHOLDERIVPLACEHA==";
                var keyBytes = Convert.FromBase64String(key);
                var ivBytes = Convert.FromBase64String(iv);
                using (ICryptoTransform cryptoTransform = aes.CreateEncryptor(keyBytes, ivBytes))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, cryptoTransform, CryptoStreamMode.Write))
                        {
                            using (StreamWriter sw = new StreamWriter(cs))
                            {
                                sw.Write(text);
                            }
                        }
                        byte[] buffer = ms.ToArray();
                        encrypted = BytesToHexString(buffer);
                    }
                }
            }

            return encrypted;
        }

        private string decrypt(string text)
        {
            string decrypted = null;
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 192;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                var key = "AESKEYPLACEHOLDERAESKEYPLACEHOLD";
                var iv = "IVPLACEHOLDERIVPLACEHA==";
                var keyBytes = Convert.FromBase64String(key);
                var ivBytes = Convert.FromBase64String(iv);
                var encText = HexStringToBytes(text);
                using (ICryptoTransform cryptoTransform = aes.CreateDecryptor(keyBytes, ivBytes))
                {
                    using (MemoryStream ms = new MemoryStream(encText))
                    {
                        using (CryptoStream cs = new CryptoStream(ms, cryptoTransform, CryptoStreamMode.Read))
                        {
                            using (StreamReader sr = new StreamReader(cs))
                            {
                                decrypted = sr.ReadToEnd();
                            }
                        }
                    }
                }
            }

            return decrypted;
        }

        private string BytesToHexString(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);

            foreach (byte b in bytes)
                sb.AppendFormat("{0:x2}", b);

            return sb.ToString();
        }

        private byte[] HexStringToBytes(string text)
        {
            int Length = text.Length;
            byte[] ret = new byte[Length / 2];
            for (int i = 0; i < Length; i += 2)
                ret[i / 2] = Convert.ToByte(text.Substring(i, 2), 16);
            return ret;
        }

    }
}
