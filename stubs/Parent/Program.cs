// Stand-in for the parent program, which is not in this repository: it launches the helper as
// the parent does, with its own PID and start time, and leaves the console to the person, who
// types the requests and pin-responses as JSON lines.
using System;
using System.Diagnostics;
using System.IO;

namespace ViscosityTokenHelper
{
    internal static class Parent
    {
        private static int Main()
        {
            Process self = Process.GetCurrentProcess();
            ProcessStartInfo start = new ProcessStartInfo("dotnet");
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TokenHelper.dll"));
            start.ArgumentList.Add("--viscosity-token-helper");
            start.ArgumentList.Add("--parent-pid");
            start.ArgumentList.Add(self.Id.ToString());
            start.ArgumentList.Add("--parent-start-time");
            start.ArgumentList.Add(self.StartTime.ToUniversalTime().Ticks.ToString());
            using (Process helper = Process.Start(start))
            {
                helper.WaitForExit();
                return helper.ExitCode;
            }
        }
    }
}
