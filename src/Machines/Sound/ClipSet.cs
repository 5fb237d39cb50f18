using UnityEngine;

namespace OpioidMod.Machines.Sound;

// A machine's sound, as a set of the game's own clip names: either the first one found in order,
// or any one of them picked at random.
internal sealed class ClipSet
{
    public readonly string[] Names;
    public readonly bool Random;

    private ClipSet(string[] names, bool random) { Names = names; Random = random; }

    public static ClipSet One(params string[] fallbacks) => new(fallbacks, false);
    public static ClipSet Any(params string[] variants) => new(variants, true);
}

// The game's clips, by name: every AudioClip loaded, listed by name.
//
// A clip that isn't found triggers a fresh listing, but never more than once every 20 s. While
// nothing with a set's names is loaded, Pick returns null and the machine stays silent.
internal static class GameClips
{
    private const float RescanSeconds = 20f;
    private static readonly Dictionary<string, AudioClip> byName = new(StringComparer.Ordinal);
    private static readonly HashSet<string> reported = new(StringComparer.Ordinal);
    private static readonly List<AudioClip> found = new();
    private static bool logged;
    private static float nextScan = float.NegativeInfinity;

    // A fresh pick each call, when the set allows a few - so that a machine repeating its step
    // doesn't repeat the exact same step.
    public static AudioClip Pick(ClipSet set)
    {
        // At most two passes: a miss leads to one rescan and a second try.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            found.Clear();
            foreach (string name in set.Names)
            {
                if (!byName.TryGetValue(name, out AudioClip clip) || clip == null) continue;
                found.Add(clip);
                // A fallback set stops at its first loaded name, so earlier names take precedence.
                if (!set.Random) break;
            }
            // A rescan held back by the 20 s limit ends the loop, so a miss costs no more than one
            // rescan.
            if (found.Count > 0 || !Rescan()) break;
        }
        if (found.Count == 0)
        {
            // Reported once per set, by its first name.
            if (reported.Add(set.Names[0]))
                Log.Msg("Machine sounds: the game has no \"" + set.Names[0] + "\" sound loaded here, so that one is skipped.");
            return null;
        }
        AudioClip picked = found[set.Random ? UnityEngine.Random.Range(0, found.Count) : 0];
        // A clip whose audio data isn't loaded yet is loaded before being handed out; a failure
        // still returns the clip.
        try { if (picked.loadState == UnityEngine.AudioDataLoadState.Unloaded) picked.LoadAudioData(); }
        catch { }
        return picked;
    }

    private static bool Rescan()
    {
        float now = UnityEngine.Time.unscaledTime;
        if (now < nextScan) return false;
        nextScan = now + RescanSeconds;
        // The table is rebuilt from scratch, so clips unloaded since the last scan drop out.
        byName.Clear();
        try
        {
            foreach (AudioClip c in UnityEngine.Resources.FindObjectsOfTypeAll<AudioClip>())
                if (c != null && !byName.ContainsKey(c.name)) byName[c.name] = c;
        }
        catch (Exception ex) { Log.Warning("Machine sounds: couldn't list the game's sounds (" + ex.Message + ")."); }
        // The count is logged only after the first scan.
        if (!logged) { logged = true; Log.Msg($"Machine sounds: {byName.Count} game sounds found."); }
        return true;
    }
}
