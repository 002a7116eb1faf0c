/*
 * Launches TokenHelper.dll under dotnet with standard input and output redirected, then exchanges
 * one JSON line per request with it. The constructor takes raw arguments, so tests can drop or
 * alter the parent arguments. Start passes the arguments of the test process itself. When a
 * TokenFixture is given, the child's SOFTHSM2_CONF and HOME point into its directory, so the
 * helper sees that fixture's tokens. Disposing kills a helper that has not exited yet.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace ViscosityTokenHelper.Tests
{
    /// <summary>
    /// Starts TokenHelper.dll as its parent program does and talks to it one JSON line at a time.
    /// </summary>
    internal sealed class HelperProcess : IDisposable
    {
        internal const string Module = "/usr/lib/softhsm/libsofthsm2.so";
        internal readonly Process Process;

        internal HelperProcess(TokenFixture token, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TokenHelper.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            if (token != null)
            {
                // Only the child's environment is set here; the test process keeps its own
                // variables.
                start.Environment["SOFTHSM2_CONF"] = Path.Combine(token.Dir, "softhsm2.conf");
                start.Environment["HOME"] = Path.Combine(token.Dir, "home");
            }
            Process = Process.Start(start);
        }

        internal static string[] ParentArguments(Process parent)
        {
            // The parent's start time goes as UTC ticks, in the same form the parent program sends
            // it.
            return new[] { "--viscosity-token-helper", "--parent-pid", parent.Id.ToString(), "--parent-start-time", parent.StartTime.ToUniversalTime().Ticks.ToString() };
        }

        /// <summary>
        /// The test process is the parent.
        /// </summary>
        internal static HelperProcess Start(TokenFixture token = null)
        {
            return new HelperProcess(token, ParentArguments(Process.GetCurrentProcess()));
        }

        internal string ReadLine()
        {
            Task<string> line = Process.StandardOutput.ReadLineAsync();
            // Waits at most 30 seconds, so a silent helper fails the test instead of hanging it.
            Assert.True(line.Wait(30000), "no reply from the helper");
            return line.Result;
        }

        internal JsonElement Send(object message)
        {
            // A string is written unchanged, which lets a test send a malformed line; any other
            // object is serialized to JSON first.
            Process.StandardInput.WriteLine(message as string ?? JsonSerializer.Serialize(message));
            return JsonDocument.Parse(ReadLine()).RootElement;
        }

        /// <summary>
        /// The exit code, once the helper has exited by itself within ten seconds.
        /// </summary>
        internal int WaitForExitCode()
        {
            Assert.True(Process.WaitForExit(10000), "the helper did not exit");
            return Process.ExitCode;
        }

        public void Dispose()
        {
            if (!Process.HasExited)
                Process.Kill();
            Process.Dispose();
        }
    }
}
