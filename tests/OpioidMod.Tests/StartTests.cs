/*
 * Checks, through the shared fixture, that the mod's startup log reports each piece of registered
 * content with no update failures or errors, and that Harmony patched at least one method. It then
 * saves, reloads the same save, runs ten frames, and checks the captured output for four saved and
 * four restored customer opioid preferences.
 */
using Il2CppScheduleOne.Persistence;
using MelonLoader;
using Xunit;

namespace OpioidMod.Tests;

/// <summary>The start: loader, save load with registration, frames, save, and a second load that restores.</summary>
[Collection("Mod")]
public sealed class StartTests
{
    private readonly ModFixture mod;

    /// <summary>
    /// xUnit supplies this fixture because the class belongs to the "Mod" collection.
    /// </summary>
    public StartTests(ModFixture mod) => this.mod = mod;

    [Fact]
    public void TheModStartsRegistersItsContentSavesAndRestores()
    {
        string log = mod.StartLog;
        Assert.Contains("Opioid Mod 1.0.0 loaded:", log);
        Assert.Contains("Registered ingredient Opium Poppy (opioidmod_opiumpoppy).", log);
        Assert.Contains("Registered morphine, heroin, oxycodone, percocet, fentanyl and laced heroin", log);
        Assert.Contains("Registered 19 recipes:", log);
        Assert.Contains("Registered machine Industrial Laboratory (opioidmod_industriallab).", log);
        Assert.Contains("Registered Narcan (opioidmod_narcan).", log);
        Assert.Contains("Registered Opium Poppy Seeds (opioidmod_poppyseed).", log);
        Assert.Contains("Registered 30 custom opioid effects.", log);
        // The expected code comes from Cfg.MultiplayerCode(), so this line follows the current
        // settings.
        Assert.Contains($"Multiplayer: you're the host. Opioid Mod 1.0.0, settings code {Cfg.MultiplayerCode()}.", log);
        Assert.DoesNotContain("Update failed", log);
        Assert.DoesNotContain("[ERROR]", log);
        Assert.NotEmpty(Loader.Mod.HarmonyInstance.GetPatchedMethods());

        // The checks below read what Capture returns for this block, not StartLog.
        string again = ModFixture.Capture(() =>
        {
            SaveManager.SaveGame();
            LoadManager.LoadGame(mod.Save);
            Loader.RunFrames(10);
        });
        Assert.Contains("Customers: saving 4 opioid preferences", again);
        // The restored count must equal the saved count, so the round trip loses no preference.
        Assert.Contains("Customers: restored 4 of 4 saved opioid preferences", again);
        Assert.DoesNotContain("Update failed", again);
    }
}
