/*
 * Registers the robot's alarms, each as a name, level 2 and a condition delegate passed to the
 * base AddAlarm. A lift stall latches OverliftTime until a reset press, and the tray code alarm
 * logs once per occurrence using a flag kept across calls. The cart adds its own alarms last.
 */
using System;
using MDCSToolBox.Medulla;
using MDCSToolBox.Medulla.Chassis.DiffWheel;
using CartActivator;
using static CartActivator.CartDefinition;
using FundamentalLib;

namespace ZenbeRia
{
    public class AlarmRoutine : DiffWheelAlarmRoutine<CartDefinition>
    {
        // QR 报警日志节流标志：报警首次触发时打一条汇总日志，持续期间不重复刷
        private bool _trayQrAlarmLogged;

        public override void SetOtherAlarms()
        {
            // A commanded lift speed with no actual movement at priority 0 goes to TriggerOnce
            // with 3000. Its action latches OverliftTime, which only a reset press clears.
            TriggerOnce(currentPriority == 0 && cart.LiftSpeed != 0 && cart.ActualLiftSpeed == 0, 3000, () => { cart.OverliftTime = true; });
            if (cart != null && cart.ResetPressed == true)
            {
                if (cart.OverliftTime == true)
                    cart.OverliftTime = false;
            }
            base.AddAlarm("152.举升驱动报警", 2, () => cart.LiftErrorCode != 0);
            base.AddAlarm("151.旋转报警", 2, () => cart.RotateErrorCode != 0);
            // The position check is skipped while the priority description is
            // originInitialization.
            base.AddAlarm("举升位置超限报警", 2, () => currentPriorityDesc != "originInitialization" && (cart.ActualLiftPosition > cart.LiftUpLimHeight || cart.ActualLiftPosition < cart.LiftDownLimHeight));
            base.AddAlarm("举升超时报警", 2, () => cart.OverliftTime);
            base.AddAlarm("托盘二维码偏差过大报警", 2, () =>
            {
                if (cart.trayQrDifferentError == true)
                {
                    if (!_trayQrAlarmLogged)
                    {
                        // This is the distance to the nearest multiple of 90: th 87.5 gives
                        // round(0.97) = 1, so 90 - 87.5 = 2.5.
                        float deviationFromRightAngle = (float)Math.Round(cart.TopQrTh / 90) * 90 - cart.TopQrTh;
                        string reason = cart.TopQrTagLower < 0 ? "上读码器无码" : $"上读码器角度相对90°偏差{deviationFromRightAngle:F2}°";
                        DLog.Log($"托盘二维码偏差过大报警，原因:{reason}。" +
                            $"下位上读码器tag:{cart.TopQrTagLower}，x:{cart.TopQrX:F1}，y:{cart.TopQrY:F1}，th:{cart.TopQrTh:F2}°，相对90°偏差:{deviationFromRightAngle:F2}°", category: "AlarmInfo");
                        _trayQrAlarmLogged = true;
                    }
                    return true;
                }
                // Clearing the flag here lets the next occurrence log again.
                _trayQrAlarmLogged = false;
                return false;
            });
            base.AddAlarm("CPU超出阈值报警", 2, () => cart.OverCPUThreshold);

            #region Plugin
            // Hands AddAlarm to the cart so that it can register extra alarms.
            cart.SetExtraAlarms(AddAlarm);
            #endregion
        }
    }
}
