/*
 * Stand-in of the robot-arm companion plug-in: one level-2 alarm per arm safety flag of the
 * cart, and a feedback message built each scan from the iteration, priority and arm command.
 */
using System;
using ZenbeRia;

namespace StandardKivaRobotArmM
{
    public class ArmPlugin : IArmPlugin
    {
        static readonly string[] SafetyFlags =
        {
            "ArmError", "ArmCrash", "ArmSlave", "ArmLowVoltage", "ArmOverCurrent", "ArmGripperOriginLost",
            "ArmGrippingError", "ArmGripperOpenDistanceError", "ArmClampingPalletMissing",
        };

        public void RegisterAlarms(CartDefinition cart, Action<string, int, Func<bool>> addAlarm)
        {
            foreach (string flag in SafetyFlags)
            {
                var field = typeof(CartDefinition).GetField(flag);
                addAlarm(flag, 2, () => (bool)field.GetValue(cart));
            }
        }

        public void Operation(CartDefinition cart, int iteration)
        {
            cart.ArmFeedbackJson = $"{{\"iteration\":{iteration},\"priority\":{cart.CurrentPriority},\"command\":{cart.ArmCommandJson}}}";
        }
    }
}
