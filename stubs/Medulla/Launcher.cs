/*
 * Stand-in of the framework's activator: creates the cart of a plug-in assembly, loads its
 * parameters, runs CommunicationInit, each declared routine on its own thread, the manual
 * controller while its panel is open and the ghost updaters, then CustomStartTasks.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using FundamentalLib;
using FundamentalLib.Utilities;
using Medulla.OS.Chassis;

namespace CartActivator
{
    public sealed class Launcher : IDisposable
    {
        volatile bool stopped;

        public CartDefinition Cart { get; private set; }
        public LadderLogic Controller { get; private set; }
        public volatile bool PanelOpen;

        public static Launcher Start(Assembly assembly)
        {
            var launcher = new Launcher();
            var type = assembly.GetTypes().First(t => typeof(CartDefinition).IsAssignableFrom(t) && !t.IsAbstract);
            var cart = launcher.Cart = (CartDefinition)Activator.CreateInstance(type);
            cart.LoadParams();
            cart.CommunicationInit();
            cart.State = 0;
            foreach (var use in type.GetCustomAttributes<UseLadderLogicAttribute>())
                launcher.Run(use.scanInterval, launcher.Create(use.logic).Operation);
            var manual = type.GetCustomAttribute<UseManualControllerAttribute>();
            if (manual != null)
            {
                launcher.Controller = launcher.Create(manual.manualController);
                launcher.Run(100, i => { if (launcher.PanelOpen) launcher.Controller.Operation(i); });
            }
            launcher.RunGhost();
            cart.CustomStartTasks();
            return launcher;
        }

        LadderLogic Create(Type logicType)
        {
            var logic = (LadderLogic)Activator.CreateInstance(logicType);
            logic.Attach(Cart);
            return logic;
        }

        void Run(int interval, Action<int> operation)
        {
            new Thread(() =>
            {
                for (int iteration = 0; !stopped; iteration++)
                {
                    try { operation(iteration); }
                    catch (Exception ex) { DLog.Log(ex.FormatEx(), "Launcher"); }
                    Thread.Sleep(interval);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>In GhostMode, moves each [GhostComponent] field by its speed field per second.</summary>
        void RunGhost()
        {
            var ghosts = Cart.GetType().GetFields()
                .Select(f => (field: f, ghost: f.GetCustomAttribute<GhostComponentAttribute>()))
                .Where(g => g.ghost != null)
                .Select(g => (g.field, speed: Cart.GetType().GetField(g.ghost.speedField), updater: (GhostPositionUpdater)Activator.CreateInstance(g.ghost.updater)))
                .ToList();
            long last = Stopwatch.GetTimestamp();
            Run(50, _ =>
            {
                long now = Stopwatch.GetTimestamp();
                float seconds = (float)Stopwatch.GetElapsedTime(last, now).TotalSeconds;
                last = now;
                if (!Cart.GhostMode) return;
                foreach (var (field, speed, updater) in ghosts)
                    field.SetValue(Cart, updater.Update(Cart, field.Name, (float)field.GetValue(Cart), Convert.ToSingle(speed.GetValue(Cart)) * seconds));
            });
        }

        /// <summary>Stops the threads this launcher started.</summary>
        public void Dispose() => stopped = true;
    }
}
