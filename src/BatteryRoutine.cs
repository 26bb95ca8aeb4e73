/*
 * Uses the base battery routine for this cart unchanged.
 */
using MDCSToolBox.Medulla;
using MDCSToolBox.Medulla.Chassis;

namespace ZenbeRia
{
    public class BatteryRoutine : BasicBatteryRoutine<CartDefinition>
    {
    }
}
