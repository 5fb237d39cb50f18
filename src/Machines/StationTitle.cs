using System;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;

namespace OpioidMod.Machines;

// The station screen's heading: a machine shows its own name there instead of the chemistry
// station's, and a vanilla station gets the game's title back.
internal static class StationTitle
{
    private const string TitlePath = "Container/Top/Title";
    private static string gameTitle;       // the heading as the game first showed it
    private static bool warned, logged;

    public static void Apply(ChemistryStationInterface ui)
    {
        TextMeshProUGUI title = Find(ui);
        if (title == null) return;
        // The first heading seen is kept as the game's title; when that first screen already shows
        // a machine's name, that name becomes the restore value.
        gameTitle ??= title.text;

        var station = ui.ChemistryStation;
        if (station != null && Machines.TryGetType(station, out MachineType type))
        {
            string wanted = Styled(type.Name, gameTitle);
            // Written only on change, so the text isn't reset every update.
            if (title.text != wanted) title.text = wanted;
            if (!logged) { logged = true; Log.Msg($"Station screen: the title shows the machine's name (\"{wanted}\") instead of \"{gameTitle}\"."); }
        }
        else if (gameTitle != null && Machines.IsMachineName(title.text))
        {
            // A station that isn't one of ours, with a machine's name still in the heading.
            title.text = gameTitle;
        }
    }

    // The heading: Container/Top/Title, found by path, else by its words.
    private static TextMeshProUGUI Find(ChemistryStationInterface ui)
    {
        var found = ui.transform.Find(TitlePath);
        TextMeshProUGUI title = found != null ? found.GetComponent<TextMeshProUGUI>() : null;
        if (title == null)
        {
            foreach (TextMeshProUGUI label in ui.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                string text = label.text ?? string.Empty;
                // The fallback takes a label reading "Chemistry Station" or already showing a
                // machine's name, whichever comes first.
                if (text.Trim().Equals("Chemistry Station", StringComparison.OrdinalIgnoreCase) || Machines.IsMachineName(text))
                { title = label; break; }
            }
        }
        // The warning is given once, though the search runs again on every call.
        if (title == null && !warned)
        {
            warned = true;
            Log.Warning("Station screen: couldn't find its title (" + TitlePath + "); machines will still say \"Chemistry Station\" there.");
        }
        return title;
    }

    // Upper-case the name when the game's own title is upper-case.
    private static string Styled(string name, string like) =>
        like != null && like.Length > 0 && like == like.ToUpperInvariant() ? name.ToUpperInvariant() : name;
}
