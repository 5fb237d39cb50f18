/*
 * Runs customer overdoses on the host and shows the host's overdoses to guests.
 * Patch_CustomerConsume calls Roll on the server after an opioid dose; Roll knocks the NPC out and
 * records a Case. Tick keeps each case down until its window ends, then applies the penalty. Once
 * Loaded is called, ShareTick passes the local cases to OverdoseNet on the host, or reads alerts
 * and Narcan answers on a guest. TryRevive revives directly on the host and sends a request on a
 * guest, which GuestTick later settles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using OpioidMod.Effects;
using S1 = Il2CppScheduleOne;
using UnityEngine;

namespace OpioidMod.Systems;

internal static class Overdoses
{
    /// <summary>
    /// Started uses Time.time, so the window runs on scaled game time, unlike OverdoseNet's
    /// unscaled timers.
    /// </summary>
    private sealed class Case
    {
        public NPC Npc = null!;
        public string Name = string.Empty;
        public string Product = string.Empty;
        public float Started;
    }

    private static readonly List<Case> cases = new();
    private static float messageCooldown;
    /// <summary>
    /// A reused list handed to HostTick on each tick.
    /// </summary>
    private static readonly List<NPC> shared = new();
    /// <summary>
    /// Stays false until Loaded and is set back to false by Reset; ShareTick does nothing in the
    /// meantime.
    /// </summary>
    private static bool shareActive;

    public static bool Any => cases.Count > 0;

    /// <summary>
    /// Guests never fill cases, because Roll is reached only on the server, so on a guest this
    /// falls through to the remote check.
    /// </summary>
    public static bool IsOverdosing(NPC npc)
    {
        if (npc == null)
        {
            return false;
        }

        if (cases.Count == 0)
        {
            return OverdoseNet.IsRemoteCase(npc);
        }

        var pointer = npc.Pointer;
        foreach (var c in cases)
        {
            // The framework can hand back a different managed wrapper for the same native NPC.
            if (c.Npc != null && c.Npc.Pointer == pointer)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Skips NPCs that are missing, dead or knocked out, and any NPC already overdosing, matched by
    /// native pointer.
    /// </summary>
    public static void Roll(Customer customer, string productId, string productName, float toleranceBeforeDose)
    {
        if (!Cfg.Overdoses.Value)
        {
            return;
        }

        var npc = customer.NPC;
        if (npc == null || npc.Health == null || npc.Health.IsDead || npc.Health.IsKnockedOut
            || cases.Any(c => c.Npc.Pointer == npc.Pointer))
        {
            return;
        }

        float chance = OverdoseRules.Chance(
            Opioids.Risk(productId), toleranceBeforeDose, Cfg.Tolerance.Value);
        // Random.value lies in [0, 1], so a chance of 0.125 overdoses about one dose in eight; a
        // chance of 0 never does.
        if (chance <= 0f || UnityEngine.Random.value >= chance)
        {
            return;
        }

        // Only a dose that actually overdosed someone counts as a bad experience.
        OpioidPreference.BadExperience(customer);
        npc.Health.KnockOut();
        var overdose = new Case
        {
            Npc = npc,
            Name = npc.FullName,
            Product = productName,
            Started = Time.time,
        };
        cases.Add(overdose);
        NpcEffects.Track(npc);

        // For example, a 120-second window shows "within 120s".
        int seconds = Mathf.RoundToInt(Window);
        Say("Overdose!", $"{overdose.Name} collapsed on {productName}. Get Narcan to them within {seconds}s.", 9f);
        Log.Msg($"{overdose.Name} overdosed on {productName} (risk {chance:P0}).");
    }

    private static float Window => Cfg.Number("OverdoseWindowSeconds", 120f, 10f, 1800f);

    public static void Tick()
    {
        messageCooldown -= Time.deltaTime;

        ShareTick();

        if (cases.Count == 0)
        {
            return;
        }

        // The loop runs backwards so that RemoveAt does not skip the next case.
        for (int i = cases.Count - 1; i >= 0; i--)
        {
            var c = cases[i];
            try
            {
                // A case whose NPC died or vanished is dropped with no relationship penalty.
                if (c.Npc == null || c.Npc.WasCollected || c.Npc.Health == null || c.Npc.Health.IsDead)
                {
                    cases.RemoveAt(i);
                    continue;
                }

                float age = Time.time - c.Started;
                if (age < Window)
                {
                    // Knocks the NPC out again if anything woke them before the window ended.
                    if (!c.Npc.Health.IsKnockedOut)
                    {
                        c.Npc.Health.KnockOut();
                    }

                    continue;
                }

                // The case is removed before Unrevived, so a throw there goes to the catch, which
                // would remove again at the same index.
                cases.RemoveAt(i);
                Unrevived(c);
            }
            catch (Exception e)
            {
                Log.Warning("Overdose tracking: " + e.Message);
                cases.RemoveAt(i);
            }
        }
    }

    public static void Loaded()
    {
        shareActive = true;
    }

    private static void ShareTick()
    {
        if (!shareActive)
        {
            return;
        }

        // The host publishes every local case. A guest has no local cases and reads the host's
        // instead.
        if (OverdoseNet.IsHost)
        {
            shared.Clear();
            foreach (var c in cases)
            {
                if (c.Npc != null)
                {
                    shared.Add(c.Npc);
                }
            }

            OverdoseNet.HostTick(shared, ReviveForGuest);
            return;
        }

        var answer = OverdoseNet.GuestTick(GuestSeesOverdose, out NPC? answeredFor);

        // A Narcan dose is spent only after the host confirms the revive.
        if (answer == OverdoseNet.Answer.Revived)
        {
            Narcan.UseOne();
            Say("Revived!", "You brought " + NameOf(answeredFor) + " back. They won't forget it.", 0f);
            Log.Msg(NameOf(answeredFor) + " was revived with your Narcan (the host confirmed it).");
        }
        else if (answer == OverdoseNet.Answer.Failed)
        {
            Say("Narcan", "it didn't reach them in time. Your dose wasn't used.", 4f);
            Log.Msg("Narcan on " + NameOf(answeredFor) + ": the host's game says nobody there needed it any more.");
        }
        else if (answer == OverdoseNet.Answer.NotHeard)
        {
            Say("Narcan", "the host's game didn't get it. They need Opioid Mod 1.0.0 or newer. Your dose wasn't used.", 6f);
            Log.Warning($"Narcan on {NameOf(answeredFor)}: no answer, and the host's game never passed the request on. The host needs Opioid Mod 1.0.0 or newer.");
        }
    }

    private static string NameOf(S1.NPCs.NPC? npc)
    {
        try { return npc != null ? npc.FullName : "them"; }
        catch { return "them"; }
    }

    private static void GuestSeesOverdose(S1.NPCs.NPC npc)
    {
        if (npc != null)
        {
            try { NpcEffects.Track(npc); } catch { }
        }

        Say("Overdose!", NameOf(npc) + " collapsed. Get Narcan to them.", 9f);
        Log.Msg("The host reports an overdose: " + NameOf(npc) + ".");
    }

    /// <summary>
    /// Called by HostTick for a guest's request. It finds the case by native pointer and gives the
    /// same reward as a local revive.
    /// </summary>
    private static bool ReviveForGuest(S1.NPCs.NPC npc)
    {
        Case? found = null;
        foreach (var c in cases)
        {
            if (c.Npc != null && c.Npc.Pointer == npc.Pointer)
            {
                found = c;
                break;
            }
        }

        if (found == null || found.Npc.Health == null || found.Npc.Health.IsDead)
        {
            return false;
        }

        cases.Remove(found);
        found.Npc.Health.Revive();
        ChangeRelationship(found.Npc, 0.4f);

        try { NarcanSounds.Revive(found.Npc); } catch { }

        Say("Revived!", "Another player brought " + found.Name + " back with Narcan.", 0f);
        Log.Msg(found.Name + " was revived with another player's Narcan.");
        return true;
    }

    /// <summary>
    /// On the host it picks the nearest case within reach. Beyond 1.2 m the horizontal direction
    /// must be within about 72 degrees of facing (dot at least 0.3). It returns true with the
    /// revived NPC; on a guest it always returns false.
    /// </summary>
    public static bool TryRevive(Vector3 eye, Vector3 forward, float reach, out S1.NPCs.NPC? revived)
    {
        revived = null;

        if (!OverdoseNet.IsHost)
        {
            return TryReviveAsGuest(eye, forward, reach);
        }

        Case? target = null;
        float bestDistance = reach;

        foreach (var c in cases)
        {
            if (c.Npc == null || c.Npc.WasCollected)
            {
                continue;
            }

            Vector3 offset = NearestPoint(c.Npc, eye) - eye;
            float distance = offset.magnitude;
            if (distance > bestDistance)
            {
                continue;
            }

            // At arm's length the facing test is too fiddly to be useful.
            if (distance > 1.2f)
            {
                var toNpc = new Vector3(offset.x, 0f, offset.z).normalized;
                var flatForward = new Vector3(forward.x, 0f, forward.z).normalized;
                if (Vector3.Dot(toNpc, flatForward) < 0.3f)
                {
                    continue;
                }
            }

            target = c;
            bestDistance = distance;
        }

        if (target == null)
        {
            // The hint appears at most once every 3 seconds.
            if (messageCooldown <= 0f)
            {
                messageCooldown = 3f;
                Say("Narcan", cases.Count > 0 ? "get right next to the person who's overdosing." : "nobody nearby needs it.", 3f);
            }

            return false;
        }

        // The case is removed first, so Tick can no longer time it out.
        cases.Remove(target);
        revived = target.Npc;
        target.Npc.Health.Revive();

        ChangeRelationship(target.Npc, 0.4f);

        Say("Revived!", "You brought " + target.Name + " back. They won't forget it.", 0f);
        Log.Msg(target.Name + " was revived with Narcan.");
        return true;
    }

    /// <summary>
    /// Uses the same distance and facing test on the host's published cases. It always returns
    /// false, since the result arrives later through GuestTick.
    /// </summary>
    private static bool TryReviveAsGuest(Vector3 eye, Vector3 forward, float reach)
    {
        if (OverdoseNet.Waiting)
        {
            // A request is already out.
            return false;
        }

        S1.NPCs.NPC? target = null;
        float bestDistance = reach;

        // Only someone we can show is someone the host can find.
        foreach (var npc in OverdoseNet.RemoteCases())
        {
            Vector3 offset = NearestPoint(npc, eye) - eye;
            float distance = offset.magnitude;
            if (distance > bestDistance)
            {
                continue;
            }

            if (distance > 1.2f)
            {
                var toNpc = new Vector3(offset.x, 0f, offset.z).normalized;
                var flatForward = new Vector3(forward.x, 0f, forward.z).normalized;
                if (Vector3.Dot(toNpc, flatForward) < 0.3f)
                {
                    continue;
                }
            }

            target = npc;
            bestDistance = distance;
        }

        if (target == null)
        {
            if (messageCooldown <= 0f)
            {
                messageCooldown = 3f;
                Say("Narcan", OverdoseNet.AnyRemote
                    ? "get right next to the person who's overdosing."
                    : "nobody nearby needs it.", 3f);
            }

            return false;
        }

        // Spend it only once it's accepted.
        if (!OverdoseNet.Request(target))
        {
            return false;
        }

        try { NarcanSounds.Revive(target); } catch { }

        Log.Msg("Used Narcan on " + NameOf(target) + "; waiting for the host.");

        // GuestTick reports the outcome once the host answers.
        return false;
    }

    /// <summary>
    /// Uses whichever is nearest to the eye: the root position, the avatar centre or the hip bone.
    /// This lets a body lying away from its root still be reached.
    /// </summary>
    private static Vector3 NearestPoint(NPC npc, Vector3 eye)
    {
        Vector3 best = npc.transform.position;
        float bestSq = (best - eye).sqrMagnitude;

        S1.AvatarFramework.Avatar? avatar = null;
        try { avatar = npc.Avatar; } catch { }
        if (avatar == null)
        {
            return best;
        }

        try { Closer(avatar.CenterPoint, eye, ref best, ref bestSq); } catch { }
        try
        {
            var hip = avatar.HipBone;
            if (hip != null)
            {
                Closer(hip.position, eye, ref best, ref bestSq);
            }
        }
        catch { }

        return best;
    }

    private static void Closer(Vector3 point, Vector3 eye, ref Vector3 best, ref float bestSq)
    {
        float sq = (point - eye).sqrMagnitude;
        // Zero vectors are skipped as unset points.
        if (sq < bestSq && point != Vector3.zero)
        {
            best = point;
            bestSq = sq;
        }
    }

    /// <summary>
    /// The NPC loses relationship, then either dies or revives, depending on the OverdoseDeaths
    /// setting.
    /// </summary>
    private static void Unrevived(Case overdose)
    {
        ChangeRelationship(overdose.Npc, -0.75f);

        if (Cfg.OverdoseDeaths.Value)
        {
            overdose.Npc.Health.Die();
            Say("Too late:", overdose.Name + " didn't make it. They'll be gone for a few days.");
            Log.Msg(overdose.Name + " died of an overdose.");
        }
        else
        {
            overdose.Npc.Health.Revive();
            Say("", overdose.Name + " came round on their own. They're not happy with you.");
        }
    }

    /// <summary>
    /// Looks the NPC up by ID in S1API's list; if none matches, nothing changes.
    /// </summary>
    private static void ChangeRelationship(NPC npc, float delta)
    {
        try
        {
            var entry = S1API.Entities.NPC.All.FirstOrDefault(n => n.ID == npc.ID);
            entry?.Relationship.Add(delta, true);
        }
        catch (Exception e)
        {
            Log.Warning("Couldn't change " + npc.FullName + "'s relationship: " + e.Message);
        }
    }

    private static void Say(string title, string text, float seconds = 0f)
    {
        ScreenText.Show(title, text, seconds);
    }

    /// <summary>
    /// The icon is optional, and nothing is shown when the notifications manager does not exist.
    /// </summary>
    internal static void Notify(string title, string text, string? iconItemId)
    {
        try
        {
            S1.Core.Items.Framework.BaseItemDefinition? item = null;
            if (iconItemId != null)
            {
                item = S1.Registry.GetItem(iconItemId);
            }

            UnityEngine.Sprite? icon = item?.Icon;

            if (S1.DevUtilities.Singleton<S1.UI.NotificationsManager>.InstanceExists)
            {
                S1.DevUtilities.Singleton<S1.UI.NotificationsManager>.Instance
                 .SendNotification(title, text, icon, 6f, true);
            }
        }
        catch (Exception e)
        {
            Log.Warning("Notification failed: " + e.Message);
        }
    }

    /// <summary>
    /// Stops sharing before clearing, so ShareTick does not run on half-cleared state.
    /// </summary>
    public static void Reset()
    {
        shareActive = false;
        OverdoseNet.Reset();
        cases.Clear();
        ScreenText.Reset();
    }
}

/// <summary>
/// Rolls only for items with the opioidmod: prefix, only on the server, and only when
/// Tolerance.Observe accepts the dose.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(S1.Economy.Customer), nameof(S1.Economy.Customer.ConsumeProduct))]
internal static class Patch_CustomerConsume
{
    private static void Postfix(S1.Economy.Customer __instance, S1.ItemFramework.ItemInstance item)
    {
        try
        {
            var id = item?.ID;
            if (id == null || !id.StartsWith("opioidmod:", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Every tolerance rule is judged from the host's copy of this customer.
            if (!Il2CppFishNet.InstanceFinder.IsServer)
            {
                return;
            }

            if (!Systems.Tolerance.Observe(__instance, id, out float toleranceBeforeDose))
            {
                return;
            }

            Overdoses.Roll(__instance, id, item.Name, toleranceBeforeDose);
        }
        catch (Exception e)
        {
            Log.Warning("Customer dose: " + e.Message);
        }
    }
}
