/*
 * Covers lift and turntable motion: homing, scaling of commanded speed to actual speed, conditions
 * that zero the speed, soft limits, the rank of manual inputs, the debug panel, and the latched
 * position-jump error.
 */
using System.Threading;
using Xunit;

namespace ZenbeRia.Tests;

public class LiftTests : CartRun
{
    [Fact]
    public void HomingFindsLiftAndTurntableZero()
    {
        Start("LiftFindZero=true", "RotateFindZero=true", "RotateBias=350");
        WaitFor(() => cart.OriginInitialized, 20000);
        // Homing must leave a small positive lift zero offset and put the actual lift position
        // near 0.
        Assert.InRange(cart.LiftZeroPos, 0.001f, 20);
        Assert.InRange(cart.ActualLiftPosition, -1, 1);
        Thread.Sleep(200);
        Assert.Equal(0f, (float)device.ReadRotateSpeed());
        // The turntable zero is the device position minus RotateBias modulo 360. For example, 355
        // gives 5. C#'s % keeps the sign of negative differences.
        Assert.Equal((device.RotatePosition - 350f) % 360f, cart.RotateZeroPos, 0.5f);
    }

    [Fact]
    public void SpeedsAreScaledAndZeroedOnAlarmAndStartStates()
    {
        Start("LiftFac=2", "RotateFac=3");
        cart.LiftSpeed = 10;
        cart.RotateSpeed = 5;
        // LiftFac 2 and RotateFac 3 scale the commands 10 and 5 to 20 and 15.
        WaitFor(() => cart.ActualLiftSpeed == 20 && cart.ActualRotateSpeed == 15);
        cart.WaitStart = true;
        WaitFor(() => cart.ActualLiftSpeed == 0 && cart.ActualRotateSpeed == 0);
        cart.WaitStart = false;
        WaitFor(() => cart.ActualLiftSpeed == 20);
        cart.PreparaStart = true;
        WaitFor(() => cart.ActualLiftSpeed == 0 && cart.ActualRotateSpeed == 0);
        cart.PreparaStart = false;
        WaitFor(() => cart.ActualLiftSpeed == 20);
        device.RotateError = 1;
        WaitFor(() => cart.ActualLiftSpeed == 0 && cart.ActualRotateSpeed == 0);
        // WaitStart, PreparaStart and a rotate drive error each zero both actual speeds, but the
        // commanded LiftSpeed is kept, so motion resumes when the condition clears.
        Assert.Equal(10, cart.LiftSpeed);
    }

    [Fact]
    public void SoftLimitsStopOnlyMotionTowardTheLimit()
    {
        Start("LiftUpLimHeight=300");
        device.LiftPosition = 260f;
        cart.LiftSpeed = 10;
        // At 260 with a 300 limit, UpLimit is expected while moving up, and the actual speed must
        // stay 0.
        WaitFor(() => cart.UpLimit);
        Thread.Sleep(200);
        Assert.Equal(0, cart.ActualLiftSpeed);
        cart.LiftSpeed = -10;
        // Moving away from a limit is still allowed: down at the upper limit, and up at the lower
        // limit hit at -30.
        WaitFor(() => cart.ActualLiftSpeed == -10);
        device.LiftPosition = -30f;
        WaitFor(() => cart.DownLimit && cart.ActualLiftSpeed == 0);
        cart.LiftSpeed = 10;
        WaitFor(() => cart.ActualLiftSpeed == 10);
    }

    [Fact]
    public void ManualButtonsOutrankTheGamepad()
    {
        Start("MaxManualLiftSpeed=10", "MaxManualRotateSpeed=6");
        cart.GamepadConnected = true;
        cart.GamepadDPadDownPressed = true;
        cart.GamepadDPadLeftPressed = true;
        // With the gamepad, D-pad down gives minus the manual lift maximum. Left gives plus the
        // manual rotate maximum.
        WaitFor(() => cart.ActualLiftSpeed == -10 && cart.ActualRotateSpeed == 6);
        cart.ChassisMode = 1;
        device.ManualLiftUp = true;
        device.ManualRotateRight = true;
        // In ChassisMode 1 the manual buttons win, and their directions flip the signs: up gives
        // +10 and right gives -6.
        WaitFor(() => cart.ActualLiftSpeed == 10 && cart.ActualRotateSpeed == -6);
    }

    [Fact]
    public void DebugPanelDrivesLiftTurntableAndBrake()
    {
        Start("MaxManualLiftSpeed=10", "MaxManualRotateSpeed=6");
        var remote = (Remote)launcher.Controller;
        // The panel values are fractions of the manual maximums: 0.5 × 10 = 5 lift, and 1 × 6 = 6
        // rotate, negated for right.
        remote.LiftSpeed.val = 0.5f;
        remote.RotateSpeed.val = 1;
        remote.LiftUp.pressed = true;
        remote.RotateRight.pressed = true;
        remote.BrakeEnable.on = true;
        // The panel is opened last, after every control value is in place.
        launcher.PanelOpen = true;
        WaitFor(() => cart.ActualLiftSpeed == 5 && cart.ActualRotateSpeed == -6 && device.Brake);
    }

    [Fact]
    public void PositionJumpLatchesUntilReset()
    {
        Start();
        // The cart's default raw lift position is 30, so jumping the device to 130 makes a step of
        // 100.
        WaitFor(() => cart.RawLiftPos == 30);
        device.LiftPosition = 130f;
        WaitFor(() => cart.PosChangeError);
        Thread.Sleep(200);
        // The error must still be set 200 ms after the jump, so it is latched until ResetPressed.
        Assert.True(cart.PosChangeError);
        cart.ResetPressed = true;
        WaitFor(() => !cart.PosChangeError);
    }
}
