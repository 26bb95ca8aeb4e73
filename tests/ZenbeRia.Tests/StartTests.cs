/*
 * Checks start-up and the side services. It covers how the adapter is shared, the arm plug-in's
 * priority and alarms, odometry scale commands sent over HTTP, the dump zip made by a recording
 * trigger, hardware monitor values, and the CPU threshold alarm.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace ZenbeRia.Tests;

public class StartTests : CartRun
{
    static readonly string dlog = Path.Combine(AppContext.BaseDirectory, "dlog");

    [Fact]
    public void StartLoadsTheAdapterAndRunsTheRoutines()
    {
        Start();
        Assert.Equal("ComponentAdapterKiva", device.GetType().Name);
        // One adapter instance must serve as the Kiva, generic and differential-wheel adapter.
        Assert.Same(cart.KivaComponentAdapter, cart.ComponentAdapter);
        Assert.Same(cart.ComponentAdapter, cart.DiffWheelComponentAdapter);
        Assert.NotEqual(-1, cart.State);
        WaitFor(() => cart.OriginInitialized && cart.RawLiftPos == 30);
    }

    [Fact]
    public void ArmPluginGetsPriorityAndRaisesAlarms()
    {
        Start();
        cart.ArmCommandJson = "{\"go\":1}";
        cart.ChassisMode = 1;
        // ChassisMode 1 is expected to give priority 5. The plug-in embeds the priority and the
        // raw command JSON in its feedback.
        WaitFor(() => cart.CurrentPriority == 5 && cart.ArmFeedbackJson.Contains("\"priority\":5,\"command\":{\"go\":1}"));
        // ArmCrash is one of the plug-in's safety flags, each registered as a level-2 alarm.
        cart.ArmCrash = true;
        WaitFor(() => cart.AlarmLevel == 2);
    }

    [Fact]
    public void OdometryScaleFollowsLiftHeight()
    {
        // A local HTTP listener stands in for the odometry service, and every request's cmd query
        // value is queued for the assertions.
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:4321/");
        listener.Start();
        var commands = new ConcurrentQueue<string>();
        Task.Run(() =>
        {
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                commands.Enqueue(context.Request.QueryString["cmd"]);
                context.Response.Close();
            }
        });
        // The unloaded scale 1.5 must be sent at start with loadStatus 0. Raising the lift to 100
        // must switch to the loaded scale 0.8 and loadStatus 1.
        Start("odometryNub=7", "SetSacleMeshLoaded=1.5", "LoadedSetSacleMeshLoaded=0.8");
        WaitFor(() => commands.Contains("odometry_7.ScaleMesh(1.5)") && cart.loadStatus == 0);
        device.LiftPosition = 100f;
        WaitFor(() => commands.Contains("odometry_7.ScaleMesh(0.8)") && cart.loadStatus == 1);
    }

    [Fact]
    public void RecordingTriggerWritesDumpZipWithoutVolume()
    {
        // The volume folder is filled so the test can check that it is left out of the dump.
        Directory.CreateDirectory(Path.Combine(dlog, "volume"));
        File.WriteAllText(Path.Combine(dlog, "volume", "big.log"), "x");
        // The zip log and the list of existing zips are reset so that only this run's "Zip done"
        // and new archive are counted.
        File.Delete(Path.Combine(dlog, "reZip.log"));
        var before = Directory.GetFiles(AppContext.BaseDirectory, "dump_*.zip");
        string record = Path.Combine(dlog, "record", "IORoutine.log");
        Start("EnableRecoding=IORoutine");
        cart.ClumsyTriggerRecord = true;
        // With IORoutine recording enabled, the trigger must create its record log.
        WaitFor(() => File.Exists(record));
        cart.ClumsyTriggerRecord = false;
        // Releasing the trigger must zip the dump and remove the record file, which can take up to
        // 8000 ms.
        WaitFor(() => File.ReadAllText(Path.Combine(dlog, "reZip.log")).Contains("Zip done") && !File.Exists(record), 8000);
        string zip = Assert.Single(Directory.GetFiles(AppContext.BaseDirectory, "dump_*.zip").Except(before));
        using var archive = ZipFile.OpenRead(zip);
        Assert.Contains(archive.Entries, e => e.FullName.EndsWith("record/IORoutine.log"));
        Assert.DoesNotContain(archive.Entries, e => e.FullName.Contains("volume"));
    }

    [Fact]
    public void HardwareMonitorFillsUsageAndMemory()
    {
        Start();
        WaitFor(() => cart.CpuUsage > 0 && cart.MemoryUsed > 0);
        Assert.InRange(cart.CpuUsage, 0, 100);
        Assert.Contains("Memory-Used=", File.ReadAllText(Path.Combine(dlog, "HardwareMonitor.log")));
    }

    [Fact]
    public void CpuCheckerRaisesAndClearsOverThreshold()
    {
        // With negative thresholds, any usage of 0 or more counts as over, so the alarm trips
        // after OverCPUThresholdTime.
        Start("CPUHighThreshold=-1", "CPULowerThreshold=-2", "OverCPUThresholdTime=300", "ReCPUThresholdTime=300");
        WaitFor(() => cart.OverCPUThreshold && cart.AlarmLevel == 2);
        cart.ResetPressed = true;
        WaitFor(() => !cart.OverCPUThreshold);
        cart.ResetPressed = false;
        // Reset clears the flag only while it is pressed. Once it is released, the flag comes back
        // because usage is still over.
        WaitFor(() => cart.OverCPUThreshold);
        cart.CPUHighThreshold = cart.CPULowerThreshold = 101;
        // Thresholds of 101 cannot be reached by usage capped at 100, so the flag must clear
        // without a reset.
        WaitFor(() => !cart.OverCPUThreshold);
    }
}
