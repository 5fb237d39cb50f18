using System.Linq;
using HarmonyLib;
using Il2CppFishNet.Connection;
using Il2CppFishNet;
using Il2CppScheduleOne.Variables;

namespace OpioidMod.Systems;

// A change to one of our variables that arrives from a connection is handed on by the host
// as its own change.
[HarmonyPatch(typeof(VariableDatabase), nameof(VariableDatabase.ReceiveValue))]
internal static class Patch_VariableFromJoiningPlayer
{
    /// <summary>
    /// Runs first, so it can swallow the call before other patches act on the guest's value.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(VariableDatabase __instance,
        NetworkConnection __0, string __1, string __2)
    {
        // A null connection is the host's own call, including the re-entry below. Letting it
        // through stops the loop.
        if (__0 == null || !OverdoseNet.IsOurs(__1))
        {
            return true;
        }

        try
        {
            // Only applies on the server, for connections with a non-negative ClientId. Every other
            // case goes through unchanged.
            if (__0.ClientId < 0 || !InstanceFinder.IsServer)
            {
                return true;
            }

            OverdoseNet.FromJoiningPlayer(__1, __2);

            // Re-sent with no connection, so the value is stored and replicated as the host's own
            // change. Guests, including the sender, get it back, and that is the echo the sender
            // waits for.
            __instance.ReceiveValue(null, __1, __2);
            return false;
        }
        catch (System.Exception e)
        {
            OverdoseNet.RelayFailed(e);
            // Falls back to normal handling. Without this, the host might not act on the request.
            return true;
        }
    }
}

[HarmonyPatch(typeof(VariableDatabase), nameof(VariableDatabase.RpcLogic___ReceiveValue_3895153758))]
internal static class Patch_VariableEcho
{
    // A guest sees the host pass its accepted changes back through here.
    private static void Postfix(string __1, string __2)
    {
        try
        {
            if (OverdoseNet.IsOurs(__1) && !OverdoseNet.IsHost)
            {
                OverdoseNet.Echo(__1, __2);
            }
        }
        catch { }
    }
}
