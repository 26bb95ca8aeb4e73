/*
 * On the input pass, copies lift limit, origin, manual-button, goods and arm-driver signals from
 * the Kiva adapter onto the cart, where LiftRoutine and others read them. The same pass handles a
 * one-shot reset request, mirrors editable settings into their saved copies and persists them on
 * request, and pushes the brake flag to the adapter. On the output pass, the drives are reset
 * whenever either wheel drive reports an error code.
 */
using System;
using MDCSToolBox.Medulla.Chassis;
using FundamentalLib;

namespace ZenbeRia
{
    /// <summary>
    /// Kiva版IO例程 —— 描述举升的正逻辑
    /// </summary>
    public class IORoutine : BasicIoRoutine<CartDefinition>
    {
        /// <summary>
        /// 从适配器读取顶升相关的 IO 到车体
        /// </summary>
        public override void ReadIoMessage()
        {
            cart.UpLimit = cart.KivaComponentAdapter.ReadLiftUpLimit();
            cart.DownLimit = cart.KivaComponentAdapter.ReadLiftDownLimit();
            cart.GoodDetector = cart.KivaComponentAdapter.ReadGoodDetector();
            cart.LiftZeroPoint = cart.KivaComponentAdapter.ReadLiftZeroPoint();
            cart.RotateZeroPoint = cart.KivaComponentAdapter.ReadRotateZeroPoint();
            cart.ManualLiftUp = cart.KivaComponentAdapter.ReadManualLiftUp();
            cart.ManualLiftDown = cart.KivaComponentAdapter.ReadManualLiftDown();
            cart.ManualRotateLeft = cart.KivaComponentAdapter.ReadManualRotateLeft();
            cart.ManualRotateRight = cart.KivaComponentAdapter.ReadManualRotateRight();

            // TriggerOnce receives the SimpleReset flag and 500. The action resets the components
            // and clears SimpleReset itself, so the request does not stay raised.
            TriggerOnce(cart.SimpleReset, 500,
                () =>
                {
                    cart.ComponentAdapter.ResetAction();
                    cart.SimpleReset = false;
                });

            SetSaveParams();

            // Holds the adapter's dictionary, which is empty unless a concrete adapter overrides
            // ReadArmDriverSignals.
            cart.ArmDriverSignalsJson = cart.KivaComponentAdapter.ReadArmDriverSignals();

            cart.ReadGood1 = cart.KivaComponentAdapter.ReadGood1();
            cart.ReadGood2 = cart.KivaComponentAdapter.ReadGood2();
            cart.ReadGood3 = cart.KivaComponentAdapter.ReadGood3();
            cart.ReadGood4 = cart.KivaComponentAdapter.ReadGood4();

            // cart.BrakeEnable is set by the debug panel's brake switch in Remote. The full state
            // is written on every input pass, not only when it changes.
            cart.KivaComponentAdapter.BrakeEnable(cart.BrakeEnable);
        }

        /// <summary>
        /// Copies the live values into their 1-suffixed fields on every cycle. The casts convert
        /// AgvID and both battery thresholds to int.
        /// </summary>
        public void SetSaveParams()
        {
            cart.BodyCode1 = cart.BodyCode;
            cart.AgvID1 = (int)cart.AgvID;
            cart.ManualSpeed1 = cart.ManualSpeed;
            cart.LiftSpeed1 = cart.MaxManualLiftSpeed;
            cart.LowBatteryAlarmThreshold1 = (int)cart.LowBatteryAlarmThreshold;
            cart.LowBatteryStopThreshold1 = (int)cart.LowBatteryStopThreshold;
            
            // IsSaveParams is not cleared here, so SaveParams runs on every cycle while the flag
            // stays true, always after the copies above.
            if (cart.IsSaveParams)
            {
                Console.WriteLine("保存参数成功！");
                cart.SaveParams();
            }
        }

        /// <summary>
        /// 驱动器异常时自复位
        /// </summary>
        public override void WriteIoMessage()
        {
            // Resets on every output pass in which either wheel drive's error code is nonzero, and
            // logs both bit codes under the DeviceError tag each time.
            if (cart.LeftErrorCode != 0 || cart.RightErrorCode != 0)
            {
                DLog.Log($"驱动器异常自复位：LeftErrorBitCode:{cart.LeftErrorBitCode}, RightErrorBitCode:{cart.RightErrorBitCode}", "DeviceError");
                cart.ComponentAdapter.ResetAction();
            }
        }

        /// <summary>
        /// 举升速度
        /// </summary>
        /// <returns></returns>
        public override float LiftSpeed() => cart.LiftSpeed;
    }
}
