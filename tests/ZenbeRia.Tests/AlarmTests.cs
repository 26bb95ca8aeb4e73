/*
 * Exercises the cart's alarm handling from the device side: drive error codes, a lift that keeps
 * running, the lift height limit around homing, and a tray QR mismatch that is logged to
 * AlarmInfo.log. Each test starts a fresh cart and polls its fields with WaitFor.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace ZenbeRia.Tests;

public class AlarmTests : CartRun
{
    [Fact]
    public void DriveAlarmsRaiseAlarmLevel()
    {
        Start();
        // Any nonzero lift or rotate error code is expected to give AlarmLevel 2, and clearing it
        // to 0 must bring the level back to 0 without a reset.
        device.LiftError = 5;
        WaitFor(() => cart.AlarmLevel == 2);
        device.LiftError = 0;
        WaitFor(() => cart.AlarmLevel == 0);
        device.RotateError = 3;
        WaitFor(() => cart.AlarmLevel == 2);
    }

    [Fact]
    public void StalledLiftLatchesTimeoutUntilReset()
    {
        Start();
        cart.WaitStart = true;
        cart.LiftSpeed = 10;
        // Given 6000 ms instead of the default 5000, because the overlift timeout takes longer to
        // trip.
        WaitFor(() => cart.OverliftTime, 6000);
        cart.LiftSpeed = 0;
        cart.WaitStart = false;
        Thread.Sleep(300);
        // Speed and WaitStart are both cleared, yet the level stays at 2 after 300 ms, so the
        // timeout is latched until ResetPressed.
        Assert.Equal(2, cart.AlarmLevel);
        cart.ResetPressed = true;
        WaitFor(() => cart.AlarmLevel == 0);
    }

    [Fact]
    public void LiftPositionLimitIsSkippedWhileHoming()
    {
        Start("LiftFindZero=true", "LiftUpLimHeight=20");
        WaitFor(() => cart.OriginInitialized);
        // After homing with a 20 upper limit, no alarm may be active; only then does moving the
        // lift to 40 above the limit raise level 2.
        Assert.Equal(0, cart.AlarmLevel);
        device.LiftPosition = 40f;
        WaitFor(() => cart.AlarmLevel == 2);
    }

    [Fact]
    public void TrayQrAlarmLogsOncePerOccurrence()
    {
        string log = Path.Combine(AppContext.BaseDirectory, "dlog", "AlarmInfo.log");
        // Removing the old log lets Assert.Single count only this run's entry.
        File.Delete(log);
        Start();
        device.TopQrTag = 4;
        device.TopQrTh = 87.5f;
        cart.trayQrDifferentError = true;
        WaitFor(() => cart.AlarmLevel == 2);
        Thread.Sleep(300);
        string[] lines = File.ReadAllLines(log);
        Assert.Single(lines);
        Assert.Contains("2.50", lines[0]);
        cart.trayQrDifferentError = false;
        WaitFor(() => cart.AlarmLevel == 0);
        cart.trayQrDifferentError = true;
        // Clearing and re-raising the flag counts as a new occurrence and must add exactly one
        // more line.
        WaitFor(() => File.ReadAllLines(log).Length == 2);
    }
}
