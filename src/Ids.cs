/*
 * Keeps the mod's string identifiers as compile-time constants, grouped into item ids, machine
 * ids, a registry product kind, drug and recipe registry keys, effect ids, NPC ids and template
 * item ids. Two formats exist side by side: ids built from "opioidmod_" plus a lowercase name, and
 * registry keys built from "opioidmod:" plus a lowercase name. Template ids are the only ones with
 * no mod prefix. Because the members are const, each use is compiled with the literal text, so
 * changing a value changes the identifier at every use.
 */
namespace OpioidMod;

/// <summary>
/// Static and made only of constants, so it is never instantiated and holds no state.
/// </summary>
internal static class Ids
{
    // Items
    public const string PoppyPods       = "opioidmod_poppypods";
    /// <summary>
    /// Item ids join "opioidmod_" to the lowercased name with no separator, for example
    /// BotanicalExtract becomes "opioidmod_botanicalextract".
    /// </summary>
    public const string DreamSyrup      = "opioidmod_dreamsyrup";
    public const string HollowSalts     = "opioidmod_hollowsalts";
    public const string OpiumPoppy      = "opioidmod_opiumpoppy";
    public const string PoppySeed       = "opioidmod_poppyseed";
    public const string BotanicalExtract= "opioidmod_botanicalextract";
    public const string PharmaBase      = "opioidmod_pharmabase";
    public const string TabletFiller    = "opioidmod_tabletfiller";
    public const string Acetaminophen   = "opioidmod_acetaminophen";
    public const string SyntheticFeedstock = "opioidmod_syntheticfeedstock";
    public const string SyntheticAgent  = "opioidmod_syntheticagent";
    public const string RefinedBatch    = "opioidmod_refinedbatch";
    public const string TabletBlend     = "opioidmod_tabletblend";
    public const string Narcan          = "opioidmod_narcan";

    /// <summary>
    /// Variant ids add a suffix to their base id, for example "_low" or "_high" on
    /// "opioidmod_pharmabase", so the base id is a leading prefix of its variants and only an exact
    /// match tells them apart.
    /// </summary>
    public const string PharmaBaseLow         = "opioidmod_pharmabase_low";
    public const string PharmaBaseHigh        = "opioidmod_pharmabase_high";
    public const string SyntheticFeedstockLow = "opioidmod_syntheticfeedstock_low";
    public const string SyntheticFeedstockHigh= "opioidmod_syntheticfeedstock_high";
    public const string PurifyingAgent        = "opioidmod_purifyingagent";
    public const string BotanicalProcessor    = "opioidmod_botanicalprocessor";
    public const string FinishingStation      = "opioidmod_finishingstation";

    // Machines
    public const string IndustrialRefinery = "opioidmod_industrialrefinery";
    public const string PharmaMixer        = "opioidmod_pharmamixer";
    /// <summary>
    /// The three press ids differ only in their final digit, which matches the digit ending
    /// PressRecipe1 to PressRecipe3.
    /// </summary>
    public const string TabletPress1       = "opioidmod_tabletpress1";
    public const string TabletPress2       = "opioidmod_tabletpress2";
    public const string TabletPress3       = "opioidmod_tabletpress3";
    public const string CombinationMachine = "opioidmod_combinationmachine";
    public const string IndustrialLab      = "opioidmod_industriallab";

    // Registry product kind
    public const string ProductKind        = "opioidmod:opioid";

    // Registry keys for drug items
    public const string Morphine       = "opioidmod:morphine";
    /// <summary>
    /// Drug keys share the "opioidmod:" form of ProductKind and follow the same order as the six
    /// DrugLook members.
    /// </summary>
    public const string Heroin         = "opioidmod:heroin";
    public const string Oxycodone      = "opioidmod:oxycodone";
    public const string Percocet       = "opioidmod:percocet";
    public const string Fentanyl       = "opioidmod:fentanyl";
    public const string LacedHeroin    = "opioidmod:lacedheroin";

