/*
 * The mod's log, written through MelonLoader's logger. Debug lines only appear while MelonLoader
 * runs in debug mode.
 */
using MelonLoader;

namespace SwarmKit.Services;

public static class SwarmKitLog
{
    public static void Info(string message) => MelonLogger.Msg(message);

    public static void Debug(string message)
    {
        if (MelonDebug.IsEnabled())
        {
            MelonLogger.Msg("[debug] " + message);
        }
    }

    public static void Error(string context, Exception exception) =>
        MelonLogger.Error($"{context} : {exception}");
}
