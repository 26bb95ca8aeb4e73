/*
 * Declares the hardware contract the Kiva routines drive: lift and rotation motor speeds,
 * positions and drive codes, lift limit, origin and manual-button inputs, front and rear magnetic
 * guides, tag read and write, goods sensors, brake and gripper control. LiftRoutine reads speeds,
 * positions and codes and writes speeds. IORoutine reads the discrete inputs, goods sensors and
 * arm-driver signals and writes the brake. MotorRoutine reads both guides and the tag. Each guide
 * read returns three validity flags paired with three offsets, which MotorRoutine shifts and signs
 * per sensor. Load casts whatever InternalLoad returns, so a loaded type not derived from this
 * class throws InvalidCastException.
 */
using MDCSToolBox.Medulla.Chassis;
using MDCSToolBox.Medulla.Chassis.DiffWheel;
using System;
using System.Collections.Generic;

namespace ZenbeRia
{
    /// <summary>
    /// Kiva组件适配器—— 定义各组件驱动与输入输出信号连接
    /// </summary>
    public abstract class KivaComponentAdapter : DiffWheelComponentAdapter
    {
        #region 电机速度-单位1rps=1转每秒
        /// <summary>
        /// 设置顶升速度
        /// </summary>
        /// <param name="speed"></param>
        public abstract void WriteLiftSpeed(float speed);
        
        /// <summary>
        /// 设置电机旋转速度
        /// </summary>
        /// <param name="speed"></param>
        public abstract void WriteRotateSpeed(float speed);
        
        /// <summary>
        /// 读顶升速度
        /// </summary>
        /// <returns></returns>
        public abstract float ReadLiftSpeed();
        
        /// <summary>
        /// 读旋转速度
        /// </summary>
        /// <returns></returns>
        public abstract float ReadRotateSpeed();
        #endregion

        #region 电机位置-单位转
        /// <summary>
        /// 读顶升位置
        /// </summary>
        /// <returns></returns>
        public abstract float ReadLiftPosition();
        
        /// <summary>
        /// 读旋转位置
        /// </summary>
        /// <returns></returns>
        public abstract float ReadRotatePosition();
        #endregion

        #region 错误码/错误位/状态码
        /// <summary>
        /// 读顶升驱动器的错误码
        /// </summary>
        /// <returns></returns>
        public abstract int ReadLiftError();
        
        /// <summary>
        /// 读顶升驱动器状态码/警告码的bit位码
        /// </summary>
        /// <returns></returns>
        public abstract int ReadLiftErrorBit();
        
        /// <summary>
        /// 读顶升驱动器的状态码
        /// </summary>
        /// <returns></returns>
        public abstract int ReadLiftStatus();
        
        /// <summary>
        /// 读取旋转驱动器的错误码
        /// </summary>
        /// <returns></returns>
        public abstract int ReadRotateError();
        
        /// <summary>
        /// 读取旋转驱动器状态码/警告码的bit位码
        /// </summary>
        /// <returns></returns>
        public abstract int ReadRotateErrorBit();
        
        /// <summary>
        /// 读取旋转驱动器的状态码
        /// </summary>
        /// <returns></returns>
        public abstract int ReadRotateStatus();
        #endregion

        #region 举升 限位/自动原点/手动输入 信号
        /// <summary>
        /// 读顶升上限信号
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadLiftUpLimit();
        
        /// <summary>
        /// 读顶升下限信号
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadLiftDownLimit();

        /// <summary>
        /// 读取货物感应信号
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadGoodDetector();
        
        /// <summary>
        /// 读顶升原点信号
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadLiftZeroPoint();
        
        /// <summary>
        /// 读旋转原点信号
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadRotateZeroPoint();
        
        /// <summary>
        /// 读手动输入顶升命令
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadManualLiftUp();
        
        /// <summary>
        /// 读手动输入顶下降命令
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadManualLiftDown();
        
        /// <summary>
        /// 读手动输入左旋命令
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadManualRotateLeft();
        
        /// <summary>
        /// 读手动输入右旋命令
        /// </summary>
        /// <returns></returns>
        public abstract bool ReadManualRotateRight();
        #endregion

        #region 磁导
        /// <summary>
        /// 读取前磁导信息
        /// </summary>
        /// <param name="select"></param>
        /// <returns></returns>
        public abstract (Tuple<bool, bool, bool>, Tuple<float, float, float>) ReadFrontMag(int select);

        /// <summary>
        /// 读取后磁导信息
        /// </summary>
        /// <param name="select"></param>
        /// <returns></returns>
        public abstract (Tuple<bool, bool, bool>, Tuple<float, float, float>) ReadRearMag(int select);
        #endregion

        #region 二维码
        /// <summary>
        /// MotorRoutine calls this on each cycle while cart.RfidMode is 1 and stores the text in
        /// cart.ReadRfidCode.
        /// </summary>
        public abstract string ReadRfidCode();
        /// <summary>
        /// MotorRoutine calls this on each cycle while cart.RfidMode is 2, passing
        /// cart.WriteRfidCode. A concrete adapter therefore receives the same code repeatedly until
        /// the mode or the code changes.
        /// </summary>
        public abstract void WriteRfidCode(string code);
        #endregion

        #region 箱体感应
        /// <summary>
        /// IORoutine polls the goods sensors on every input pass and copies the results into the
        /// cart's ReadGood fields. The int return leaves the encoding to the concrete adapter.
        /// </summary>
        public abstract int ReadGood1();
        public abstract int ReadGood2();
        public abstract int ReadGood3();
        public abstract int ReadGood4();
        #endregion

        /// <summary>
        /// IORoutine calls this on every input pass with cart.BrakeEnable, so an implementation
        /// gets the full desired state each time rather than only on changes.
        /// </summary>
        public abstract void BrakeEnable(bool writeBrake);

        #region Gripper / 机械臂 API
        /// <summary>抓手开启</summary>
        public abstract void OpenGripper(bool open);
        /// <summary>抓手开启状态</summary>
        public abstract bool GripperOpened();
        /// <summary>抓手关闭</summary>
        public abstract void CloseGripper(bool close);
        /// <summary>抓手关闭状态</summary>
        public abstract bool GripperClosed();
        /// <summary>
        /// 抓手状态读取
        /// </summary>
        public abstract void ReadGripperStatus();
        /// <summary>
        /// 读取抓手报警
        /// </summary>
        public abstract int ReadGripperAlarms();
        #endregion

        /// <summary>加载层中需要加载的具体组件适配器</summary>
        public static KivaComponentAdapter Load(string fileName) => (KivaComponentAdapter)InternalLoad(fileName);

        /// <summary>
        /// 机械臂驱动器信号（StatusMsg、Status、ErrorMessage、Error 等），用于前端显示。
        /// 默认返回空字典；具体适配器可重写以填入实际数据。
        /// </summary>
        public virtual Dictionary<string, object> ReadArmDriverSignals() => new Dictionary<string, object>();
    }
}
