/*
 * Stand-in of the framework's toolbox: the named object registry with recording, the PID
 * controller, the component adapters and the base routines the cart's routines extend.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CartActivator;
using FundamentalLib;
using MDCSToolBox.Medulla.Chassis;

namespace MDCSToolBox.Commons
{
    /// <summary>An object registered by its class name, whose public fields can be recorded.</summary>
    public class DObject
    {
        public static ConcurrentDictionary<string, DObject> dobjs = new ConcurrentDictionary<string, DObject>();
        internal static readonly object RecordLock = new object();
        volatile bool recording;

        public DObject() => dobjs[GetType().Name] = this;

        /// <summary>While true, the public fields are written to dlog/record/{name}.log every 100 ms.</summary>
        public bool Recording
        {
            get => recording;
            set
            {
                bool start = value && !recording;
                recording = value;
                if (start) new Thread(Record) { IsBackground = true }.Start();
            }
        }

        void Record()
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "dlog", "record");
            while (recording)
            {
                string line = string.Join(",", GetType().GetFields().Select(f => $"{f.Name}={f.GetValue(this)}"));
                lock (RecordLock)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, GetType().Name + ".log"), $"{DateTime.Now:HH:mm:ss.fff} {line}{Environment.NewLine}");
                }
                Thread.Sleep(100);
            }
        }
    }
}

namespace MDCSToolBox.Commons.Controllers
{
    public class PIDController
    {
        readonly Func<float> feedback;
        readonly float kp, ki, kd;
        float target, integral, lastError, lastOutput;
        long lastTime;
        bool started;

        /// <summary>How much the output may grow per second.</summary>
        public float SpeedAccPerSec = float.MaxValue;

        public PIDController(Func<float> feedback, float kp, float ki, float kd)
        {
            this.feedback = feedback;
            this.kp = kp;
            this.ki = ki;
            this.kd = kd;
        }

        public float GetResponse(float target)
        {
            long now = Stopwatch.GetTimestamp();
            float dt = started ? (float)Stopwatch.GetElapsedTime(lastTime, now).TotalSeconds : 0;
            float error = target - feedback();
            integral += error * dt;
            float output = kp * error + ki * integral + (dt > 0 ? kd * (error - lastError) / dt : 0);
            float limit = Math.Abs(lastOutput) + SpeedAccPerSec * dt;
            if (Math.Abs(output) > limit) output = Math.Sign(output) * limit;
            this.target = target;
            lastTime = now;
            lastError = error;
            started = true;
            return lastOutput = output;
        }

        /// <summary>False before the first GetResponse; a tolerance of 0 means 0.1.</summary>
        public bool IsArrived(float tolerance) => started && Math.Abs(target - feedback()) <= (tolerance == 0 ? 0.1f : tolerance);
    }
}

namespace MDCSToolBox.Medulla
{
    public class BasicBatteryRoutine<T> : LadderLogic<T> where T : CartActivator.CartDefinition
    {
        public override void Operation(int iteration) => cart.BatteryLevel = cart.ComponentAdapter.ReadBatteryLevel();
    }
}

namespace MDCSToolBox.Medulla.Chassis
{
    public abstract class ComponentAdapter
    {
        public virtual void CommunicationInit() { }
        public virtual void ResetAction() { }
        public abstract float ReadBatteryLevel();
        public abstract (int tag, float x, float y, float th) ReadTopQr();

        /// <summary>Loads an adapter assembly by a path relative to the working directory and creates its adapter.</summary>
        protected static ComponentAdapter InternalLoad(string fileName)
        {
            var assembly = Assembly.LoadFrom(Path.GetFullPath(fileName.Replace('\\', '/')));
            var type = assembly.GetTypes().First(t => typeof(ComponentAdapter).IsAssignableFrom(t) && !t.IsAbstract);
            return (ComponentAdapter)Activator.CreateInstance(type);
        }
    }

    public class BasicIoRoutine<T> : LadderLogic<T> where T : CartActivator.CartDefinition
    {
        public override void Operation(int iteration)
        {
            ReadIoMessage();
            WriteIoMessage();
        }

        public virtual void ReadIoMessage() { }
        public virtual void WriteIoMessage() { }
        public virtual float LiftSpeed() => 0;
    }

    public class BasicQrRoutine<T> : LadderLogic<T> where T : CartActivator.CartDefinition
    {
        public override void Operation(int iteration)
        {
            (cart.TopQrTagLower, cart.TopQrX, cart.TopQrY, cart.TopQrTh) = cart.ComponentAdapter.ReadTopQr();
        }
    }
}

namespace MDCSToolBox.Medulla.Chassis.DiffWheel
{
    public class DiffWheelCartDefinition : CartActivator.CartDefinition
    {
        public DiffWheelComponentAdapter DiffWheelComponentAdapter;
        public int LeftErrorCode, RightErrorCode, LeftErrorBitCode, RightErrorBitCode;
        public float GyrosTh;
    }

    public abstract class DiffWheelComponentAdapter : ComponentAdapter
    {
        public abstract float ReadGyrosTheta();
        public abstract int ReadLeftError();
        public abstract int ReadRightError();
        public abstract int ReadLeftErrorBit();
        public abstract int ReadRightErrorBit();
    }

    /// <summary>Evaluates every registered alarm each scan; AlarmLevel is the highest active level.</summary>
    public class DiffWheelAlarmRoutine<T> : LadderLogic<T> where T : DiffWheelCartDefinition
    {
        readonly Dictionary<string, (int level, Func<bool> condition)> alarms = new Dictionary<string, (int, Func<bool>)>();
        readonly HashSet<string> active = new HashSet<string>();

        public override void Operation(int iteration)
        {
            SetOtherAlarms();
            int level = 0;
            foreach (var (name, alarm) in alarms)
            {
                bool on = alarm.condition();
                if (on) level = Math.Max(level, alarm.level);
                if (on ? active.Add(name) : active.Remove(name))
                {
                    string message = $"alarm {(on ? "raised" : "cleared")}: {name}";
                    Console.WriteLine(message);
                    DLog.Log(message, "Alarm");
                }
            }
            cart.AlarmLevel = level;
        }

        public virtual void SetOtherAlarms() { }

        /// <summary>Registers an alarm, replacing one of the same name.</summary>
        public void AddAlarm(string name, int level, Func<bool> condition) => alarms[name] = (level, condition);
    }

    public class DiffWheelMotorRoutine<T> : LadderLogic<T> where T : DiffWheelCartDefinition
    {
        public override void Operation(int iteration)
        {
            var adapter = cart.DiffWheelComponentAdapter;
            cart.LeftErrorCode = adapter.ReadLeftError();
            cart.RightErrorCode = adapter.ReadRightError();
            cart.LeftErrorBitCode = adapter.ReadLeftErrorBit();
            cart.RightErrorBitCode = adapter.ReadRightErrorBit();
            CustomOperation(iteration);
        }

        public virtual void CustomOperation(int iteration) { }
    }

    /// <summary>Debug panel logic: creates its [AsControlItem] controls and runs CustomOperation.</summary>
    public class DiffWheelRemote<T> : LadderLogic<T> where T : DiffWheelCartDefinition
    {
        public DiffWheelRemote()
        {
            foreach (var field in GetType().GetFields().Where(f => f.IsDefined(typeof(AsControlItemAttribute))))
                field.SetValue(this, Activator.CreateInstance(field.FieldType));
        }

        public override void Operation(int iteration) => CustomOperation();

        public virtual void CustomOperation() { }
    }
}
