/*
 * Runs the lift and rotation axes once per cycle. Read pulls speeds, positions and drive codes
 * from the adapter and derives the zeroed positions. Write then picks the commanded speeds and
 * sends them. Homing is a coroutine that ProcessOrigin steps once per cycle until
 * OriginInitialized is set. Manual-mode and gamepad blocks may still overwrite the speeds in the
 * same cycle, each gated by CartDefinition.testPriority. A final gate zeroes the values sent on
 * alarms, start-wait states and limits, but leaves the cart fields unchanged.
 */
using System;
using System.Collections.Generic;
using MDCSToolBox.Medulla.Chassis;
using MDCSToolBox.Commons.Controllers;
using FundamentalLib;

namespace ZenbeRia
{
    /// <summary>
    /// 举升逻辑
    /// </summary>
    public class LiftRoutine : CartActivator.LadderLogic<CartDefinition>
    {
        /// <summary>
        /// 用于实现归零过程的功能性协程(复杂流程)
        /// </summary>
        IEnumerator<bool> _originRoutine = null;

        /// <summary>
        /// 用于记录举升原始位置的变量
        /// </summary>
        float _lastLiftPos = 0.0f;
        
        /// <summary>
        /// 用于记录旋转原始位置的变量
        /// </summary>
        float _lastRotatePos = 0.0f;

        /// <summary>
        /// Reports a jump between consecutive samples and always stores now as the new last. A last
        /// value of exactly 0, as on the first call, never counts. Example: last 10, now 15,
        /// threshold 2 gives true and last becomes 15. Last 0, now 50 gives false.
        /// </summary>
        private bool CheckChange(float now, float threshold, ref float last)
        {
            if (Math.Abs(now - last) > threshold && last != 0)
            {
                last = now;
                return true;
            }
            else
            {
                last = now;
                return false;
            }
        }

        /// <summary>
        /// 归零过程协程，基于异步操作的思路设计
        /// </summary>
        /// <returns></returns>
        IEnumerable<bool> ZeroPointSearchWay()
        {
            #region 读一次输入接口
            Read();
            #endregion

            #region 先重复读——直到真正读到
              // Idles for ten cycles before moving, so that the IO pass refreshes the origin flags
              // tested by the loops below.
              for (int i = 0; i < 10; i++)
            {
                // 借助时间复合条件确保切换回来的线程能够读取和更新数据
                yield return true;
            }
            #endregion

            #region 归零工序
			//顶升归零
			if (cart.LiftFindZero)
			{
				// Each yield hands control back for one cycle, and the speed set here is sent
				// later in the same Write unless a manual or gamepad block overwrites it. The lift
				// runs down fast until its origin sensor turns on, then up slowly until the sensor
				// turns off. The raw position at that off edge becomes LiftZeroPos.
				while (!cart.LiftZeroPoint)
				{
					cart.LiftSpeed = -cart.LiftFindZeroHighSpeed;
					yield return true;
				}
				while (cart.LiftZeroPoint)//找到原点，以低速微调
				{
					cart.LiftSpeed = cart.LiftFindZeroLowSpeed;
					yield return true;
				}
				cart.LiftSpeed = 0f;
				cart.LiftZeroPos = cart.RawLiftPos;
			}


            // 旋转归零
            if (cart.RotateFindZero)
            {
                // Approaches the rotation origin in passes of falling speed: high speed negative
                // until the sensor turns on, middle speed positive until it clears, middle speed
                // negative back onto it, low speed positive until it clears, then low speed
                // negative until it turns on again.
                while (!cart.RotateZeroPoint)
                {
                    cart.RotateSpeed = -cart.RotateFindZeroHighSpeed;
                    yield return true;
                }
                while (cart.RotateZeroPoint) //找到原点，以中速微调
                {
                    cart.RotateSpeed = cart.RotateFindZeroMiddleSpeed;
                    yield return true;
                }

                cart.RotateSpeed = -cart.RotateFindZeroMiddleSpeed; //反向运动
                while (!cart.RotateZeroPoint)
                {
                    yield return true;
                }

                cart.RotateSpeed = cart.RotateFindZeroLowSpeed; //以低速微调
                while (cart.RotateZeroPoint)
                {
                    yield return true;
                }

                cart.RotateSpeed = -cart.RotateFindZeroLowSpeed; //反向运动
                while (!cart.RotateZeroPoint)
                {
                    yield return true;
                }

                cart.RotateSpeed = 0.0f;
                // C#'s % keeps the dividend's sign, so a difference of -30 stays -30 here rather
                // than becoming 330.
                cart.RotateZeroPos = (cart.RawRotatePos - cart.RotateBias) % 360;

                // 计算旋转零点偏差值
                var fpid = new PIDController(CurrentRotatePosition, 20, 0f, 0)
                {
                    SpeedAccPerSec = 5
                };

                // The PID is fed the zeroed, wrapped angle and drives RotateSpeed toward
                // RotateBias until IsArrived(0) reports done. The zero is then recorded again from
                // the final raw angle.
                while (!fpid.IsArrived(0))
                {
                    cart.RotateSpeed = fpid.GetResponse(cart.RotateBias);
                    yield return true;
                }

                cart.RotateSpeed = 0.0f;
                cart.RotateZeroPos = (cart.RawRotatePos - cart.RotateBias) % 360;
            }

            #endregion

            // 完成归零
            cart.OriginInitialized = true;
            yield break;
        }

