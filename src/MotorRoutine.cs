/*
 * After the base differential-wheel handling, reads both magnetic guides each cycle, offsets and
 * signs their three values, and reads or writes the tag code depending on RfidMode.
 */
using System;
using MDCSToolBox.Medulla.Chassis.DiffWheel;

namespace ZenbeRia
{
    /// <summary>行进驱动器控制例程
    /// </summary>
    public class MotorRoutine : DiffWheelMotorRoutine<CartDefinition>
    {
        /// <summary>子类补充的功能处理方法</summary>
        /// <remarks>
        /// 实际扩展的时候按照需要的处理流程增加即可，其中 iteration 是一个周期内累计循环次数
        /// </remarks>
        public override void CustomOperation(int iteration)
        {
            base.CustomOperation(iteration);

            var fm = cart.KivaComponentAdapter.ReadFrontMag(this.cart.frontMagSelect);
            var rm = cart.KivaComponentAdapter.ReadRearMag(this.cart.rearMagSelect);
            cart.FrontMagValid = fm.Item1;
            // Each raw value gets FrontMagPosBias plus SetMagBias[0] added, then is multiplied by
            // FrontMagSgn. For example, raw 2, bias 1, set 0.5 and sign -1 give -3.5. The rear
            // guide uses SetMagBias[1].
            cart.FrontMagBais = new System.Tuple<float, float, float>(
                (fm.Item2.Item1 + cart.FrontMagPosBias + cart.SetMagBias[0]) * cart.FrontMagSgn,
                (fm.Item2.Item2 + cart.FrontMagPosBias + cart.SetMagBias[0]) * cart.FrontMagSgn,
                (fm.Item2.Item3 + cart.FrontMagPosBias + cart.SetMagBias[0]) * cart.FrontMagSgn);
            cart.RearMagValid = rm.Item1;
            cart.RearMagBais = new System.Tuple<float, float, float>(
                (rm.Item2.Item1 + cart.RearMagPosBias + cart.SetMagBias[1]) * cart.RearMagSgn,
                (rm.Item2.Item2 + cart.RearMagPosBias + cart.SetMagBias[1]) * cart.RearMagSgn,
                (rm.Item2.Item3 + cart.RearMagPosBias + cart.SetMagBias[1]) * cart.RearMagSgn);
            
            // RfidMode 1 reads and 2 writes cart.WriteRfidCode every cycle; any other value leaves
            // the tag untouched.
            if (cart.RfidMode == 1)
            {
                cart.ReadRfidCode = cart.KivaComponentAdapter.ReadRfidCode();
            }
            else if (cart.RfidMode == 2)
            {                
                cart.KivaComponentAdapter.WriteRfidCode(cart.WriteRfidCode);
            }
        }
    }
}
