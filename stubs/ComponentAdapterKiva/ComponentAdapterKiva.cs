/*
 * Simulated device standing in for the Kiva lifting robot's hardware. The lift and turntable
 * positions integrate the written speeds over real time; every other input is a public field
 * that a host or test sets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ZenbeRia;

namespace ComponentAdapterKiva
{
    public class ComponentAdapterKiva : KivaComponentAdapter
    {
        readonly object motion = new object();
        long lastTime = Stopwatch.GetTimestamp();
        float liftSpeed, rotateSpeed;

        public float LiftPosition = 30, RotatePosition;
        public int LiftError, LiftErrorBit, LiftStatus, RotateError, RotateErrorBit, RotateStatus;
        public int LeftError, RightError, LeftErrorBit, RightErrorBit;
        public bool GoodDetector, ManualLiftUp, ManualLiftDown, ManualRotateLeft, ManualRotateRight;
        public bool[] FrontMagValid = new bool[3], RearMagValid = new bool[3];
        public float[] FrontMag = new float[3], RearMag = new float[3];
        public string RfidCode = "";
        public int Good1, Good2, Good3, Good4;
        public bool Brake;
        public bool Opened, Closed;
        public int GripperAlarms;
        public bool OpenCommand, CloseCommand;
        public float GyrosTheta;
        public float BatteryLevel = 100;
        public int TopQrTag = -1;
        public float TopQrX, TopQrY, TopQrTh;
        public Dictionary<string, object> ArmDriverSignals = new Dictionary<string, object>();
        public int ResetCount;

        /// <summary>Moves both axes by their speeds over the time since the last call.</summary>
        void Advance()
        {
            long now = Stopwatch.GetTimestamp();
            float seconds = (float)Stopwatch.GetElapsedTime(lastTime, now).TotalSeconds;
            lastTime = now;
            LiftPosition += liftSpeed * seconds;
            RotatePosition += rotateSpeed * seconds;
        }

        float Lift { get { lock (motion) { Advance(); return LiftPosition; } } }
        float Rotate { get { lock (motion) { Advance(); return RotatePosition; } } }

        public override void WriteLiftSpeed(float speed) { lock (motion) { Advance(); liftSpeed = speed; } }
        public override void WriteRotateSpeed(float speed) { lock (motion) { Advance(); rotateSpeed = speed; } }
        public override float ReadLiftSpeed() => liftSpeed;
        public override float ReadRotateSpeed() => rotateSpeed;
        public override float ReadLiftPosition() => Lift;
        public override float ReadRotatePosition() => Rotate;

        public override int ReadLiftError() => LiftError;
        public override int ReadLiftErrorBit() => LiftErrorBit;
        public override int ReadLiftStatus() => LiftStatus;
        public override int ReadRotateError() => RotateError;
        public override int ReadRotateErrorBit() => RotateErrorBit;
        public override int ReadRotateStatus() => RotateStatus;

        public override bool ReadLiftUpLimit() => Lift >= 250;
        public override bool ReadLiftDownLimit() => Lift <= -20;
        public override bool ReadLiftZeroPoint() => Lift <= 0;
        public override bool ReadRotateZeroPoint() => (Rotate % 360 + 360) % 360 < 20;
        public override bool ReadGoodDetector() => GoodDetector;
        public override bool ReadManualLiftUp() => ManualLiftUp;
        public override bool ReadManualLiftDown() => ManualLiftDown;
        public override bool ReadManualRotateLeft() => ManualRotateLeft;
        public override bool ReadManualRotateRight() => ManualRotateRight;

        public override (Tuple<bool, bool, bool>, Tuple<float, float, float>) ReadFrontMag(int select) =>
            (Tuple.Create(FrontMagValid[0], FrontMagValid[1], FrontMagValid[2]), Tuple.Create(FrontMag[0], FrontMag[1], FrontMag[2]));
        public override (Tuple<bool, bool, bool>, Tuple<float, float, float>) ReadRearMag(int select) =>
            (Tuple.Create(RearMagValid[0], RearMagValid[1], RearMagValid[2]), Tuple.Create(RearMag[0], RearMag[1], RearMag[2]));

        public override string ReadRfidCode() => RfidCode;
        public override void WriteRfidCode(string code) => RfidCode = code;

        public override int ReadGood1() => Good1;
        public override int ReadGood2() => Good2;
        public override int ReadGood3() => Good3;
        public override int ReadGood4() => Good4;

        public override void BrakeEnable(bool writeBrake) => Brake = writeBrake;

        public override void OpenGripper(bool open) => OpenCommand = open;
        public override void CloseGripper(bool close) => CloseCommand = close;
        public override bool GripperOpened() => Opened;
        public override bool GripperClosed() => Closed;
        public override int ReadGripperAlarms() => GripperAlarms;

        /// <summary>The gripper reaches the commanded side by the next status read.</summary>
        public override void ReadGripperStatus()
        {
            if (OpenCommand) (Opened, Closed) = (true, false);
            else if (CloseCommand) (Opened, Closed) = (false, true);
        }

        public override Dictionary<string, object> ReadArmDriverSignals() => ArmDriverSignals;

        public override float ReadGyrosTheta() => GyrosTheta;
        public override int ReadLeftError() => LeftError;
        public override int ReadRightError() => RightError;
        public override int ReadLeftErrorBit() => LeftErrorBit;
        public override int ReadRightErrorBit() => RightErrorBit;
        public override float ReadBatteryLevel() => BatteryLevel;
        public override (int tag, float x, float y, float th) ReadTopQr() => (TopQrTag, TopQrX, TopQrY, TopQrTh);

        /// <summary>Clears the drive error codes and counts the reset.</summary>
        public override void ResetAction()
        {
            LiftError = RotateError = LeftError = RightError = 0;
            ResetCount++;
        }
    }
}
