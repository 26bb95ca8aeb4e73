/*
 * Lets arm plugins run per-iteration operations and register cart alarms.
 */
using System;

namespace ZenbeRia;

public interface IArmPlugin
{
    void Operation(CartDefinition cart, int iteration);
    void RegisterAlarms(CartDefinition cart, Action<string, int, Func<bool>> addAlarm);
}
