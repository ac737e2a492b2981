using System.Diagnostics;
using System.Threading.Tasks;
using System.IO;
using System.Text.Json.Nodes;
using Xunit;

namespace GalriVik.Tests
{
    public class ConsoleRunTests
    {
        [Fact]
        public void ConsoleRunRewritesSettingsFromTheApiAndStopsOnCtrlC()
        {
            using var api = new ApiStandIn(5080);
            var settingsFile = Path.Combine(Repo.ProgramDir, "GalriVik.settings.json");
            File.Copy(Path.Combine(Repo.Root, "src", "GalriVik.settings.json"), settingsFile, true);

            // As from a user's terminal: Ctrl+C (SIGINT) delivered even where the calling shell ignores it.
            using var program = Process.Start(new ProcessStartInfo("env", $"--default-signal=INT setsid \"{Repo.Program}\" --console") { RedirectStandardOutput = true });
            // The request comes before the file is rewritten, so the content is waited for as
            // well; an unfinished file fails to decrypt or parse, and WaitUntil retries it.
            api.WaitFor("get_settings");
            JsonNode settings = null;
            Repo.WaitUntil(() => (settings = JsonNode.Parse(Repo.Decrypt(File.ReadAllText(settingsFile))))["host"] != null, "the rewritten settings");
            Assert.Equal("http://127.0.0.1:5080/", (string)settings["url"]);
            Assert.Equal((string)Repo.DcSettings()["password"], (string)settings["password"]);

            // The same SIGINT as Ctrl+C; the program must print its shutdown words and end with
            // "stopped".
            Repo.Run("kill", $"-INT {program.Id}");
            Assert.True(program.WaitForExit(30000));
            var output = program.StandardOutput.ReadToEnd();
            Assert.Contains("shutting down...", output);
            Assert.EndsWith("stopped", output.Trim());
        }

        [Fact]
        public async Task ApiFailuresGiveNoResult()
        {
            // Nothing listens on 5099, so the call must fail into a result rather than throw.
            var unreachable = await new APIClientFlurl("http://127.0.0.1:5099/").Call(new { action = "get_settings" });
            Assert.False(unreachable.Success);
            Assert.Null(unreachable.Result);
            Assert.Null(unreachable.GetResult<string[]>());
            Assert.Null(new ApiResult { Success = true, Result = "not json" }.GetResult<string[]>());
        }
    }
}
