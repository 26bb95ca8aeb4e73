/*
 * Base class for the cart tests: it writes params.ini, launches the cart in-process, and exposes
 * the cart and its Kiva adapter as a dynamic device that tests can poke.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using CartActivator;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenbeRia.Tests;

/// <summary>Starts the cart through the activator with the given params.ini lines.</summary>
public abstract class CartRun : IDisposable
{
    protected Launcher launcher;
    protected CartDefinition cart;
    protected dynamic device;

    protected void Start(params string[] parameters)
    {
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        // The CPU threshold of 101 comes first, so the CPU alarm cannot trip when usage stays
        // within 0 to 100; tests that need another threshold pass their own line after it.
        File.WriteAllLines("params.ini", parameters.Prepend("CPUHighThreshold=101"));
        launcher = Launcher.Start(typeof(CartDefinition).Assembly);
        cart = (CartDefinition)launcher.Cart;
        device = cart.KivaComponentAdapter;
    }

    /// <summary>
    /// Polls every 20 ms and fails with the caller's expression text once ms milliseconds pass.
    /// </summary>
    protected static void WaitFor(Func<bool> condition, int ms = 5000, [CallerArgumentExpression("condition")] string what = "")
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < ms, $"timed out waiting for {what}");
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        launcher?.Dispose();
        // The short pause gives the launcher time to shut down before the next test starts a new
        // cart.
        Thread.Sleep(150);
    }
}
