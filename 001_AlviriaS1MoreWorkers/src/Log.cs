/*
 * Forwards messages to the mod's MelonLoader logger so other code can log without naming the mod
 * type.
 */
using MelonLoader;

namespace Alviria.S1.MoreWorkers;

internal static class Log
{
    public static void Msg(string message) => Melon<MoreWorkersMod>.Logger.Msg(message);
    public static void Warning(string message) => Melon<MoreWorkersMod>.Logger.Warning(message);
    public static void Error(string message) => Melon<MoreWorkersMod>.Logger.Error(message);
}
