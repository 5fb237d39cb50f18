using System;

namespace OpioidMod.Systems;

internal static class Opioids
{
    /// <summary>
    /// Tolerance points used for strength aiming are clamped to 2 elsewhere, so 1 + tolerance never
    /// passes this.
    /// </summary>
    public const int MaxTolerance = 3;

    // Strength 0 for anything that isn't one of our drugs.
    public static int Strength(string? productId)
    {
        // Matching is case-insensitive throughout this class.
        if (productId is null) return 0;
        if (Is(productId, "opioidmod:percocet")) return 1;
        if (Is(productId, "opioidmod:oxycodone") || Is(productId, "opioidmod:morphine")) return 2;
        if (Is(productId, "opioidmod:heroin")) return 3;
        if (Is(productId, "opioidmod:fentanyl") || Is(productId, "opioidmod:lacedheroin")) return 4;
        return 0;
    }

    // Overdose chance per dose, read from each drug's own setting (in percent) with a default by strength.
    public static float Risk(string productId)
    {
        var key = Is(productId, "opioidmod:percocet") ? "RiskPercocet" :
                  Is(productId, "opioidmod:oxycodone") ? "RiskOxycodone" :
                  Is(productId, "opioidmod:morphine") ? "RiskMorphine" :
                  Is(productId, "opioidmod:heroin") ? "RiskHeroin" :
                  Is(productId, "opioidmod:lacedheroin") ? "RiskLacedHeroin" :
                  Is(productId, "opioidmod:fentanyl") ? "RiskFentanyl" : string.Empty;
        // Non-opioid ids get no risk rather than a fallback.
        if (key.Length == 0) return 0f;
        // Defaults in percent: 0.5, 1, 4 and 20 by strength; e.g. strength 3 with no setting gives
        // 4 / 100 = 0.04 per dose.
        var defaultRisk = Strength(productId) switch { 1 => 0.5f, 2 => 1f, 3 => 4f, 4 => 20f, _ => 0f };
        return Cfg.Number(key, defaultRisk, 0f, 100f) / 100f;
    }

    // How much tolerance a dose adds, read from each drug's own setting.
    public static float ToleranceWeight(string productId)
    {
        var (key, fallback) =
            Is(productId, "opioidmod:percocet") ? ("ToleranceWeightPercocet", 0.2f) :
            Is(productId, "opioidmod:oxycodone") ? ("ToleranceWeightOxycodone", 0.25f) :
            Is(productId, "opioidmod:morphine") ? ("ToleranceWeightMorphine", 0.25f) :
            Is(productId, "opioidmod:heroin") ? ("ToleranceWeightHeroin", 0.4f) :
            Is(productId, "opioidmod:lacedheroin") ? ("ToleranceWeightLacedHeroin", 0.5f) :
            Is(productId, "opioidmod:fentanyl") ? ("ToleranceWeightFentanyl", 0.6f) : (string.Empty, 0f);
        // Settings are kept within 0 to 2 per dose.
        return key.Length == 0 ? 0f : Cfg.Number(key, fallback, 0f, 2f);
    }

    // How much dependence a dose adds, read from each drug's own setting: 3 for Percocet, 5 for
    // Oxycodone and Morphine, 8 for heroin, 10 for laced heroin and 12 for fentanyl by default.
    public static float DependenceWeight(string productId)
    {
        var (key, fallback) =
            Is(productId, "opioidmod:percocet") ? ("DependenceWeightPercocet", 3f) :
            Is(productId, "opioidmod:oxycodone") ? ("DependenceWeightOxycodone", 5f) :
            Is(productId, "opioidmod:morphine") ? ("DependenceWeightMorphine", 5f) :
            Is(productId, "opioidmod:heroin") ? ("DependenceWeightHeroin", 8f) :
            Is(productId, "opioidmod:lacedheroin") ? ("DependenceWeightLacedHeroin", 10f) :
            Is(productId, "opioidmod:fentanyl") ? ("DependenceWeightFentanyl", 12f) : (string.Empty, 0f);
        // Settings are kept within 0 to 100 per dose.
        return key.Length == 0 ? 0f : Cfg.Number(key, fallback, 0f, 100f);
    }

    private static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
