/*
 * Stand-in of the framework's recording utilities, ghost-mode position updaters and monitor
 * attribute.
 */
using System;
using System.IO;
using MDCSToolBox.Commons;

namespace MedullaCore
{
    public static class MedullaUtilities
    {
        /// <summary>Deletes the files that DObject.Recording wrote under dlog/record.</summary>
        public static void ClearRecordings()
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "dlog", "record");
            lock (DObject.RecordLock)
            {
                if (Directory.Exists(dir))
                    foreach (string file in Directory.GetFiles(dir)) File.Delete(file);
            }
        }
    }
}

namespace Medulla.OS.Chassis
{
    [AttributeUsage(AttributeTargets.Field)]
    public class GhostComponentAttribute : Attribute
    {
        public string speedField;
        public Type updater;

        public GhostComponentAttribute(string speedField, Type updater)
        {
            this.speedField = speedField;
            this.updater = updater;
        }
    }

    /// <summary>Moves a position by its speed, capped by Ghost_{field}_{updater}_upLimit when the cart has it.</summary>
    public class GhostPositionUpdater
    {
        public virtual float Update(object cart, string field, float position, float delta)
        {
            var cap = cart.GetType().GetField($"Ghost_{field}_{GetType().Name}_upLimit");
            position += delta;
            return cap == null ? position : Math.Min(position, Convert.ToSingle(cap.GetValue(cart)));
        }
    }

    /// <summary>Moves an angle by its speed, wrapped to [0, 360).</summary>
    public class GhostCircularPositionUpdater : GhostPositionUpdater
    {
        public override float Update(object cart, string field, float position, float delta) => ((position + delta) % 360 + 360) % 360;
    }
}

namespace Medulla.Types
{
    [AttributeUsage(AttributeTargets.Field)]
    public class IOObjectMonitorAttribute : Attribute
    {
        public string desc;
    }
}
