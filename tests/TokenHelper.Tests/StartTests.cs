/*
 * Checks how the helper starts and stops. It serves requests only when given the marker and both
 * parent arguments, and otherwise exits with code 1. It stays up while its parent lives. It exits
 * with code 0 when the parent is gone, when the given start time does not match the parent's, or
 * after a shutdown request.
 */
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace ViscosityTokenHelper.Tests
{
    public class StartTests
    {
        [Fact]
        public void ServesHelloOnlyWhenStartedWithMarkerAndParent()
        {
            using (HelperProcess helper = HelperProcess.Start())
            {
                helper.Process.StandardInput.WriteLine("{\"id\":7,\"type\":\"hello\"}");
                // The reply echoes id 7 and is compared as exact text, so its field order matters.
                Assert.Equal("{\"id\":7,\"type\":\"response\",\"ok\":true}", helper.ReadLine());
            }

            string[] full = HelperProcess.ParentArguments(Process.GetCurrentProcess());
            // full[0] is the marker and full[4] is the start-time value; leaving out either one
            // makes the helper exit with code 1.
            using (HelperProcess noMarker = new HelperProcess(null, full[1], full[2], full[3], full[4]))
            using (HelperProcess noStartTime = new HelperProcess(null, full[0], full[1], full[2], full[3]))
            {
                Assert.Equal(1, noMarker.WaitForExitCode());
                Assert.Equal(1, noStartTime.WaitForExitCode());
            }
        }

        [Fact]
        public void ParentMonitorKeepsHelperWhileParentLives()
        {
            using (Process parent = Process.Start("sleep", "2"))
            using (HelperProcess liveParent = HelperProcess.Start())
            using (HelperProcess shortParent = new HelperProcess(null, HelperProcess.ParentArguments(parent)))
            using (HelperProcess otherStart = new HelperProcess(null, "--viscosity-token-helper", "--parent-pid", Process.GetCurrentProcess().Id.ToString(), "--parent-start-time", "1"))
            {
                // Waits well past the two-second life of parent, so the helper watching it has had
                // time to see it end.
                Thread.Sleep(4500);
                Assert.True(liveParent.Send(new { id = 1, type = "hello" }).GetProperty("ok").GetBoolean());
                Assert.Equal(0, shortParent.WaitForExitCode());
                // Start time 1 does not match the current process, so that helper treats its
                // parent as gone even though the PID is alive.
                Assert.Equal(0, otherStart.WaitForExitCode());
            }
        }

        [Fact]
        public void ShutdownAnswersAndExits()
        {
            using (HelperProcess helper = HelperProcess.Start())
            {
                Assert.True(helper.Send(new { id = 3, type = "shutdown" }).GetProperty("ok").GetBoolean());
                Assert.Equal(0, helper.WaitForExitCode());
            }
        }
    }
}
