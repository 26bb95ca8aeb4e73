/*
 * Adds nothing of its own; all QR handling comes from BasicQrRoutine.
 */
using MDCSToolBox.Medulla.Chassis;
using MDCSToolBox.Medulla.Chassis.DiffWheel;
using CartActivator;
using FundamentalLib;

namespace ZenbeRia
{
    public class QrRoutine : BasicQrRoutine<CartDefinition>
    {
    }
}
