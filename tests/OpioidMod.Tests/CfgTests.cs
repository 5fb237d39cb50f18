/*
 * Edits the preferences file the way a user would, then reads the values back through Cfg's typed
 * helpers. The cases cover falling back to the given default, clamping to a range edge, parsing
 * names for ranks and relationship levels, and the multiplayer code built from the settings that
 * players must share. All tests share one fixture in the Mod collection, so each one restores the
 * defaults first.
 */
using System.Globalization;
using MelonLoader;
using Il2CppScheduleOne.NPCs.Relation;
using S1API.Leveling;
using Xunit;

namespace OpioidMod.Tests;

/// <summary>The settings rules, read through the settings file as a user edits it.</summary>
[Collection("Mod")]
public sealed class CfgTests
{
    private readonly ModFixture mod;

    public CfgTests(ModFixture mod)
    {
        this.mod = mod;
        mod.Defaults();
    }

    [Fact]
    public void FirstStartWritesTheDefaultsAndAnEditIsRead()
    {
        string text = File.ReadAllText(MelonPreferences.FilePath);
        Assert.Contains("[OpioidMod]", text);
        Assert.Contains("MorphinePrice = 90.0", text);
        Assert.Contains("HeroinLineRank = \"Bagman\"", text);

        mod.Edit("MorphinePrice", "120.0");
        Assert.Equal(120f, Cfg.MorphinePrice.Value);
        mod.Edit("PressUnits", "30");
        // Count gets the default 24 and the range 1 to 100. Since 30 lies inside that range, it is
        // returned unchanged.
        Assert.Equal(30, Cfg.Count("PressUnits", 24, 1, 100));
    }

    [Fact]
    public void NumbersOutOfRangeFallBack()
    {
        // Zero and 5000 both fall back to 110 rather than clamping. The in-range 250 is still
        // found under the lowercase name, so names are matched without case.
        mod.Edit("OxycodonePrice", "0.0");
        Assert.Equal(110f, Cfg.ItemPrice("OxycodonePrice", 110f));
        mod.Edit("OxycodonePrice", "5000.0");
        Assert.Equal(110f, Cfg.ItemPrice("OxycodonePrice", 110f));
        mod.Edit("OxycodonePrice", "250.0");
        Assert.Equal(250f, Cfg.ItemPrice("oxycodoneprice", 110f));

        // Machine prices accept 50000. Minutes of 2000 or NaN give the default 60, and an unknown
        // name gives its own default.
        mod.Edit("IndustrialLabPrice", "50000.0");
        Assert.Equal(50000f, Cfg.MachinePrice("IndustrialLabPrice", 15000f));
        mod.Edit("PressMinutes", "2000.0");
        Assert.Equal(60, Cfg.Minutes("PressMinutes", 60));
        mod.Edit("PressMinutes", "nan");
        Assert.Equal(60, Cfg.Minutes("PressMinutes", 60));
        Assert.Equal(7f, Cfg.Number("NoSuchSetting", 7f, 0f, 10f));

        // Whole, with range 1 to 1440, turns 0 into the default 120, not into the bound 1.
        mod.Edit("ProcessorMinutes", "0");
        Assert.Equal(120, Cfg.Whole(Cfg.ProcessorMinutes, 1, 1440, 120));
    }

    [Fact]
    public void PricesAndAddictivenessClamp()
    {
        // Price clamps 5000 down to 999 but replaces 0.5 with the default 90. A machine price of
        // 200000 clamps to 99999.
        mod.Edit("MorphinePrice", "5000.0");
        Assert.Equal(999f, Cfg.Price(Cfg.MorphinePrice, 90f));
        mod.Edit("MorphinePrice", "0.5");
        Assert.Equal(90f, Cfg.Price(Cfg.MorphinePrice, 90f));
        mod.Edit("BotanicalProcessorPrice", "200000.0");
        Assert.Equal(99999f, Cfg.MachinePrice(Cfg.BotanicalProcessorPrice, 1500f));

        // Out-of-range values 1.4 and -0.2 clamp to 1 and 0, but infinity gives the default 0.55.
        mod.Edit("MorphineAddictiveness", "1.4");
        Assert.Equal(1f, Cfg.Addictiveness(Cfg.MorphineAddictiveness, 0.55f));
        mod.Edit("MorphineAddictiveness", "-0.2");
        Assert.Equal(0f, Cfg.Addictiveness(Cfg.MorphineAddictiveness, 0.55f));
        mod.Edit("MorphineAddictiveness", "inf");
        Assert.Equal(0.55f, Cfg.Addictiveness(Cfg.MorphineAddictiveness, 0.55f));
    }

    [Fact]
    public void RanksAndRelationshipsParseOrFallBack()
    {
        // " shotcaller" still parses, so names are trimmed and compared without case. "General" is
        // no rank, so the default is used.
        mod.Edit("HeroinLineRank", "\" shotcaller\"");
        Assert.Equal(Rank.ShotCaller, Cfg.RankSetting("HeroinLineRank", Rank.Bagman));
        mod.Edit("HeroinLineRank", "\"General\"");
        Assert.Equal(Rank.Bagman, Cfg.RankSetting("HeroinLineRank", Rank.Bagman));
        Assert.Equal(Rank.Enforcer, Cfg.RankSetting("NoSuchRank", Rank.Enforcer));

        mod.Edit("DocUnlockRank", "\"bagman\"");
        Assert.Equal(Rank.Bagman, Cfg.UnlockRank());
        mod.Edit("DocUnlockRank", "\"nobody\"");
        Assert.Equal(Rank.Hustler, Cfg.UnlockRank());

        // Hostile and the numeric string "99" both fall back to Friendly.
        mod.Edit("DoctorUnlockRelationship", "\"loyal\"");
        Assert.Equal(ERelationshipCategory.Loyal, Cfg.DoctorUnlockLevel());
        mod.Edit("DoctorUnlockRelationship", "\"Hostile\"");
        Assert.Equal(ERelationshipCategory.Friendly, Cfg.DoctorUnlockLevel());
        mod.Edit("DoctorUnlockRelationship", "\"99\"");
        Assert.Equal(ERelationshipCategory.Friendly, Cfg.DoctorUnlockLevel());
    }

    [Fact]
    public void MultiplayerCodeFollowsOnlyTheSharedSettings()
    {
        string code = Cfg.MultiplayerCode();
        Assert.Matches("^[0-9A-F]{4}-[0-9A-F]{4}$", code);
        Assert.Equal(code, Cfg.MultiplayerCode());

        // Machine size and overdoses leave the code alone, and a price changes it. Writing "
        // heroin" after Cocaine brings back the earlier code.
        mod.Edit("MachineSize", "0.8");
        mod.Edit("Overdoses", "false");
        Assert.Equal(code, Cfg.MultiplayerCode());

        mod.Edit("MorphinePrice", "95.0");
        string priced = Cfg.MultiplayerCode();
        Assert.NotEqual(code, priced);
        mod.Edit("DrugCategory", "\"Cocaine\"");
        Assert.NotEqual(priced, Cfg.MultiplayerCode());
        mod.Edit("DrugCategory", "\" heroin\"");
        Assert.Equal(priced, Cfg.MultiplayerCode());

        // 95.5 has a fraction, so if the price were written with a German decimal comma the code
        // would differ. The culture is restored in finally.
        mod.Edit("MorphinePrice", "95.5");
        string point = Cfg.MultiplayerCode();
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal(point, Cfg.MultiplayerCode());
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
