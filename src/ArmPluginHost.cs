/*
 * Loads the arm extension once, on first access to Instance, through Lazy. It looks for the DLL
 * beside this assembly and yields null when the file is absent. A missing type or failed creation
 * throws, and Lazy caches that exception.
 */
using System;
using System.IO;
using System.Reflection;
using MDCSToolBox.Medulla.Chassis;

namespace ZenbeRia
{
    internal static class ArmPluginHost
    {
        internal static IArmPlugin Instance => instance.Value;

        private static readonly Lazy<IArmPlugin> instance = new Lazy<IArmPlugin>(Load);

        private static IArmPlugin Load()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(ArmPluginHost).Assembly.Location), "StandardKivaRobotArmM.dll");
            if (!File.Exists(path)) return null;
            Type type = Assembly.LoadFrom(path).GetType("StandardKivaRobotArmM.ArmPlugin", throwOnError: true);
            return (IArmPlugin)Activator.CreateInstance(type);
        }
    }
}
