/*
 * Binds lift, rotation and brake controls on the debug panel. Each time the panel logic runs, it
 * turns them into cart speed commands and the brake flag, which LiftRoutine and IORoutine pass on
 * to the drives.
 */
using CartActivator;
using FundamentalLib;
using MDCSToolBox.Medulla.Chassis.DiffWheel;

namespace ZenbeRia
{
    /// <summary>调试面板的逻辑面板</summary>
    public class Remote : DiffWheelRemote<CartDefinition>
    {
        #region 面板单元绑定
        #region 举升 x组
        [AsControlItem(name = "上升", LayoutRow = 0, LayoutCol = 0)] public Button LiftUp;

        [AsControlItem(name = "下降", LayoutRow = 0, LayoutCol = 2)] public Button LiftDown;

        [AsControlItem(name = "抱闸")] public Switch BrakeEnable;

        [AsControlItem(name = "举升速度", LayoutRow = 0, LayoutCol = 4)] public Throttle LiftSpeed;
        #endregion

        #region 行走 x组
        [AsControlItem(name = "左旋", LayoutRow = 1, LayoutCol = 0)] public Button RotateLeft;

        [AsControlItem(name = "右旋", LayoutRow = 1, LayoutCol = 2)] public Button RotateRight;

        [AsControlItem(name = "旋转速度", LayoutRow = 1, LayoutCol = 4)] public Throttle RotateSpeed;
        #endregion
        #endregion

        /// <summary>
        /// 如果有自定义增加的处理逻辑的话，可以在这个方法的规则下自由发挥，这是这个方法作为默认流程
        /// </summary>
        public override void CustomOperation()
        {
            // Up is tested before down, so holding both buttons lifts. The throttle scales the
            // maximum: MaxManualLiftSpeed 10 with throttle 0.5 gives 5, and no button gives 0.
            if (LiftUp.pressed)
                cart.LiftSpeed = cart.MaxManualLiftSpeed * LiftSpeed.val;
            else if (LiftDown.pressed)
                cart.LiftSpeed = -cart.MaxManualLiftSpeed * LiftSpeed.val;
            else
                cart.LiftSpeed = 0.0f;

            if (RotateLeft.pressed)
                cart.RotateSpeed = cart.MaxManualRotateSpeed * RotateSpeed.val;
            else if (RotateRight.pressed)
                cart.RotateSpeed = -cart.MaxManualRotateSpeed * RotateSpeed.val;
            else
                cart.RotateSpeed = 0.0f;

            // IORoutine writes this flag to the adapter on every input pass.
            cart.BrakeEnable = BrakeEnable.on;
        }
    }
}
