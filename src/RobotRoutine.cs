/*
 * Each cycle, copies the static CartDefinition.currentPriority onto the cart, then passes the cart
 * and iteration to the arm plugin host when an instance exists.
 */
using CartActivator;
using MDCSToolBox.Medulla.Chassis.DiffWheel;

namespace ZenbeRia
{
    /// <summary>
    /// 机械臂插件的逻辑入口
    /// </summary>
    public sealed class RobotRoutine : LadderLogic<CartDefinition>
    {
        public override void Operation(int iteration)
        {
            // 机械臂无硬编码；每周期先写 priority（供插件脚本读），再调插件 Operation
            cart.CurrentPriority = CartDefinition.currentPriority;

            // 插件逻辑
            ArmPluginHost.Instance?.Operation(cart, iteration);
        }
    }
}
