using HarmonyLib;
using Il2CppScheduleOne.NPCs;

namespace OpioidMod.Ui;

/// <summary>
/// Stops the game making a second phone contact for the mod's doctor when it
/// already has one.
/// </summary>
[HarmonyPatch(typeof(NPC), nameof(NPC.CreateAndAssignDefaultMessageConversation))]
internal static class OneContact
{
    private static bool Prefix(NPC __instance)
    {
        try
        {
            // Without an existing conversation the game's call goes ahead, so the contact is still
            // created once.
            if (__instance == null || __instance.MSGConversation == null) return true;
            string id = __instance.ID;
            // Both IDs are treated as the mod's doctor.
            if (id != "opioidmod_doc" && id != "opioidmod_doctor") return true;   // not ours, the game decides
            Log.Msg(__instance.FullName + " already has a phone contact, so the game's second one wasn't made.");
            // Returning false skips the game's method, so no second conversation is made.
            return false;
        }
        catch (System.Exception e)
        {
            // On an error the game just makes its contact.
            Log.Warning("Couldn't check for a second phone contact, so the game made its own: " + e.Message);
            return true;
        }
    }
}
