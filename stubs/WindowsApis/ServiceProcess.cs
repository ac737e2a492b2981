// Stand-in for the Windows-only System.ServiceProcess: only the members GalriVik calls. ServiceController asks
// the sc.exe on PATH (stubs/sc.exe here, standing in for the Service Control Manager); ServiceBase.Run runs a
// service until SIGTERM, the stand-in SCM's stop request.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        private readonly string name;

        public ServiceController(string name)
        {
            this.name = name;
        }

        public string ServiceName
        {
            get
            {
                Sc("query");
                return name;
            }
        }

        /// <summary>
        /// Any state but RUNNING reads as Stopped, so pending and paused states, which the Windows
        /// class reports apart, are not seen.
        /// </summary>
        public ServiceControllerStatus Status =>
            Sc("query").Contains("RUNNING") ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

        public bool CanStop => Status == ServiceControllerStatus.Running;

        public void Start() => Sc("start");

        public void Stop() => Sc("stop");

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
                Thread.Sleep(250);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Runs "sc.exe COMMAND NAME" and gives its output; a non-zero exit throws InvalidOperationException with it.
        /// </summary>
        private string Sc(string command)
        {
            var psi = new ProcessStartInfo("sc.exe", $"{command} {name}") { RedirectStandardOutput = true };
            using (var sc = Process.Start(psi))
            {
                string output = sc.StandardOutput.ReadToEnd();
                sc.WaitForExit();
                if (sc.ExitCode != 0)
                    throw new InvalidOperationException(output);
                return output;
            }
        }
    }

    public class ServiceBase
    {
        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnContinue()
        {
        }

        /// <summary>
        /// Starts the service, waits for SIGTERM, stops it and returns.
        /// </summary>
        public static void Run(ServiceBase service)
        {
            using (var stopRequested = new ManualResetEventSlim())
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
                   {
                       context.Cancel = true;
                       stopRequested.Set();
                   }))
            {
                service.OnStart(Array.Empty<string>());
                stopRequested.Wait();
                service.OnStop();
            }
        }
    }
}
