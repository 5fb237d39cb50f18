using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Items;
using UnityEngine;

namespace OpioidMod.Ui;

// The game's list of drug types has no entry for this mod's type, so one is added with a name and a
// colour before an item's info is drawn.
[HarmonyPatch(typeof(ProductItemInfoContent), nameof(ProductItemInfoContent.Initialize), new[] { typeof(ItemDefinition) })]
internal static class ItemTooltipFix
{
    private const string TypeName = "Opioid";

    private static readonly Color TypeColor = new(0.66f, 0.56f, 0.9f);

    // A singleton lives for the whole session, so its pointer identifies the PropertyUtility this has
    // already been done for.
    private static nint done;
    private static bool warned;

    // Runs as a prefix so the type's entry exists before Initialize reads the list.
    private static void Prefix() => EnsureDrugTypeName();

    public static void EnsureDrugTypeName()
    {
        try
        {
            var utility = Singleton<PropertyUtility>.Instance;
            // A new PropertyUtility instance has a different pointer, so the check runs again for
            // it.
            if (utility == null || utility.Pointer == done)
            {
                return;
            }

            var datas = utility.DrugTypeDatas;
            if (datas == null)
            {
                return;
            }

            // Already in the list, whoever added it.
            var ours = OpioidMod.Systems.CustomerAffinity.OurType;
            // An existing entry for the type, added by the game or other code, is left as it is
            // and never duplicated.
            for (var i = 0; i < datas.Count; i++)
            {
                var data = datas[i];
                if (data != null && data.DrugType == ours)
                {
                    done = utility.Pointer;
                    return;
                }
            }

            // The entry is added once, and done is set straight after so later tooltips skip the
            // scan.
            datas.Add(new PropertyUtility.DrugTypeData { DrugType = ours, Name = TypeName, Color = TypeColor });
            done = utility.Pointer;
            Log.Msg($"Tooltips: gave the game a name for the {ours} drug type (\"{TypeName}\"), so our drugs' effects are listed.");
        }
        catch (Exception e)
        {
            if (!warned)
            {
                warned = true;
                Log.Warning("Tooltips: couldn't name our drug type, so effects may show as \"Property\": " + e.Message);
            }
        }
    }
}
