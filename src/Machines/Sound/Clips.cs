namespace OpioidMod.Machines.Sound;

/// <summary>
/// Every named game clip the machines use, in one place.
/// </summary>
/// <remarks>
/// One list rather than each profile typing names itself: a clip used twice is the same
/// clip.
/// </remarks>
internal static class Clips
{
    // A set lists its fallbacks behind its first choice, so a better clip joins the
    // family later without changing a single call site.
    public static readonly ClipSet Button = ClipSet.One(
        "Telephone_Push_Single_Button_01",
        "washing_machine_button_01");
    /// <summary>
    /// ClipSet.One takes the first name that resolves, with the later names as fallbacks.
    /// </summary>
    public static readonly ClipSet Beep = ClipSet.One(
        "Single_Function_Beep_Office_Fax_01",
        "Microwave_Oven_Small_Single_Beep_01");
    public static readonly ClipSet Blip = ClipSet.One(
        "computer_data_blip_07",
        "computer_data_blip_02");
    /// <summary>
    /// Single-name sets have no fallback. If the name is missing, that sound is silent.
    /// </summary>
    public static readonly ClipSet Ding = ClipSet.One("Oven ding");
    public static readonly ClipSet LightOn = ClipSet.One("Light switch on");
    public static readonly ClipSet LightOff = ClipSet.One("Light switch off");

    public static readonly ClipSet MotorStart = ClipSet.One(
        "Electric motor start",
        "1915_Antique_Washing_Machine START");
    /// <summary>
    /// The game's motor loop comes first. The washing machine loop is a last resort.
    /// </summary>
    public static readonly ClipSet MotorLoop = ClipSet.One(
        "Electric motor loop",
        "motor-loop-3-83478",
        "1915_Antique_Washing_Machine LOOP");
    public static readonly ClipSet MotorStop = ClipSet.One(
        "Electric motor stop",
        "1915_Antique_Washing_Machine STOP");

    // The washing machine's own START, LOOP and STOP clips, the closest the game has to
    // a mixer.
    public static readonly ClipSet MixerStart = ClipSet.One("1915_Antique_Washing_Machine START");
    /// <summary>
    /// These have no fallback, unlike the motor sets. A missing washer clip leaves the mixer
    /// silent.
    /// </summary>
    public static readonly ClipSet MixerLoop = ClipSet.One("1915_Antique_Washing_Machine LOOP");
    public static readonly ClipSet MixerStop = ClipSet.One("1915_Antique_Washing_Machine STOP");

    // The rush a fan or a furnace makes: an air-conditioner drone, with a ventilation
    // roar behind it.
    public static readonly ClipSet Fan = ClipSet.One(
        "air_conditioner_drone_03_20_loop",
        "Factory_Ambience_Constant_Ventilation_Roar_01");

    public static readonly ClipSet LiquidPour = ClipSet.One(
        "Liquid fill",
        "Gentle running water LOOPED");
    /// <summary>
    /// Falls back to the liquid fill, so both pour families can end up as the same clip.
    /// </summary>
    public static readonly ClipSet SurfacePour = ClipSet.One(
        "Pour water onto surface",
        "Liquid fill");
    public static readonly ClipSet PowderPour = ClipSet.One("Sand pour");
    public static readonly ClipSet Stirring = ClipSet.One("Liquid stirring");
    public static readonly ClipSet Boil = ClipSet.One("Pot of liquid boil loop");
    public static readonly ClipSet Vent = ClipSet.One("Compressed_Air_Release_01");
    public static readonly ClipSet Pneumatic = ClipSet.One(
        "Pneumatic_Sliding_Door_Open_Or_Close_Building_Or_Mall_Entrance_Soft_End_01",
        "Compressed_Air_Release_01");
    public static readonly ClipSet CapPop = ClipSet.One(
        "Pop_Off_Plastic_Lid_02",
        "Marker_Remove_Cap_02");
    /// <summary>
    /// ClipSet.Any chooses among all its names, so repeated impacts do not sound identical.
    /// </summary>
    public static readonly ClipSet GlassDown = ClipSet.Any(
        "Glass_Bottle_Impact_Hit_And_Bounce_02",
        "Glass_Bottle_Impact_Hit_And_Bounce_04");
    public static readonly ClipSet BagDown = ClipSet.Any(
        "Cardboard impact 2",
        "Cardboard impact 3",
        "Single_Cardboard_Box_Hit_03",
        "Single_Cardboard_Box_Hit_04");
    public static readonly ClipSet BagRustle = ClipSet.Any(
        "Trash rustle 1", "Trash rustle 2", "Trash rustle 3",
        "Trash rustle 4", "Trash rustle 5", "Trash rustle 6");
    /// <summary>
    /// Bush and grass rustles share one pool, which gives plant handling nine variants.
    /// </summary>
    public static readonly ClipSet PlantRustle = ClipSet.Any(
        "Bush rustle 1", "Bush rustle 2", "Bush rustle 3", "Bush rustle 4", "Bush rustle 5",
        "Grass1", "Grass2", "Grass3", "Grass4");
    public static readonly ClipSet Crunch = ClipSet.One("Twig Crunch");
    /// <summary>
    /// Three tick variants, picked per pill so a fast press does not repeat one sample.
    /// </summary>
    public static readonly ClipSet PillTick = ClipSet.Any("Tick 1", "Tick 2", "Tick 3");
    public static readonly ClipSet MetalTap = ClipSet.Any(
        "Small hollow metal impact 1", "Small hollow metal impact 2",
        "Small hollow metal impact 3", "Small hollow metal impact 4");
}
