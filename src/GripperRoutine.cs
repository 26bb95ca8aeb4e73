/*
 * Mirrors the gripper's opened, closed and alarm state into the cart's signals on each ladder
 * scan, then drives the open and close outputs. For each output, either a manual request or an
 * automatic command turns it on.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using MDCSToolBox.Commons;
using MDCSToolBox.Medulla.Chassis.DiffWheel;
using MedullaCore;
using FundamentalLib;
using System.IO.Compression;
using Medulla.OS.Chassis;
using MDCSToolBox.Medulla.Chassis;
using CartActivator;
using FundamentalLib.Utilities;
using static FundamentalLib.DLog;
using LibreHardwareMonitor.Hardware;

namespace ZenbeRia
{
    public class GripperRoutine : LadderLogic<CartDefinition>
    {
        public override void Operation(int iteration)
        {
            try
            {
                // Skips the whole scan in ghost mode or while the cart state is -1, so the gripper
                // signals keep their last values and no output is written.
                if (cart.GhostMode) return;
                if (cart.State == -1) return;

                var adapter = cart.KivaComponentAdapter;

                adapter.ReadGripperStatus();

                cart.GripperOpened = adapter.GripperOpened();
                cart.GripperClosed = adapter.GripperClosed();
                cart.GripperAlarms = adapter.ReadGripperAlarms();

                adapter.OpenGripper(cart.OpenGripperManual || cart.OpenGripper);
                adapter.CloseGripper(cart.CloseGripperManual || cart.CloseGripper);
            }
            catch (Exception err)
            {
                // Exceptions are logged here rather than thrown, so nothing escapes Operation.
                FundamentalLib.DLog.Log("GripperRoutine err: " + err.FormatEx());
            }
        }
    }
}
