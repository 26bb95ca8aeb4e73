/*
 * Stand-in of the framework's activator layer: the cart base with its parameters and the shared
 * priority claim, the ladder-logic base with its timing helpers, the declaration attributes and
 * the debug-panel controls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using MDCSToolBox.Commons;
using MDCSToolBox.Medulla.Chassis;

namespace CartActivator
{
    public class CartDefinition : DObject
    {
        public bool GhostMode;
        /// <summary>-1 until CommunicationInit has run, then 0.</summary>
        public int State = -1;
        /// <summary>1 = manual.</summary>
        public int ChassisMode;
        public int AlarmLevel;
        public bool WaitStart, PreparaStart, ResetPressed, SimpleReset;
        public bool GamepadConnected, GamepadDPadUpPressed, GamepadDPadDownPressed, GamepadDPadLeftPressed, GamepadDPadRightPressed;
        public string BodyCode = string.Empty;
        public long AgvID;
        public float ManualSpeed;
        public float LowBatteryAlarmThreshold, LowBatteryStopThreshold;
        [AsInitParam(desc = "录制对象")]
        public string EnableRecoding = "";
        public ComponentAdapter ComponentAdapter;
        public bool GoodDetector, PosChangeError;
        public float BatteryLevel;
        public int TopQrTagLower;
        public float TopQrX, TopQrY, TopQrTh;

        public virtual void CommunicationInit() { }
        public virtual void CustomStartTasks() { }

        static string ParamsPath => Path.Combine(AppContext.BaseDirectory, "params.ini");
        IEnumerable<FieldInfo> InitParams => GetType().GetFields().Where(f => f.IsDefined(typeof(AsInitParamAttribute)));

        /// <summary>Writes every [AsInitParam] field to params.ini as Name=Value lines.</summary>
        public void SaveParams()
        {
            File.WriteAllLines(ParamsPath, InitParams.Select(f => $"{f.Name}={Convert.ToString(f.GetValue(this), CultureInfo.InvariantCulture)}"));
        }

        internal void LoadParams()
        {
            if (!File.Exists(ParamsPath)) return;
            var fields = InitParams.ToDictionary(f => f.Name);
            foreach (string line in File.ReadAllLines(ParamsPath))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && fields.TryGetValue(line[..eq].Trim(), out var field))
                    field.SetValue(this, Convert.ChangeType(line[(eq + 1)..], field.FieldType, CultureInfo.InvariantCulture));
            }
        }

        static readonly object priorityLock = new object();
        static int priority;
        static string priorityDesc = "";
        static long claimedAt = long.MinValue / 2;
        static bool Expired => Environment.TickCount64 - claimedAt > 200;

        /// <summary>The priority claimed within the last 200 ms, else 0.</summary>
        public static int currentPriority { get { lock (priorityLock) return Expired ? 0 : priority; } }
        public static string currentPriorityDesc { get { lock (priorityLock) return Expired ? "" : priorityDesc; } }

        /// <summary>Takes the priority and returns true when p is at least the current one.</summary>
        public static bool testPriority(int p, string desc)
        {
            lock (priorityLock)
            {
                if (!Expired && p < priority) return false;
                priority = p;
                priorityDesc = desc;
                claimedAt = Environment.TickCount64;
                return true;
            }
        }
    }

    public abstract class LadderLogic : DObject
    {
        readonly Dictionary<(string, int), long> trueSince = new Dictionary<(string, int), long>();
        readonly HashSet<(string, int)> fired = new HashSet<(string, int)>();
        static readonly ConcurrentDictionary<(string, int, object), object> lastRead = new ConcurrentDictionary<(string, int, object), object>();

        public abstract void Operation(int iteration);

        internal abstract void Attach(CartDefinition cart);

        /// <summary>Runs action once when condition has stayed true for ms at this call site; false rearms it.</summary>
        public void TriggerOnce(bool condition, int ms, Action action, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            var site = (file, line);
            if (!condition)
            {
                trueSince.Remove(site);
                fired.Remove(site);
                return;
            }
            long now = Environment.TickCount64;
            if (!trueSince.TryGetValue(site, out long since)) trueSince[site] = since = now;
            if (now - since >= ms && fired.Add(site)) action();
        }

        /// <summary>Sets state to a and b in turn, each for ms.</summary>
        public static void FlipFlop<TValue>(ref TValue state, int ms, TValue a, TValue b)
        {
            state = Environment.TickCount64 / ms % 2 == 0 ? a : b;
        }

        /// <summary>Runs action with the new value whenever the value read at this call site changes.</summary>
        public static void TriggerIfChanged<TValue>(Func<TValue> read, Action<TValue> action, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            TValue value = read();
            var key = (file, line, read.Target ?? "");
            if (lastRead.TryGetValue(key, out object last) && !Equals(last, value)) action(value);
            lastRead[key] = value;
        }
    }

    public abstract class LadderLogic<T> : LadderLogic where T : CartDefinition
    {
        public T cart;

        internal override void Attach(CartDefinition cart) => this.cart = (T)cart;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class UseLadderLogicAttribute : Attribute
    {
        public Type logic;
        public int scanInterval;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class UseManualControllerAttribute : Attribute
    {
        public Type manualController;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class AsUpperIOAttribute : Attribute
    {
        public string desc;
        public bool timeOutReset;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class AsLowerIOAttribute : Attribute
    {
        public string desc;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class AsInitParamAttribute : Attribute
    {
        public string desc;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class AsControlItemAttribute : Attribute
    {
        public string name;
        public int LayoutRow, LayoutCol;
    }

    public class Button
    {
        public bool pressed;
    }

    public class Switch
    {
        public bool on;
    }

    public class Throttle
    {
        public float val;
    }
}
