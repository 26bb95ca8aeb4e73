/*
 * Checks that each scan copies device inputs into the cart and writes cart outputs back to the
 * device. It covers goods sensors, manual buttons, limits, brake, reset handling, saving
 * parameters, magnetic guides, RFID, gyro, gripper, battery, top QR and ghost mode.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace ZenbeRia.Tests;

public class IoTests : CartRun
{
    [Fact]
    public void InputsAreCopiedAndBrakeWritten()
    {
        Start();
        device.Good1 = 1;
        device.Good2 = 2;
        device.Good3 = 3;
        device.Good4 = 4;
        device.GoodDetector = true;
        device.ManualLiftUp = true;
        device.ManualRotateLeft = true;
        device.ArmDriverSignals["servo"] = true;
        // A lift position of -25 is expected to set DownLimit and LiftZeroPoint and to leave
        // UpLimit clear.
        device.LiftPosition = -25f;
        cart.BrakeEnable = true;
        WaitFor(() => cart.ReadGood1 == 1 && cart.ReadGood2 == 2 && cart.ReadGood3 == 3 && cart.ReadGood4 == 4
            && cart.GoodDetector && cart.ManualLiftUp && cart.ManualRotateLeft && cart.DownLimit && cart.LiftZeroPoint
            && cart.RotateZeroPoint && !cart.UpLimit && cart.ArmDriverSignalsJson.ContainsKey("servo") && device.Brake);
    }

    [Fact]
    public void SimpleResetRunsOnceAndDriveErrorsSelfReset()
    {
        Start();
        device.LiftError = 9;
        cart.SimpleReset = true;
        // The cart clears SimpleReset after handling it, and the 700 ms pause shows that the
        // device is reset only once.
        WaitFor(() => !cart.SimpleReset);
        Thread.Sleep(700);
        Assert.Equal(1, device.ResetCount);
        Assert.Equal(0, device.LiftError);
        // No SimpleReset is set this time, so the drive error is expected to clear itself, which
        // raises the device's reset count to 2.
        device.LeftError = 4;
        WaitFor(() => device.LeftError == 0 && device.ResetCount == 2);
    }

    [Fact]
    public void SaveParamsWritesParamsIni()
    {
        Start();
        cart.MaxManualLiftSpeed = 12;
        cart.LiftFac = 2.5f;
        cart.IsSaveParams = true;
        // Both conditions are checked together: the file must hold the new LiftFac, and the saved
        // MaxManualLiftSpeed must appear as LiftSpeed1.
        WaitFor(() => File.ReadAllText("params.ini").Contains("LiftFac=2.5") && cart.LiftSpeed1 == 12);
        cart.IsSaveParams = false;
    }

    [Fact]
    public void MagneticGuidesGetBiasAndSign()
    {
        Start("FrontMagPosBias=1", "FrontMagSgn=-1", "RearMagPosBias=2");
        cart.SetMagBias[0] = 0.5f;
        cart.SetMagBias[1] = -1;
        device.FrontMag[0] = 2f;
        device.FrontMagValid[1] = true;
        device.RearMag[2] = 3f;
        // The expected values match sign × (reading + ini bias + set bias). Front: -1 × (2 + 1 +
        // 0.5) = -3.5. Rear: 3 + 2 - 1 = 4.
        WaitFor(() => cart.FrontMagBais.Item1 == -3.5f && cart.FrontMagValid.Item2 && cart.RearMagBais.Item3 == 4f);
    }

    [Fact]
    public void RfidIsReadOrWrittenByMode()
    {
        Start();
        device.RfidCode = "A1";
        WaitFor(() => cart.ReadRfidCode == "A1");
        cart.WriteRfidCode = "B2";
        // In the default mode the device code is read into ReadRfidCode. Mode 2 instead writes
        // WriteRfidCode to the device.
        cart.RfidMode = 2;
        WaitFor(() => device.RfidCode == "B2");
    }

    [Fact]
    public void GyroAndGripperFollowTheDevice()
    {
        Start();
        device.GyrosTheta = 45f;
        device.GripperAlarms = 3;
        cart.OpenGripperManual = true;
        WaitFor(() => cart.GyrosTh == 45 && cart.GripperOpened && !cart.GripperClosed && cart.GripperAlarms == 3);
        cart.OpenGripperManual = false;
        // Releasing the manual open and then setting CloseGripper must switch both feedback flags.
        cart.CloseGripper = true;
        WaitFor(() => cart.GripperClosed && !cart.GripperOpened);
    }

    [Fact]
    public void BatteryAndTopQrAreRead()
    {
        Start();
        device.BatteryLevel = 55f;
        device.TopQrTag = 12;
        device.TopQrX = 1.5f;
        WaitFor(() => cart.BatteryLevel == 55 && cart.TopQrTagLower == 12 && cart.TopQrX == 1.5f);
    }

    [Fact]
    public void GhostModeMovesPositionsFromSpeeds()
    {
        // The ini caps the ghost lift position at 60. With a negative rotate speed, the position
        // must wrap below 0 into the 180 to 360 range instead of going negative.
        Start("Ghost_ActualLiftPosition_GhostPositionUpdater_upLimit=60");
        cart.GhostMode = true;
        cart.LiftSpeed = 100;
        cart.RotateSpeed = -100;
        WaitFor(() => cart.ActualLiftPosition == 60 && cart.ActualRotatePosition > 180);
        Assert.InRange(cart.ActualRotatePosition, 0, 359.99f);
    }
}
