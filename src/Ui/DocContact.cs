using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OpioidMod.Ui;

// Keeps Doc's full name on his conversation: on the conversation itself, its entry in the list and
// the chat header while it is open.
[HarmonyPatch(typeof(NPC), nameof(NPC.AssignConversationMessage))]
internal static partial class DocContact
{
    /// <summary>
    /// Used when Doc's FullName is null, empty or only whitespace, so no label is ever left blank.
    /// </summary>
    private const string FallbackName = "Doc Halloway";

    private static NPC? doc;
    private static MessagesApp? app;

    private static string? name;
    private static IntPtr namePtr;
    private static int rewrites;
    private static float checkIn;
    private static bool warned;
    private static bool entryLogged;

    // The name is fixed as soon as the game hands Doc his conversation.
    private static void Postfix(NPC __instance)
    {
        try
        {
            // This postfix runs for every NPC, but only the one with Doc's ID is cached and fixed;
            // other contacts keep their names.
            if (__instance != null && __instance.ID == "opioidmod_doc")
            {
                doc = __instance;
                Fix();
            }
        }
        catch (Exception e)
        {
            // Errors are caught so the game's own conversation assignment still completes. Only
            // the first one is logged.
            Warn(e);
        }
    }

    /// <summary>
    /// Opening his conversation redraws the chat header, so it is fixed there too.
    /// Hooked from <see cref="DocHeaderPatch"/>.
    /// </summary>
    internal static void ConversationOpened(MessagesApp messages, MSGConversation? conversation)
    {
        app = messages;
        var current = Doc()?.MSGConversation;
        // Two Il2Cpp wrappers for the same native object can be different managed instances, so
        // conversations are matched by native pointer.
        if (conversation != null && current != null && conversation.Pointer == current.Pointer)
        {
            Fix();
        }
    }

    // The game writes these labels again on its own, so they are re-applied every half second.
    public static void Tick()
    {
        // Unscaled time keeps the half-second cadence running while the game is paused or slowed.
        checkIn -= Time.unscaledDeltaTime;
        if (checkIn > 0f)
        {
            return;
        }
        checkIn = 0.5f;

        try
        {
            Fix();
        }
        catch (Exception e)
        {
            Warn(e);
        }
    }

    private static void Fix()
    {
        var npc = Doc();
        var conversation = npc?.MSGConversation;
        if (npc == null || conversation == null)
        {
            return;
        }

        // Whatever reads a name must never be handed an empty string.
        var want = npc.FullName;
        if (string.IsNullOrWhiteSpace(want))
        {
            want = FallbackName;
        }

        SetName(conversation, want);
        RelabelEntry(conversation, want);
        SetHeader(conversation, want);
    }

    // Looked up by his ID in the NPC registry and cached while the object is alive.
    private static NPC? Doc()
    {
        // WasCollected is set once the native object is gone. A stale wrapper is then dropped and
        // the registry is searched again.
        if (doc != null && !doc.WasCollected)
        {
            return doc;
        }

        // This is cleared first, so a search that finds nothing returns null rather than the dead
        // wrapper.
        doc = null;
        var npcs = NPCManager.NPCRegistry;
        if (npcs == null)
        {
            return null;
        }

        for (var i = 0; i < npcs.Count; i++)
        {
            var npc = npcs[i];
            if (npc != null && npc.ID == "opioidmod_doc")
            {
                doc = npc;
                break;
            }
        }

        return doc;
    }

    // Only the labels whose object is named like "name" are overwritten; his preview line is left alone.
    private static void RelabelEntry(MSGConversation conversation, string want)
    {
        var entry = conversation.entry;
        if (entry == null)
        {
            return;
        }

        var preview = conversation.entryPreviewText;
        // Passing true includes inactive children, so labels that are hidden right now are
        // relabelled too.
        var texts = entry.GetComponentsInChildren<Text>(true);

        foreach (var text in texts)
        {
            // The preview label is skipped even when its object name contains "name", so the last
            // message's text is never overwritten.
            if (preview != null && text.Pointer == preview.Pointer)
            {
                continue;
            }

            // This is a case-insensitive substring match, so "Name" and "NameText" both count. A
            // label that already reads right is not written again.
            if (text.gameObject.name.IndexOf("name", StringComparison.OrdinalIgnoreCase) >= 0 && text.text != want)
            {
                text.text = want;
            }
        }

        // Logged once, so the entry's labels can be checked.
        if (!entryLogged)
        {
            entryLogged = true;

            var labels = new System.Text.StringBuilder();
            foreach (var text in texts)
            {
                labels.Append($" {text.gameObject.name}=\"{text.text}\"");
            }

            Log.Msg($"Doc's conversation list entry labels:{labels}");
        }
    }

    // The chat header belongs to whichever conversation is open, so it is only touched while this
    // one is the open one.
    private static void SetHeader(MSGConversation conversation, string want)
    {
        if (app == null || app.WasCollected)
        {
            return;
        }

        var current = app.currentConversation;
        var header = app.dialoguePageNameText;
        if (current != null && header != null && current.Pointer == conversation.Pointer && header.text != want)
        {
            header.text = want;
        }
    }

    private static void Warn(Exception e)
    {
        // Tick would otherwise repeat the same warning every half second, so only the first
        // failure is logged.
        if (!warned)
        {
            warned = true;
            Log.Warning("Doc's contact name: " + e.Message);
        }
    }

    private static int nameOffset = -1;

    /// <summary>
    /// Writes the name into the conversation's own contactName field, the name the game gives his
    /// entry and header. The native string made for a name is kept, so putting the name back after
    /// the game has written its own makes no new string each time.
    /// </summary>
    private static void SetName(MSGConversation conversation, string want)
    {
        var current = conversation.contactName;
        if (current == want)
        {
            return;
        }

        // The field's place in the native object is looked up once.
        if (nameOffset < 0)
        {
            var field = IL2CPP.GetIl2CppField(Il2CppClassPointerStore<MSGConversation>.NativeClassPtr, "contactName");
            if (field == IntPtr.Zero)
            {
                throw new InvalidOperationException("the game's conversation has no contactName field");
            }

            nameOffset = (int)IL2CPP.il2cpp_field_get_offset(field);
        }

        // A new name gets its native string. The handle keeps that string alive after the game
        // has replaced it in the field, so it can be written back.
        if (name != want || namePtr == IntPtr.Zero)
        {
            namePtr = IL2CPP.ManagedStringToIl2Cpp(want);
            IL2CPP.il2cpp_gchandle_new(namePtr, false);
            name = want;
        }

        // Written through the collector's write barrier, as the game's own field writes are.
        IL2CPP.il2cpp_gc_wbarrier_set_field(conversation.Pointer, conversation.Pointer + nameOffset, namePtr);
        rewrites++;

        // The first write and the first time the game renamed him back are logged.
        if (rewrites == 1)
        {
            Log.Msg($"Doc's conversation is named \"{want}\" (it was \"{current}\").");
        }
        else if (rewrites == 2)
        {
            Log.Msg($"Doc's conversation was named \"{current}\" again, so \"{want}\" is put back whenever that happens.");
        }
    }
}

[HarmonyPatch(typeof(MessagesApp), nameof(MessagesApp.SetCurrentConversation))]
internal static class DocHeaderPatch
{
    private static void Postfix(MessagesApp __instance, MSGConversation conversation)
    {
        try
        {
            // Errors are dropped so the game's conversation switch always finishes.
            DocContact.ConversationOpened(__instance, conversation);
        }
        catch
        {
        }
    }
}
