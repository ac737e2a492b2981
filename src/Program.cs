using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace GalriVik
{
    internal class Program
    {
        static AutoResetEvent waiter;
        static bool debug = false;
        static void Main(string[] args)
        {
            if (debug)
            {
                if (!Debugger.IsAttached)
                    Debugger.Launch();
            }
            var parsed = string.Concat(args).Split("--", StringSplitOptions.RemoveEmptyEntries).ToList()
                  .Select(arg =>
                  {
                      if (arg.Contains("="))
                      {
                          var parts = arg.Split("=");
                          return new Argument() { Key = parts[0].Trim().ToLower(), Value = parts.Length > 1 ? parts[1].Trim().ToLower() : null };
                      }
                      return new Argument() { Key = arg.ToLower(), Value = null };
                  })
                  .ToDictionary(x => x.Key, x => x);
            Process p = Process.GetCurrentProcess();
            var sessionId = p.SessionId;
            bool console = parsed.ContainsKey("console");
            if (sessionId > 0 || console)
            {
                if (parsed.ContainsKey("install"))
                {
                    using (ServiceController sc = new ServiceController(ServiceDescription.ServiceName))
                    {
                        string str = null;
                        try
                        {
                            str = sc.ServiceName;
                        }
                        catch
                        {
                        }
                        if (sc != null && str == ServiceDescription.ServiceName)
                        {
                            Console.WriteLine("Service already installed");
                            return;
                        }
                    }
                    var basePath = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                    var binpath = Path.Combine(basePath, ServiceDescription.ServiceName + ".exe");
                    Console.WriteLine($"installing {binpath}");
                    var psi = new ProcessStartInfo("sc.exe", $"create {ServiceDescription.ServiceName} binpath= \"{binpath}\" type= own start= auto");
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    psi.RedirectStandardOutput = true;
                    List<string> strLines = new List<string>();
                    Process proc = Process.Start(psi);
                    while (!proc.StandardOutput.EndOfStream)
                        strLines.Add(proc.StandardOutput.ReadLine());
                    proc.WaitForExit();
                    if (proc.ExitCode == 0)
                    {
                        Console.WriteLine("Service created");
                        using (ServiceController s = new ServiceController(ServiceDescription.ServiceName))
                        {
                            try
                            {
                                if (s.Status != ServiceControllerStatus.Running)
                                {
                                    s.Start();
                                    s.WaitForStatus(ServiceControllerStatus.Running);
                                    Console.WriteLine("Service started");
                                }
                            }
                            catch
                            {
                                Console.WriteLine("Cannot start service");
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("Error occured:");
                        Console.WriteLine(string.Concat(strLines.ToArray()));
                    }
                }
                else if (parsed.ContainsKey("uninstall"))
                {
                    using (ServiceController sc = new ServiceController(ServiceDescription.ServiceName))
                    {
                        string str = null;
                        try
                        {
                            str = sc.ServiceName;
                        }
                        catch
                        {
                        }
                        if (sc != null && str == ServiceDescription.ServiceName)
                        {
                            if (sc.CanStop)
                                sc.Stop();
                        }
                    }
                    var psi = new ProcessStartInfo("sc.exe", $"delete {ServiceDescription.ServiceName}");
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    psi.RedirectStandardOutput = true;
                    List<string> strLines = new List<string>();
                    Process proc = Process.Start(psi);
                    while (!proc.StandardOutput.EndOfStream)
                        strLines.Add(proc.StandardOutput.ReadLine());
                    proc.WaitForExit();
                    if (proc.ExitCode == 0)
                    {
                        Console.WriteLine("Service deleted");
                    }
                    else
                    {
                        Console.WriteLine("Error occured:");
                        Console.WriteLine(string.Concat(strLines.ToArray()));
                    }
                }
                else
                {
                    Console.WriteLine("running in console mode");
                    Console.WriteLine("press ctrl+c to shutdown");
                    waiter = new AutoResetEvent(false);
                    waiter.Reset();
                    Scheduler scheduler = new Scheduler(waiter);
                    Console.CancelKeyPress += (c_sender, c_args) =>
                    {
                        Console.WriteLine("shutting down...");
                        c_args.Cancel = true;
                        scheduler.Stop();
                    };
                    scheduler.Start();
                    waiter.WaitOne();
                    Console.WriteLine("stopped");
                }
            }
            else
            {
                waiter = new AutoResetEvent(false);
                waiter.Reset();
                ServiceDescription.RunService(waiter);
                waiter.WaitOne();
            }
        }

        class Argument
        {
            public string Key { get; set; }
            public string Value { get; set; }
        }
    }
}
