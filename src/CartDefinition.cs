/*
 * Defines the cart: the ladder routines it runs with their scan intervals, its manual controller,
 * and the upper, lower and init-parameter signals for navigation, lift, turntable, battery, arm
 * and gripper. CommunicationInit must run first, because it loads the component adapter that the
 * routines use. It then starts two endless threads: one pushes an odometry scale that depends on
 * lift height, and the other watches ClumsyTriggerRecord to record chosen objects and pack the
 * dlog folder into a zip. CustomStartTasks starts a hardware monitor that writes CpuUsage once a
 * second and a checker that reads it every 100 ms to raise or clear OverCPUThreshold.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using MDCSToolBox.Commons;
using MDCSToolBox.Medulla.Chassis.DiffWheel;
using MedullaCore;
using FundamentalLib;
using System.IO.Compression;
using Medulla.OS.Chassis;
using MDCSToolBox.Medulla.Chassis;
using System.Threading;
using System.IO;
using CartActivator;
using FundamentalLib.Utilities;
using static FundamentalLib.DLog;
using LibreHardwareMonitor.Hardware;

namespace ZenbeRia;

// Declare the modules to use in this IL Core instance.
// This line indicate ladder logic class 'MotorRoutine' will be performed every 50 millisecond.

[UseLadderLogic(logic = typeof(MotorRoutine), scanInterval = 50)]                   // 电机控制程序
[UseLadderLogic(logic = typeof(BatteryRoutine), scanInterval = 1000)]               // 电池信息查询程序
[UseLadderLogic(logic = typeof(LiftRoutine), scanInterval = 50)]                    // 顶升驱动器控制程序
[UseLadderLogic(logic = typeof(AlarmRoutine), scanInterval = 100)]                  // 报警逻辑处理程序
[UseLadderLogic(logic = typeof(IORoutine), scanInterval = 100)]                     // IO逻辑程序
[UseLadderLogic(logic = typeof(GyrosRoutine), scanInterval = 50)]                   // 旋转驱动器控制程序
[UseLadderLogic(logic = typeof(QrRoutine), scanInterval = 30)]                      // QR码读取程序
[UseLadderLogic(logic = typeof(RobotRoutine), scanInterval = 100)]                  // Robot逻辑程序
[UseLadderLogic(logic = typeof(GripperRoutine), scanInterval = 100)]                // 夹爪逻辑程序

// Declare if a manual controller is available in this cart
[UseManualController(manualController = typeof(Remote))]                            // 使用Remote类中定义的手动控制程序
public class CartDefinition : DiffWheelCartDefinition
{
    #region ComponentAdapters

    /// <summary>
    /// Set in CommunicationInit by a chained assignment, so ComponentAdapter,
    /// DiffWheelComponentAdapter and this field all refer to one adapter object; GripperRoutine
    /// reads it on every scan.
    /// </summary>
    public KivaComponentAdapter KivaComponentAdapter;
    #endregion

    #region ArmDefense

    /// <summary>
    /// 机械臂插件当前优先级
    /// </summary>
    public int CurrentPriority { get; internal set; }

    /// <summary>
    /// 机械臂伴侣 Plugin（如 ArmPlugin）的告警扩展点。
    /// 通过 ArmPluginHost.Instance 将告警 (name, priority, triggerFunc) 注册回调。
    /// </summary>
    public virtual void SetExtraAlarms(System.Action<string, int, System.Func<bool>> addAlarm)
    {
        // With no plugin host instance, the null-conditional call does nothing and no arm alarms
        // are registered.
        ArmPluginHost.Instance?.RegisterAlarms(this, addAlarm);
    }

    #endregion

    #region 磁导航参数

    [AsUpperIO(desc = "前磁导航磁条选择")]
    public int frontMagSelect = -1;                                                        // 前磁导航选择的磁条

    [AsUpperIO(desc = "后磁导航磁条选择")]
    public int rearMagSelect = -1;                                                         // 后磁导航选择的磁条

    [AsLowerIO(desc = "前磁导航偏移")]
    public Tuple<float, float, float> FrontMagBais = new Tuple<float, float, float>(0f, 0f, 0f);  // 前磁导航偏移量

    [AsLowerIO(desc = "前磁导航数据有效性")]
    public Tuple<bool, bool, bool> FrontMagValid = new Tuple<bool, bool, bool>(false, false, false);  // 前磁导航数据有效性

    [AsLowerIO(desc = "后磁导航偏移")]
    public Tuple<float, float, float> RearMagBais = new Tuple<float, float, float>(0f, 0f, 0f);   // 后磁导航偏移量

    [AsLowerIO(desc = "后磁导航数据有效性")]
    public Tuple<bool, bool, bool> RearMagValid = new Tuple<bool, bool, bool>(false, false, false);  // 后磁导航数据有效性

    [AsUpperIO(desc = "前后磁导航偏移补偿值")]
    public float[] SetMagBias = new float[2];                                                // 设定的磁导航偏移补偿 [前磁, 后磁]

    [AsInitParam(desc = "是否有磁导航传感器")]
    public bool HaveMag = false;                                                              // 是否安装了磁导航传感器

    [AsInitParam(desc = "前磁导航安装方向1正 2负")]
    public int FrontMagSgn = 1;                                                                // 前磁导航安装方向 (1:正向, 2:负向)

    [AsInitParam(desc = "后磁导航安装方向1正 2负")]
    public int RearMagSgn = 1;                                                                 // 后磁导航安装方向 (1:正向, 2:负向)

    [AsInitParam(desc = "前磁导航位置偏移补偿")]
    public float FrontMagPosBias = 0f;                                                          // 前磁导航位置偏移补偿量

    [AsInitParam(desc = "后磁导航位置偏移补偿")]
    public float RearMagPosBias = 0f;                                                           // 后磁导航位置偏移补偿量

    #endregion
    #region 基本信息
    //射频模式
    [AsUpperIO(desc = "RFID读写模式")]
    public int RfidMode = 1;
    #endregion

    #region 其他运动测试参数

    [AsUpperIO(desc = "托盘角度误差", timeOutReset = true)]
    [AsLowerIO(desc = "载货1状态")]
    public int ReadGood1 = 0;
    [AsLowerIO(desc = "载货2状态")]
    public int ReadGood2 = 0;
    [AsLowerIO(desc = "载货3状态")]
    public int ReadGood3 = 0;
    [AsLowerIO(desc = "载货4状态")]
    public int ReadGood4 = 0;

    public bool trayQrDifferentError = false;
    #endregion
    //安全关注点
    [AsUpperIO(desc = "机械臂报警")]
    public bool ArmError = false;

    #region KA夹具

    [AsLowerIO(desc = "夹爪已打开")]
    public bool GripperOpened;
    [AsLowerIO(desc = "夹爪已关闭")]
    public bool GripperClosed;
    [AsLowerIO(desc = "夹爪报警")]
    
    public int GripperAlarms;

    [AsUpperIO(desc = "关闭夹爪")]
    public bool CloseGripper;
    [AsUpperIO(desc = "打开夹爪")]
    public bool OpenGripper;

    [AsLowerIO(desc = "机械臂手动上电")]
    public bool ArmElectrifyManual = false;
    [AsLowerIO(desc = "机械臂手动连接控制器")]
    public bool ArmConnect2ControllerManual = false;
    [AsLowerIO(desc = "机械臂手动复位")]
    public bool ArmResetManual = false;
    [AsLowerIO(desc = "机械臂手动使能")]
    public bool ArmEnableManual = false;
    [AsLowerIO(desc = "机械臂手动连接脚本")]
    public bool ArmConnect2ScriptManual = false;
    [AsLowerIO(desc = "机械臂手动关闭脚本")]
    public bool ArmStopScriptManual = false;
    [AsLowerIO(desc = "手动打开夹爪")]
    public bool OpenGripperManual = false;
    [AsLowerIO(desc = "手动关闭夹爪")]
    public bool CloseGripperManual = false;
    [AsLowerIO(desc = "手动打开拖动示教")]
    public bool OpenFreeDriverManual = false;
    [AsLowerIO(desc = "手动关闭拖动示教")]
    public bool CloseFreeDriverManual = false;
    [AsLowerIO(desc = "切换回主脚本")]
    public bool SwitchMasterScript = false;
    [AsLowerIO(desc = "机械臂放料至缓存位1")]
    public bool ArmPutARP1 = false;
    [AsLowerIO(desc = "机械臂放料至缓存位2")]
    public bool ArmPutARP2 = false;

    [AsUpperIO(desc = "当前应用脚本")]
    public int DefaultScript = 0;

    [AsUpperIO(desc = "小车是否任务中")]
    public bool Tasking;

    /// <summary>
    /// A false-to-true change starts recording in RecordSetting; the next true-to-false change
    /// stops it and writes the dump zip.
    /// </summary>
    [AsUpperIO]
    public bool ClumsyTriggerRecord;
    //安全关注点
    [AsUpperIO(desc = "机械臂安全碰撞错误")]
    public bool ArmCrash = false;
    [AsLowerIO(desc = "机械臂从站掉线")]
    public bool ArmSlave = false;
    [AsUpperIO(desc = "机械臂轴低电压报警")]
    public bool ArmLowVoltage = false;
    [AsUpperIO(desc = "机械臂轴电流超限")]
    public bool ArmOverCurrent = false;
    [AsUpperIO(desc = "夹爪原点丢失，请重新上电找原")]
    public bool ArmGripperOriginLost = false;
    [AsLowerIO(desc = "夹取异常，请检查夹取状态")]
    public bool ArmGrippingError = false;
    [AsUpperIO(desc = "夹爪打开距离异常，请检查")]
    public bool ArmGripperOpenDistanceError = false;
    [AsUpperIO(desc = "夹紧未检测到料框超时报警")]
    public bool ArmClampingPalletMissing = false;
    #endregion
    #region CPU与内存相关
    /// <summary>
    /// Written once a second by the monitor thread from WindowsCpuUsageReader; CPUChecker compares
    /// it with CPUHighThreshold and CPULowerThreshold.
    /// </summary>
    [AsLowerIO(desc = "CPU占用率")]
    public float CpuUsage;
    [AsLowerIO(desc = "CPU温度CoreMax")]
    public float CpuTemperatureCoreMax;
    [AsLowerIO(desc = "CPU温度平均")]
    public float CpuTemperatureAverage;
    /// <summary>
    /// The three clock fields are in GHz: the monitor divides the MHz sensor values by 1000.
    /// </summary>
    [AsLowerIO(desc = "CPU主频最小")]
    public float CpuClockSpeedMin;
    [AsLowerIO(desc = "CPU主频最大")]
    public float CpuClockSpeedMax;
    [AsLowerIO(desc = "CPU主频平均")]
    public float CpuClockSpeedAverage;
    /// <summary>
    /// Holds the last non-null value of a memory sensor whose name contains "Used" but not
    /// "Virtual".
    /// </summary>
    [AsLowerIO(desc = "内存使用量")]
    public float MemoryUsed;
    #endregion
    #region 举升与旋转

    [AsUpperIO(desc = "举升下发速度", timeOutReset = true)]
    public float LiftSpeed;
    [AsLowerIO(desc = "举升实际速度")]
    public float ActualLiftSpeed;
    [GhostComponent("LiftSpeed", typeof(GhostPositionUpdater))]
    [AsLowerIO(desc = "实际举升位置")]
    public float ActualLiftPosition;
    [AsLowerIO(desc = "举升超时")]
    public bool OverliftTime = false;
    /// <summary>
    /// Raised and cleared only by CPUChecker.
    /// </summary>
    [AsLowerIO(desc = "CPU超出阈值")]
    public bool OverCPUThreshold = false;
    [AsLowerIO(desc = "举升上限位")]
    public bool UpLimit = false;
    [AsLowerIO(desc = "举升下限位")]
    public bool DownLimit = false;
    [AsLowerIO(desc = "举升原点位")]
    public bool LiftZeroPoint = false;

    [AsLowerIO(desc = "举升错误字")]
    public int LiftErrorCode = 0;
    [AsLowerIO(desc = "举升错误代码码")]
    public int LiftErrorBitCode = 0;
    [AsLowerIO(desc = "举升状态字")]
    public int LiftStatusCode = 0;

    [AsUpperIO(desc = "旋转下发速度", timeOutReset = true)]
    public float RotateSpeed;
    [AsLowerIO(desc = "旋转实际速度")]
    public float ActualRotateSpeed;
    [GhostComponent("RotateSpeed", typeof(GhostCircularPositionUpdater))]
    [AsLowerIO(desc = "实际旋转位置")]
    public float ActualRotatePosition;

    [AsLowerIO(desc = "旋转原点位")]
    public bool RotateZeroPoint = false;

    [AsLowerIO(desc = "旋转错误字")]
    public int RotateErrorCode = 0;
    [AsLowerIO(desc = "旋转错误代码")]
    public int RotateErrorBitCode = 0;
    [AsLowerIO(desc = "旋转状态字")]
    public int RotateStatusCode = 0;
    // 旋转编码器原始值
    [AsLowerIO(desc = "旋转编码器原始值")]
    public float RawRotatePos = 0f;
    // 旋转零位
    [Medulla.Types.IOObjectMonitor(desc = "旋转零位")]
    public float RotateZeroPos = 0.0f;

    [AsInitParam(desc = "旋转补偿")]
    public float RotateBias = 0;
    [AsInitParam(desc = "举升补偿")]
    public float LiftBias = 0;
    [AsInitParam(desc = "举升找零")]
    public bool LiftFindZero = false;
    [AsInitParam(desc = "旋转找零")]
    public bool RotateFindZero = false;
    [AsInitParam(desc = "举升找零高速")]
    public float LiftFindZeroHighSpeed = 200f;
    [AsInitParam(desc = "举升找零低速")]
    public float LiftFindZeroLowSpeed = 50f;
    [AsInitParam(desc = "旋转找零高速")]
    public float RotateFindZeroHighSpeed = 200f;
    [AsInitParam(desc = "旋转找零中速")]
    public float RotateFindZeroMiddleSpeed = 100f;
    [AsInitParam(desc = "旋转找零低速")]
    public float RotateFindZeroLowSpeed = 50f;
    [AsInitParam(desc = "手动举升最大速度")]
    public float MaxManualLiftSpeed = 0f;
    [AsInitParam(desc = "手动旋转最大速度")]
    public float MaxManualRotateSpeed = 0f;
    [AsInitParam(desc = "Ghost组件：举升上限位置")]
    public float Ghost_ActualLiftPosition_GhostPositionUpdater_upLimit = 200f;
    [AsLowerIO(desc = "手动举升")]
    public bool ManualLiftUp = false;
    [AsLowerIO(desc = "手动下降")]
    public bool ManualLiftDown = false;
    [AsLowerIO(desc = "转盘手动左转")]
    public bool ManualRotateLeft = false;
    [AsLowerIO(desc = "转盘手动右转")]
    public bool ManualRotateRight = false;
    [AsLowerIO(desc = "抱闸强制打开")]
    public bool BrakeEnable = false;

    [AsLowerIO(desc = "零位恢复完毕")]
    public bool OriginInitialized = false;

    [AsLowerIO(desc = "顶升编码器原始值")]
    public float RawLiftPos = -1;
    // 顶升零位
    [Medulla.Types.IOObjectMonitor(desc = "举升零位")]
    public float LiftZeroPos = 0.0f;
    [AsInitParam(desc = "举升上限位")]
    public float LiftUpLimHeight = 200f;
    [AsInitParam(desc = "举升下限位")]
    public float LiftDownLimHeight = -100f;

    [AsInitParam(desc = "举升速度系数")]
    public float LiftFac = 1;
    [AsInitParam(desc = "旋转速度系数")]
    public float RotateFac = 1;
    [AsInitParam(desc = "举升位置变化限制")]
    public float LiftPosChangeThreshold = 20;
    [AsInitParam(desc = "旋转位置变化限制")]
    public float RotatePosChangeThreshold = 20;

    [AsLowerIO(desc = "RFID读取值")]
    public string ReadRfidCode;
    [AsUpperIO(desc = "RFID写入值")]
    public string WriteRfidCode;
    #endregion


    #region 设备身份信息

    // 车身编码
    [AsLowerIO(desc = "车身编码1")]
    public string BodyCode1 = string.Empty;

    [AsLowerIO(desc = "AGV编号1")]
    public int AgvID1 = 0;
    #endregion

    #region 运动与顶升参数

    // 行走与速度控制
    [AsLowerIO(desc = "手动行走速度1")]
    public float ManualSpeed1 = 0.2f;

    // 顶升参数
    [AsLowerIO(desc = "手动举升速度1")]
    public float LiftSpeed1 = 500f;

    #endregion

    #region 功能与硬件配置
    // 报文与报警
    [AsLowerIO(desc = "低电量报警阈值1")]
    public int LowBatteryAlarmThreshold1 = 30;
    [AsLowerIO(desc = "低电量停车阈值1")]
    public int LowBatteryStopThreshold1 = 10;

    [AsLowerIO(desc = "是否保存参数")]
    public bool IsSaveParams = false;
    #endregion

    #region 其他功能参数
    #region detour
    /// <summary>
    /// When false, SetDetourSacleMesh sends nothing, but SetDetour still updates loadStatus.
    /// </summary>
    [AsInitParam(desc = "是否启用更新detour参数")]
    public bool IsCalibrationScalingEnabled = true;
    /// <summary>
    /// Inserted into the command as odometry_{n}; the default 2 gives odometry_2.
    /// </summary>
    [AsInitParam(desc = "里程计编号")]
    public int odometryNub = 2;
    /// <summary>
    /// Sent while ActualLiftPosition is 50 or below; LoadedSetSacleMeshLoaded is sent above 50.
    /// </summary>
    [AsInitParam(desc = "更新数值")]
    public float SetSacleMeshLoaded = 1.0f;
    [AsInitParam(desc = "带载更新数值")]
    public float LoadedSetSacleMeshLoaded = 1.0f;
    #endregion
    /// <summary>
    /// CPUChecker uses these four values as a hysteresis band: it raises the flag after usage stays
    /// at or above the high threshold for longer than OverCPUThresholdTime ms, and clears it after
    /// usage stays at or below the low threshold for longer than ReCPUThresholdTime ms.
    /// </summary>
    [AsInitParam(desc = "CPU高阈值")]
    public float CPUHighThreshold = 85f;
    [AsInitParam(desc = "CPU低阈值")]
    public float CPULowerThreshold = 70f;
    [AsInitParam(desc = "CPU自复位时间")]
    public int ReCPUThresholdTime = 5000;
    [AsInitParam(desc = "CPU阈值超出时间")]
    public int OverCPUThresholdTime = 1500;

    /// <summary>
    /// Overwritten every 500 ms by SetDetour, using the same 50 lift-position cutoff as the
    /// odometry scale.
    /// </summary>
    [AsLowerIO(desc = "载货状态")]
    public int loadStatus = 0; // 0:空载，1:带载
    #endregion
    #region ARM

    [AsUpperIO]
    public string ArmCommandJson = "{}";

    [AsLowerIO]
    public string ArmFeedbackJson = "{}";

    [AsLowerIO(desc = "机械臂底层驱动信号快照（M → C）")]
    public Dictionary<string, object> ArmDriverSignalsJson = new Dictionary<string, object>();
    #endregion


    /// <summary>
    /// Passed by ref to LadderLogic.FlipFlop, and read by the TriggerIfChanged call that wraps the
    /// odometry request.
    /// </summary>
    public bool flip = false;
    /// <summary>
    /// One client shared by every odometry scale request.
    /// </summary>
    public HttpClient hc = new HttpClient();


    /// <summary>
    /// Holds the objects whose Recording flag SetADObjsRecording switches as a group.
    /// </summary>
    private struct RzHandle
    {
        public List<DObject> recordDObjects;
    }
    public CartDefinition()
    {
     
    }

    /// <summary>
    /// Runs forever on its own thread: every 500 ms it sends the odometry scale and then refreshes
    /// loadStatus.
    /// </summary>
    void SetDetour()
    {

        while (true)
        {
            Thread.Sleep(500);
            this.SetDetourSacleMesh();
            loadStatus = ActualLiftPosition > 50 ? 1 : 0;
        }
    }

    /// <summary>
    /// Returns at once when EnableRecoding is empty. Otherwise it resolves each named object and
    /// then polls ClumsyTriggerRecord forever to start and stop recording.
    /// </summary>
    void RecordSetting()
    {
        if (EnableRecoding == "")
        {
            return;
        }
        bool isRecording = false;
        // Names are split on commas and not trimmed, so "a,b" gives two names, and in "a, b" the
        // second name is looked up with its leading space.
        string[] names = EnableRecoding.Split(',');
        RzHandle rzHandle;
        rzHandle.recordDObjects = new List<DObject>();

        foreach (string name in names)
        {
            // Retries each name once a second until it appears in DObject.dobjs. The trigger loop
            // below does not start until every name is found, so one name that never appears
            // blocks it for good.
            while (true)
            {
                if (DObject.dobjs.TryGetValue(name, out DObject dobj))
                {
                    rzHandle.recordDObjects.Add(dobj);
                    DLog.Log($"successfully add {name}", "ZipDump");
                    break;
                }
                else
                {
                    DLog.Log($"failed adding {name}, retry later", "ZipDump");
                    Thread.Sleep(1000);
                }
            }
        }
        // The trigger is polled every 500 ms, so a true pulse shorter than that can be missed.
        while (true)
        {
            Thread.Sleep(500);
            if (ClumsyTriggerRecord)
            {
                // isRecording makes the start run once per trigger, not on every poll while the
                // trigger stays true.
                if (!isRecording)
                {
                    DLog.Log("开始录制", "reZip");
                    Console.WriteLine("开始录制");
                    SetADObjsRecording(true, ref rzHandle);
                    isRecording = true;
                }

                
            }
            // A falling trigger after a start ends the recording and exports the dlog folder. The
            // recordings are cleared after this block whether the zip succeeded or failed.
            if (isRecording&&!ClumsyTriggerRecord)
            {
                DLog.Log("结束录制", "reZip");
                Console.WriteLine("结束录制");
                SetADObjsRecording(false, ref rzHandle);
                isRecording = false;
                // ===== Dump 导出 =====
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string dlogDir = Path.Combine(baseDir, "dlog");
                // The name carries local time to the second, so two dumps within the same second
                // share the same folder and zip path.
                string dumpName = $"dump_{DateTime.Now:yyyyMMdd_HHmmss}";
                string dumpDir = Path.Combine(baseDir, dumpName);
                string zipPath = dumpDir + ".zip";

                try
                {
                    DLog.Log("Trigger Zip", "reZip");

                    SetADObjsRecording(false, ref rzHandle);
                    // Recording is switched off a second time, and the thread then waits 2 s
                    // before copying the log folder.
                    Thread.Sleep(2000);
                    // 复制日志目录（忽略 volume）
                    if (Directory.Exists(dlogDir))
                    {
                        // Copies dlog into a temporary dump folder, leaving out every subfolder
                        // named "volume".
                        CopyDirectory(dlogDir, dumpDir);

                        // 打包
                        ZipFile.CreateFromDirectory(dumpDir, zipPath,CompressionLevel.NoCompression,true);

                        // 清理临时目录
                        try
                        {
                            // A failed delete is ignored, so the zip is kept and only the
                            // temporary folder stays behind.
                            Directory.Delete(dumpDir, true);
                        }
                        catch { }
                    }

                    // This is logged even when dlog does not exist, in which case no zip was made.
                    DLog.Log("Zip done", "reZip");


                }
                catch (Exception ex)
                {
                    // 清理失败的 zip
                    try { if (Directory.Exists(dumpDir)) Directory.Delete(dumpDir, true); } catch { }
                    // On failure, the partial folder and the partial zip are both removed before
                    // the error is logged.
                    try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }

                    DLog.Log(ex.FormatEx(), "reZip");
                }

                // ===== 最后才清空 dlog 目录 =====
                MedullaUtilities.ClearRecordings();
            }
        }
    }
    /// <summary>
    /// Applies one flag to every resolved object and to the cart's own Recording, so start and stop
    /// always cover the same set.
    /// </summary>
    void SetADObjsRecording(bool flag, ref RzHandle rzHandle)
    {
        foreach (var dobj in rzHandle.recordDObjects)
            dobj.Recording = flag;

        Recording = flag;
    }

    /// <summary>
    /// Copies recursively and overwrites existing files. It returns without error when the source
    /// is missing, and it skips subfolders named exactly "volume" at every depth.
    /// </summary>
    void CopyDirectory(string sourceDir, string destDir)
    {
        DirectoryInfo dir = new DirectoryInfo(sourceDir);
        if (!dir.Exists)
            return;

        Directory.CreateDirectory(destDir);

        // copy files
        foreach (FileInfo file in dir.GetFiles())
        {
            string targetFilePath = Path.Combine(destDir, file.Name);
            file.CopyTo(targetFilePath, true);
        }

        // recursive copy subfolders
        foreach (DirectoryInfo subDir in dir.GetDirectories())
        {
            if (subDir.Name == "volume")
            {
                continue; // 跳过 volume 文件夹
            }
            string targetDir = Path.Combine(destDir, subDir.Name);
            CopyDirectory(subDir.FullName, targetDir);
        }
    }
    // 自定义启动任务
    public override void CustomStartTasks()
    {
        // Hardware monitor thread: once a second it reads CPU usage and walks the CPU and memory
        // sensors from LibreHardwareMonitor.
        new Thread(() =>
        {
            Computer computer = new Computer
            {
                IsCpuEnabled = true,
                IsMemoryEnabled = true
            };
            computer.Open();
            float minFreq, maxFreq, sumFreq;
            int coreCount;

            using var cpu = new WindowsCpuUsageReader();

            while (true)
            {
                Thread.Sleep(1000);
                // The per-core frequency statistics restart on every pass, so they describe only
                // the latest reading.
                minFreq = float.MaxValue;
                maxFreq = float.MinValue;
                sumFreq = 0;
                coreCount = 0;
                // A null reading leaves CpuUsage at its previous value.
                if (cpu.Read() is { } v) CpuUsage = v;

                foreach (var hw in computer.Hardware)
                {
                    if (hw.HardwareType == HardwareType.Cpu)
                    {
                        hw.Update();
                        foreach (var sensor in hw.Sensors)
                        {
                            if (sensor.SensorType == SensorType.Clock && sensor.Name.Contains("Core"))
                            {
                                // A null value becomes -1, so the freq > 0 test leaves it out of
                                // the min, max, sum and count.
                                var freq = sensor.Value ?? -1; // MHz
                                if (freq > 0)
                                {
                                    minFreq = Math.Min(minFreq, freq);
                                    maxFreq = Math.Max(maxFreq, freq);
                                    sumFreq += freq;
                                    coreCount++;
                                }
                            }
                            else if (sensor.SensorType == SensorType.Temperature)
                            {
                                if (sensor.Name.Contains("Core Max"))
                                {
                                    // A null temperature keeps the previous value.
                                    CpuTemperatureCoreMax = sensor.Value ?? CpuTemperatureCoreMax;
                                }
                            	else if (sensor.Name.Contains("Core Average"))
                                {
                                    CpuTemperatureAverage = sensor.Value ?? CpuTemperatureAverage;
                                }
                            }
                        }
                    }
                    else if (hw.HardwareType == HardwareType.Memory)
                    {
                        hw.Update();
                        foreach (var sensor in hw.Sensors)
                        {
                            if (!sensor.Name.Contains("Virtual"))
                            {
                                if (sensor.Name.Contains("Used"))
                                { //当前占用物理内存
                                    MemoryUsed = sensor.Value ?? MemoryUsed;
                                }
                            }
                        }
                    }
                }
                // Example: cores reading 3000 and 3400 MHz give a min of 3.0, a max of 3.4 and an
                // average of (6400 / 2) / 1000 = 3.2 GHz. A pass with no core clock read keeps the
                // previous values.
                if (coreCount > 0)
                {
                    CpuClockSpeedMin = minFreq / 1000;
                    CpuClockSpeedMax = maxFreq / 1000;
                    CpuClockSpeedAverage = sumFreq / coreCount / 1000;
                }


                DLog.Log($"CPU" +
                    $"-Usage={CpuUsage:0.00}" +
                    $"-Temp:CoreMax={CpuTemperatureCoreMax:0.00}|Avg={CpuTemperatureAverage:0.00}" +
                    $"-ClockSpeed:Min={CpuClockSpeedMin:0.00}|Max={CpuClockSpeedMax:0.00}|Avg:{CpuClockSpeedAverage:0.00}", "HardwareMonitor");
                DLog.Log($"Memory" + $"-Used={MemoryUsed:0.00}", "HardwareMonitor");
            }
        }).Start();

        // The checker runs on its own thread and reads the CpuUsage that the monitor thread
        // writes.
        new Thread(CPUChecker).Start();
    }
    /// <summary>
    /// Picks the loaded scale when the lift position is above 50 and the unloaded one otherwise,
    /// and sends it in a local HTTP GET on port 4321. For example, odometryNub 2 with scale 1.05
    /// gives cmd=odometry_2.ScaleMesh(1.05).
    /// </summary>
    public void SetDetourSacleMesh()
    {
        if (IsCalibrationScalingEnabled)
        {
            try
            {
                float scaleMesh = ActualLiftPosition > 50 ? LoadedSetSacleMeshLoaded : SetSacleMeshLoaded;
                LadderLogic.FlipFlop(ref flip, 1000, true, false);
                // Wait() blocks the calling SetDetour thread until the reply arrives; any
                // exception is printed to the console and the loop goes on.
                LadderLogic.TriggerIfChanged(() => flip, _ => { hc.GetStringAsync($"http://127.0.0.1:4321/call?cmd=odometry_{odometryNub}.ScaleMesh({scaleMesh})").Wait(); });
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
    }

    /// <summary>
    /// Polls every 100 ms. With the defaults, usage must stay at or above 85 for more than 1500 ms
    /// without a break, because any sample below 85 resets ocTime. The flag then clears once usage
    /// stays at or below 70 for more than 5000 ms, or at once when ResetPressed is set.
    /// </summary>
    void CPUChecker()
    {
        DateTime ocTime = DateTime.Now;
        DateTime reTime = DateTime.Now;
        while (true)
        {
            Thread.Sleep(100);
            DLog.Log($"CpuUsage={CpuUsage},CPUHighThreshold={CPUHighThreshold},trrigerTime={ocTime}", "CPUOVER");
            if (CpuUsage >= CPUHighThreshold && (DateTime.Now - ocTime).TotalMilliseconds > OverCPUThresholdTime)
            {
                OverCPUThreshold = true;
                // ocTime restarts after the flag is raised, so the next raise needs another full
                // OverCPUThresholdTime above the high threshold.
                ocTime = DateTime.Now;
            }
            else if (CpuUsage < CPUHighThreshold)
            {
                ocTime = DateTime.Now;
            }
            if (ResetPressed && OverCPUThreshold)
            {
                // A reset clears the flag even while usage is still high; it is raised again once
                // usage stays high for another OverCPUThresholdTime.
                OverCPUThreshold = false;
            }
            DLog.Log($"CpuUsage={CpuUsage},CPULowerThreshold={CPULowerThreshold},reTime={reTime}", "CPUOVER");
            if (CpuUsage <= CPULowerThreshold && (DateTime.Now - reTime).TotalMilliseconds > ReCPUThresholdTime && OverCPUThreshold)
            {
                OverCPUThreshold = false;
                reTime = DateTime.Now;
            }
            else if (CpuUsage > CPULowerThreshold)
            {
                // Any sample above the low threshold restarts the recovery timer, so recovery
                // needs an unbroken run of low samples.
                reTime = DateTime.Now;
            }
        }
    }

    public override void CommunicationInit()
    {
        Console.WriteLine("//初始化standardM");
        // Loads the adapter from a plugin path relative to the working directory and assigns it to
        // all three adapter fields before its communication is set up.
        ComponentAdapter = DiffWheelComponentAdapter = KivaComponentAdapter = KivaComponentAdapter.Load("plugins\\ComponentAdapterKiva.dll");
        KivaComponentAdapter.CommunicationInit();
        // Both threads loop forever and start only after the adapter is initialized.
        new Thread(SetDetour).Start();

        new Thread(() => RecordSetting()).Start();
    }
}