        /// <summary>
        /// 处理归零协程的方法
        /// </summary>
        void ProcessOrigin()
        {
            // 协程还没结束，直接等待
            if (_originRoutine != null && _originRoutine.MoveNext())
                return;

            // 协程结束
            _originRoutine = null;

            // 归零完成，否则重新点进
            if (!cart.OriginInitialized)
            {
                // A new search is created only when none is running and OriginInitialized is still
                // false. It is first stepped on the next cycle. Clearing OriginInitialized later
                // restarts homing from the beginning.
                _originRoutine = ZeroPointSearchWay().GetEnumerator();
            }
        }

        /// <summary>
        /// 举升的具体功能实现部分，定义举升的具体逻辑
        /// </summary>
        public override void Operation(int iteration)
        {
            try
            {
                if (!cart.GhostMode)//非调试模式
                {
                    // Returns without reading or writing while State is -1, so no new speed is
                    // sent that cycle.
                    if (cart.State == -1)
                        return;

                    Read(); //读信息

                    Write(); //写信息
                }
            }
            catch (Exception ex)
            {
                DLog.Log("Operation err: " + ex.Message);
            }
        }

        private void Write()
        {
            #region 如果不需要原点查找，直接跳过原点查找部分
            if (!cart.LiftFindZero && !cart.RotateFindZero)
                cart.OriginInitialized = true;
            #endregion

            #region 处理顶升/旋转的原点查找
            // The blocks run in order: homing, manual mode, then gamepad. A later block overwrites
            // speeds set earlier in the same cycle, including with 0 when no button is held.
            if (!cart.OriginInitialized
                && CartDefinition.testPriority(2, "originInitialization"))
            {
                ProcessOrigin();
            }
            #endregion

            #region 手动控制
            if (cart.ChassisMode == 1 && CartDefinition.testPriority(5, "ManualController"))
            {
                //手动控制
                if (cart.ManualLiftUp)
                {
                    cart.LiftSpeed = cart.MaxManualLiftSpeed;
                }
                else if (cart.ManualLiftDown)
                {
                    cart.LiftSpeed = -cart.MaxManualLiftSpeed;
                }
                else
                {
                    cart.LiftSpeed = 0f;
                }

                if (cart.ManualRotateLeft)
                {
                    cart.RotateSpeed = cart.MaxManualRotateSpeed;
                }
                else if (cart.ManualRotateRight)
                {
                    cart.RotateSpeed = -cart.MaxManualRotateSpeed;
                }
                else
                {
                    cart.RotateSpeed = 0f;
                }
            }
            #endregion

            #region 手柄模式
            if (cart.GamepadConnected && CartDefinition.testPriority(4, "GamepadMode"))
            {
                if (cart.GamepadDPadUpPressed)
                {
                    cart.LiftSpeed = cart.MaxManualLiftSpeed;
                }
                else if (cart.GamepadDPadDownPressed)
                {
                    cart.LiftSpeed = -cart.MaxManualLiftSpeed;
                }
                else
                {
                    cart.LiftSpeed = 0f;
                }

                if (cart.GamepadDPadLeftPressed)
                {
                    cart.RotateSpeed = cart.MaxManualRotateSpeed;
                }
                else if (cart.GamepadDPadRightPressed)
                {
                    cart.RotateSpeed = -cart.MaxManualRotateSpeed;
                }
                else
                {
                    cart.RotateSpeed = 0f;
                }
            }
            #endregion

            #region 有异常时清空速度
            float liftSpeed = cart.LiftSpeed;
            float rotateSpeed = cart.RotateSpeed;

            // Zeroes the sent speeds when AlarmLevel is 2, WaitStart is set or PreparaStart is
            // set.
            if (cart.AlarmLevel == 2 || cart.WaitStart || cart.PreparaStart)
            {
                liftSpeed = rotateSpeed = 0;
            }
            
            // 超软限位时清空速度，防止碰高位/低位
            if (cart.LiftSpeed > 0 && (cart.UpLimit == true || cart.ActualLiftPosition > cart.LiftUpLimHeight))
                liftSpeed = 0;

            // Soft limits test the sign of cart.LiftSpeed, so motion away from a reached switch or
            // height limit is still sent.
            if (cart.LiftSpeed < 0 && (cart.DownLimit == true || cart.ActualLiftPosition < cart.LiftDownLimHeight))
                liftSpeed = 0;
            #endregion

            // The factors apply only at the drive boundary; the cart fields and the checks above
            // use unscaled values.
            cart.KivaComponentAdapter.WriteLiftSpeed(liftSpeed * cart.LiftFac); //写顶升速度
            cart.KivaComponentAdapter.WriteRotateSpeed(rotateSpeed * cart.RotateFac); //写旋转速度
        }

