/*
 * Each cycle, unless ghost mode is on or cart State is -1, reads the gyro angle through the Kiva
 * adapter into cart.GyrosTh. Any exception is logged with full formatting and is not rethrown.
 */
using MDCSToolBox.Medulla.Chassis;
using FundamentalLib;
using FundamentalLib.Utilities;

namespace ZenbeRia
{
    public class GyrosRoutine : CartActivator.LadderLogic<CartDefinition>
    {
        public override void Operation(int iteration)
        {
            try
            {
                if (!cart.GhostMode)
                {
                    if (cart.State == -1)
                        return;
                    cart.GyrosTh = cart.KivaComponentAdapter.ReadGyrosTheta();
                }
            }
            catch (System.Exception ex)
            {
                DLog.Log("GyrosRoutine err: " + ExceptionExtension.FormatEx(ex));
            }
        }
    }
}