    // Registry keys for recipes
    public const string ExtractRecipe         = "opioidmod:extract-processor";
    /// <summary>
    /// Most recipe keys read "opioidmod:" plus output, a hyphen and the station, for example
    /// "opioidmod:heroin-finishing" or "opioidmod:fentanyl-lab".
    /// </summary>
    public const string FinishMorphineRecipe  = "opioidmod:morphine-finishing";
    public const string RefineRecipe          = "opioidmod:refined-refinery";
    public const string FinishHeroinRecipe    = "opioidmod:heroin-finishing";
    public const string BlendRecipe           = "opioidmod:blend-mixer";
    public const string PressRecipe1          = "opioidmod:oxy-press1";
    public const string PressRecipe2          = "opioidmod:oxy-press2";
    public const string PressRecipe3          = "opioidmod:oxy-press3";
    public const string PercocetBatchRecipe   = "opioidmod:percocet-combination";
    public const string LaceRecipe            = "opioidmod:lacedheroin-combination";
    public const string FentanylRecipe        = "opioidmod:fentanyl-lab";
    /// <summary>
    /// There is one purify key for each of the six drug keys, each built as "opioidmod:purify-"
    /// plus the drug name.
    /// </summary>
    public const string PurifyMorphineRecipe   = "opioidmod:purify-morphine";
    public const string PurifyHeroinRecipe     = "opioidmod:purify-heroin";
    public const string PurifyOxycodoneRecipe  = "opioidmod:purify-oxycodone";
    public const string PurifyPercocetRecipe   = "opioidmod:purify-percocet";
    public const string PurifyFentanylRecipe   = "opioidmod:purify-fentanyl";
    public const string PurifyLacedHeroinRecipe= "opioidmod:purify-lacedheroin";
    /// <summary>
    /// These two keys end in "-basic", unlike the finishing keys for the same drugs.
    /// </summary>
    public const string MorphineRecipe = "opioidmod:morphine-basic";
    public const string HeroinRecipe   = "opioidmod:heroin-basic";

    // Effect ids
    public const string FxWarmEuphoria        = "opioidmod_fx_warmeuphoria";
    /// <summary>
    /// Each effect id is "opioidmod_fx_" plus the lowercased Fx member name, for example
    /// Fx.RespiratoryDepression pairs with "opioidmod_fx_respiratorydepression"; there are thirty,
    /// in the same order as Fx.
    /// </summary>
    public const string FxCarefree            = "opioidmod_fx_carefree";
    public const string FxPainkiller          = "opioidmod_fx_painkiller";
    public const string FxHeavyLimbs          = "opioidmod_fx_heavylimbs";
    public const string FxCloudedJudgment     = "opioidmod_fx_cloudedjudgment";
    public const string FxItchySkin           = "opioidmod_fx_itchyskin";
    public const string FxComfortZone         = "opioidmod_fx_comfortzone";
    public const string FxDreamy              = "opioidmod_fx_dreamy";
    public const string FxDelayedReflexes     = "opioidmod_fx_delayedreflexes";
    public const string FxDrowsy              = "opioidmod_fx_drowsy";
    public const string FxNauseated           = "opioidmod_fx_nauseated";
    public const string FxFalseSecurity       = "opioidmod_fx_falsesecurity";
    public const string FxNumbed              = "opioidmod_fx_numbed";
    public const string FxWeightlessMind      = "opioidmod_fx_weightlessmind";
    public const string FxSlowMotion          = "opioidmod_fx_slowmotion";
    public const string FxPinpointPupils      = "opioidmod_fx_pinpointpupils";
    public const string FxBodyHeaviness       = "opioidmod_fx_bodyheaviness";
    public const string FxNoddingOff          = "opioidmod_fx_noddingoff";
    public const string FxRush                = "opioidmod_fx_rush";
    public const string FxBlissful            = "opioidmod_fx_blissful";
    public const string FxNodding             = "opioidmod_fx_nodding";
    public const string FxRubberLegs          = "opioidmod_fx_rubberlegs";
    public const string FxTunnelVision        = "opioidmod_fx_tunnelvision";
    public const string FxWithdrawal          = "opioidmod_fx_withdrawal";
    public const string FxDeepSedation        = "opioidmod_fx_deepsedation";
    public const string FxRespiratoryDepression = "opioidmod_fx_respiratorydepression";
    public const string FxBlackout            = "opioidmod_fx_blackout";
    public const string FxUnresponsive        = "opioidmod_fx_unresponsive";
    public const string FxBlueTint            = "opioidmod_fx_bluetint";
    public const string FxOverdose            = "opioidmod_fx_overdose";

    // NPC ids
    public const string Doc    = "opioidmod_doc";
    /// <summary>
    /// "opioidmod_doc" is a leading prefix of "opioidmod_doctor", so a starts-with test on the Doc
    /// id would match both NPC ids.
    /// </summary>
    public const string Doctor = "opioidmod_doctor";

    // Template item ids
    public const string TemplatePowderProduct = "cocaine";
    /// <summary>
    /// Template ids are bare lowercase names with no "opioidmod" prefix, unlike every other
    /// constant in this class.
    /// </summary>
    public const string TemplatePodIngredient = "pseudo";
    public const string TemplateLiquidIngredient = "acid";
    public const string TemplateSaltIngredient = "phosphorus";
    public const string TemplateSeed = "cocaseed";
    public const string TemplateStation = "chemistrystation";
    public const string TemplateConsumable = "cuke";
}
