using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Xunit;

// The tests share the Samba DC (started by stubs/samba-dc.sh before them) and the API port 5080.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalriVik.Tests
{
    /// <summary>
    /// Where the built program and the stand-ins are, and how the tests run commands.
    /// </summary>
    internal static class Repo
    {
        private static readonly DirectoryInfo TestOutput = new DirectoryInfo(AppContext.BaseDirectory);
        /// <summary>
        /// Test output sits in tests/bin/CONFIG/net10.0, so four parents up is the repo root; for
        /// tests/bin/Debug/net10.0, Parent.Name gives "Debug" and the program is looked for in
        /// src/bin/Debug/net10.0.
        /// </summary>
        public static readonly string Root = TestOutput.Parent.Parent.Parent.Parent.FullName;
        public static readonly string ProgramDir = Path.Combine(Root, "src", "bin", TestOutput.Parent.Name, "net10.0");
        public static readonly string Program = Path.Combine(ProgramDir, "GalriVik");
        public static readonly string ApiServer = Path.Combine(Root, "stubs", "ApiServer", "bin", TestOutput.Parent.Name, "net10.0", "ApiServer.dll");
        public static readonly string DcSettingsFile = Path.Combine(Root, "stubs", "ApiServer", "settings.json");

        /// <summary>
        /// The in-memory source is added after the file, so a given password overrides the file's.
        /// </summary>
        public static IConfigurationRoot DcSettings(string password = null) => new ConfigurationBuilder()
            .AddJsonFile(DcSettingsFile)
            .AddInMemoryCollection(password == null ? [] : new Dictionary<string, string> { ["password"] = password })
            .Build();

        public static string Run(string file, string arguments, Dictionary<string, string> environment = null)
        {
            var psi = new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var variable in environment ?? [])
                psi.Environment[variable.Key] = variable.Value;
            using var process = Process.Start(psi);
            // stdout and stderr are returned together, so callers can match a message on either.
            var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>samba-tool against the running DC, as its Administrator.</summary>
        public static string Dc(string arguments) =>
            Run("samba-tool", $"{arguments} -H ldap://127.0.0.1 -U \"CORP\\Administrator%{DcSettings()["password"]}\"");

        public static void WaitUntil(Func<bool> condition, string what, int seconds = 30)
        {
            // A throwing condition counts as not yet met, so a condition may read files that are
            // still missing or half written.
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(200))
            {
                try
                {
                    if (condition())
                        return;
                }
                catch (Exception)
                {
                }
            }
            // Reached only when the condition never held within the given seconds, 30 by default.
            Assert.Fail($"timed out waiting for {what}");
        }

        /// <summary>Reads GalriVik.settings.json as Scheduler does: AES-192 CBC, its key and IV, hex text.</summary>
        public static string Decrypt(string hex)
        {
            using var aes = Aes.Create();
            aes.Key = Convert.FromBase64String("AESKEYPLACEHOLDERAESKEYPLACEHOLD");
            return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromHexString(hex), Convert.FromBase64String("IVPLACEHOLDERIVPLACEHA==")));
        }
    }

    /// <summary>
    /// The API stand-in of stubs/ApiServer as a process on 127.0.0.1, with a store of its own.
    /// </summary>
    internal sealed class ApiStandIn : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();
        /// <summary>
        /// A store file per instance, so no test sees users or groups uploaded by another.
        /// </summary>
        private readonly string storeFile = Path.Combine(Path.GetTempPath(), $"api-store-{Guid.NewGuid()}.json");

        public ApiStandIn(int port)
        {
            Url = $"http://127.0.0.1:{port}/";
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Repo.ApiServer}\" --urls {Url} --store \"{storeFile}\"")
            {
                RedirectStandardOutput = true
            });
            process.OutputDataReceived += (sender, e) =>
            {
                lock (lines)
                    lines.Add(e.Data);
            };
            process.BeginOutputReadLine();
            // Blocks until Kestrel reports listening, so no request is sent before the server can
            // answer.
            WaitFor("Now listening on");
        }

        public string Url { get; }

        /// <summary>The requests so far, one "action count" line each.</summary>
        public string[] Requests
        {
            get
            {
                lock (lines)
                    return lines.Where(l => l != null && Regex.IsMatch(l, @"^\w+ \d+$")).ToArray();
            }
        }

        public JsonObject Find(string kind, string samAccountName) => JsonNode.Parse(File.ReadAllText(storeFile))[kind].AsObject()
            .Select(i => i.Value.AsObject()).FirstOrDefault(i => (string)i["sam_account_name"] == samAccountName);

        public void WaitFor(string line)
        {
            Repo.WaitUntil(() =>
            {
                lock (lines)
                    return lines.Any(l => l != null && l.Contains(line));
            }, line);
        }

        public void Dispose()
        {
            // Kills the whole process tree, then deletes the store, so nothing keeps the port for
            // the next test.
            process.Kill(true);
            process.WaitForExit();
            File.Delete(storeFile);
        }
    }
}
