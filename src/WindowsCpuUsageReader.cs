/*
 * Reports total processor load as a 0–100 percentage, or null when no value can be read. The
 * constructor tries each counter path in order and keeps the first one that opens, adds and
 * collects. If none works, every Read uses the kernel32 system times instead. Both ways measure
 * load between two samples, so each call relies on state left by the previous one.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenbeRia;

internal sealed class WindowsCpuUsageReader : IDisposable
{
    private static readonly string[] CounterPaths =
    {
        @"\Processor Information(_Total)\% Processor Utility",
        @"\Processor(_Total)\% Processor Time",
    };
    private const uint ErrorSuccess = 0;
    private const uint PdhFmtDouble = 0x00000200;

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint PdhOpenQuery(string? dataSource, nint userData, out nint query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint PdhAddEnglishCounter(nint query, string counterPath, nint userData, out nint counter);
    [DllImport("pdh.dll", SetLastError = true)]
    private static extern uint PdhCollectQueryData(nint query);
    [DllImport("pdh.dll", SetLastError = true)]
    private static extern uint PdhGetFormattedCounterValue(nint counter, uint format, out uint type, out PdhFmtCounterValue value);
    [DllImport("pdh.dll", SetLastError = true)]
    private static extern uint PdhCloseQuery(nint query);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FileTime idle, out FileTime kernel, out FileTime user);

    private struct FileTime
    {
        public uint Low;
        public uint High;
    }

    /// <summary>
    /// Mirrors the native counter-value record: a status word, then the value union at offset 8,
    /// which is read here as a double.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct PdhFmtCounterValue
    {
        [FieldOffset(0)] public uint CStatus;
        [FieldOffset(8)] public double DoubleValue;
    }

    private nint _query;
    private nint _counter;
    private bool _usePdh;
    private FileTime _lastIdle;
    private FileTime _lastKernel;
    private FileTime _lastUser;
    private bool _hasLastSample;

    public WindowsCpuUsageReader()
    {
        foreach (string path in CounterPaths)
        {
            if (TryOpenPdh(path)) return;
        }
    }

    public float? Read()
    {
        return _usePdh ? ReadViaPdh() : ReadViaGetSystemTimes();
    }

    private bool TryOpenPdh(string counterPath)
    {
        if (PdhOpenQuery(null, 0, out _query) != ErrorSuccess) return false;
        if (PdhAddEnglishCounter(_query, counterPath, 0, out _counter) != ErrorSuccess)
        {
            // Closes the partly built query so the next path tried by the constructor starts from
            // a fresh handle.
            Dispose();
            return false;
        }

        // Rate counters need two collections, so this one only primes the query; the collection in
        // the next Read gives the load since this point.
        if (PdhCollectQueryData(_query) != ErrorSuccess)
        {
            Dispose();
            return false;
        }

        _usePdh = true;
        return true;
    }

    private float? ReadViaPdh()
    {
        if (PdhCollectQueryData(_query) != ErrorSuccess) return null;
        if (PdhGetFormattedCounterValue(_counter, PdhFmtDouble, out _, out PdhFmtCounterValue value) != ErrorSuccess)
        {
            return null;
        }

        return (float)Math.Clamp(value.DoubleValue, 0, 100);
    }

    private float? ReadViaGetSystemTimes()
    {
        if (!GetSystemTimes(out FileTime idle, out FileTime kernel, out FileTime user)) return null;
        if (!_hasLastSample)
        {
            _lastIdle = idle; _lastKernel = kernel; _lastUser = user;
            _hasLastSample = true;
            return null;
        }

        // Kernel time already includes idle time, so busy time is kernel plus user minus idle;
        // e.g. kernel 600, user 400, idle 250 gives (1000 − 250) × 100 / 1000 = 75%.
        ulong idleDiff = ToUInt64(idle) - ToUInt64(_lastIdle);
        ulong kernelDiff = ToUInt64(kernel) - ToUInt64(_lastKernel);
        ulong userDiff = ToUInt64(user) - ToUInt64(_lastUser);
        _lastIdle = idle; _lastKernel = kernel; _lastUser = user;

        ulong total = kernelDiff + userDiff;
        // With no time elapsed between samples, this reports zero load instead of dividing by
        // zero.
        if (total == 0) return 0;
        return (float)Math.Clamp((total - idleDiff) * 100.0 / total, 0, 100);
    }

    /// <summary>
    /// Joins the two 32-bit halves into a single tick count.
    /// </summary>
    private static ulong ToUInt64(FileTime ft) => ((ulong)ft.High << 32) | ft.Low;

    /// <summary>
    /// Also called after a failed setup; afterwards _usePdh is false, so Read uses system times.
    /// </summary>
    public void Dispose()
    {
        if (_query != 0)
        {
            PdhCloseQuery(_query);
            _query = 0;
        }

        _counter = 0;
        _usePdh = false;
    }
}