        /// <summary>
        /// 将旋转角度归一化到 [0, 360) 区间
        /// </summary>
        static float NormalizeRotateAngle0To360(float angle)
        {
            // The extra 360 handles negatives: -30 becomes 330, and 725 becomes 5.
            float t = angle % 360f;
            if (t < 0f) t += 360f;
            return t;
        }

        /// <summary>
        /// 从车体读取顶升相关信息
        /// </summary>
        private void Read()
        {
            cart.ActualLiftSpeed = cart.KivaComponentAdapter.ReadLiftSpeed(); //读当前举升速度

            cart.RawLiftPos = cart.KivaComponentAdapter.ReadLiftPosition(); //读当前举升原始位置
            if (cart.LiftFindZero)
            {
                cart.ActualLiftPosition = cart.RawLiftPos - cart.LiftZeroPos; //将原始位置减去零点偏差后为真实位置
            }
            else
            {
                cart.ActualLiftPosition = cart.RawLiftPos - cart.LiftBias;
            }

            cart.ActualRotateSpeed = cart.KivaComponentAdapter.ReadRotateSpeed(); //读当前旋转速度

            cart.RawRotatePos = cart.KivaComponentAdapter.ReadRotatePosition(); //读当前旋转原始位置

            // PosChangeError latches when either raw position jumps past its threshold between
            // cycles and stays set until ResetPressed. Because of ||, a lift jump skips the
            // rotation check that cycle, leaving _lastRotatePos one sample old.
            if (CheckChange(cart.RawLiftPos, cart.LiftPosChangeThreshold, ref _lastLiftPos) ||
                CheckChange(cart.RawRotatePos, cart.RotatePosChangeThreshold, ref _lastRotatePos))
            {
                cart.PosChangeError = true;
            }
            if (cart.ResetPressed) cart.PosChangeError = false;

            if (cart.RotateFindZero)
            {
                // Example: raw 370, zero 5, bias 10 gives 355.
                cart.ActualRotatePosition = NormalizeRotateAngle0To360(cart.RawRotatePos - cart.RotateZeroPos - cart.RotateBias);
            }
            else
            {
                cart.ActualRotatePosition = NormalizeRotateAngle0To360(cart.RawRotatePos - cart.RotateBias);
            }

            #region 读电机错误等信息
            cart.LiftErrorCode = cart.KivaComponentAdapter.ReadLiftError();
            cart.RotateErrorCode = cart.KivaComponentAdapter.ReadRotateError();

            cart.LiftStatusCode = cart.KivaComponentAdapter.ReadLiftStatus();
            cart.RotateStatusCode = cart.KivaComponentAdapter.ReadRotateStatus();

            cart.LiftErrorBitCode = cart.KivaComponentAdapter.ReadLiftErrorBit();
            cart.RotateErrorBitCode = cart.KivaComponentAdapter.ReadRotateErrorBit();
            #endregion
        }

        

        float CurrentRotatePosition()=> cart.ActualRotatePosition;
    }
}
