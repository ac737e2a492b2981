using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace GalriVik.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void InstallRunsTheServiceAndUninstallStopsAndDeletesIt()
        {
            using var api = new ApiStandIn(5080);
            var scm = Directory.CreateTempSubdirectory().FullName;
            var environment = new Dictionary<string, string>
            {
                ["PATH"] = Path.Combine(Repo.Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"),
                ["TMPDIR"] = scm
            };
            string GalriVik(string argument) => Repo.Run("setsid", $"\"{Repo.Program}\" --{argument}", environment);
            var service = Path.Combine(scm, "sc.exe-services", "GalriVik");

            var install = GalriVik("install");
            Assert.Contains("Service created", install);
            Assert.Contains("Service started", install);
            // The service branch (session 0, GalriVik.OnStart) syncs without the console mode's words.
            api.WaitFor("get_settings");
            Assert.DoesNotContain("console mode", File.ReadAllText(Path.Combine(service, "log")));
            // Kept to check, after uninstall, that this very process has ended.
            var pid = File.ReadAllText(Path.Combine(service, "pid")).Trim();

            Assert.Contains("Service already installed", GalriVik("install"));

            Assert.Contains("Service deleted", GalriVik("uninstall"));
            // Only OnStop releases the waiter that lets the stopped service process end.
            Repo.WaitUntil(() => !Directory.Exists($"/proc/{pid}"), "the service process to end");

            // A second uninstall must report the SCM error 1060 instead of crashing.
            var again = GalriVik("uninstall");
            Assert.Contains("Error occured:", again);
            Assert.Contains("FAILED 1060:The specified service does not exist", again);
        }
    }
}
