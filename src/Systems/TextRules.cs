/*
 * Turns customer state into keys for pools of phone-message lines, holds those pools, and fills
 * placeholders in the chosen line. Each Key method maps a moment's inputs (stage, preference,
 * tolerance level, withdrawal step, wanted drug) to a string key. TextBook.Pick resolves that key
 * through TryPool and draws a line, and Fill then puts the drug, wanted-drug and doctor words into
 * it. The table below has no entry for the empty key, so an empty key makes Pick return an empty
 * string. Each pool also carries a priority, by default from DefaultPriority, which
 * TextGate.Allows weighs against per-customer gaps and recent send counts.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace OpioidMod.Systems;

/// <summary>
/// What is said, when, and how it scales.
/// </summary>
internal static class TextRules
{
    /// <summary>
    /// The ref.* lines below write this token out literally, and Fill replaces it with the doctor
    /// argument; if this value and those lines stop matching, the raw token would be left in the
    /// sent text.
    /// </summary>
    public const string DoctorToken = "{doctor}";

    /// <summary>
    /// Dose talk scales with the stage. A customer who dislikes the drug gets their own lines, needier once hooked.
    /// </summary>
    public static string DoseKey(DependenceStage stage, float preference) =>
        preference <= -20f
            ? (stage >= DependenceStage.Hooked ? "dose.dislike.hooked" : "dose.dislike")
            : (stage switch
            {
                DependenceStage.Dependent => "dose.dependent",
                DependenceStage.Hooked => "dose.hooked",
                DependenceStage.Regular => "dose.regular",
                _ => "dose.curious",
            });

    /// <summary>''Ehh'' is not a complaint and should not be phrased as one.</summary>
    public static string PreferenceKey(int from, int to, bool hooked)
    {
        // Equal values mean no shift happened, so the empty key is returned and Pick draws nothing
        // for it.
        if (from == to)
        {
            return string.Empty;
        }
        // The destination picks the key; the origin matters only when landing on 0, and being
        // hooked matters only on the negative side. E.g. from 2 to 0 gives pref.cooling, from -1
        // to 0 gives pref.warming, and to -1 while hooked gives pref.dislikes.hooked. Any value
        // outside 2 to -1 takes the default arm, so to -2 gives pref.hates, or
        // pref.dislikes.hooked when hooked.
        return to switch
        {
            2 => "pref.loves",
            1 => "pref.likes",
            0 => from > 0 ? "pref.cooling" : "pref.warming",
            -1 => hooked ? "pref.dislikes.hooked" : "pref.dislikes",
            _ => hooked ? "pref.dislikes.hooked" : "pref.hates",
        };
    }

    /// <summary>
    /// Only the first claim on a rung can be a greeting. A customer can be knocked down the ladder and
    /// climb it again, over and over, and saying ''now I have everything I want'' every time is how a
    /// relationship stops feeling like a person.
    /// </summary>
    public static string StageUpKey(DependenceStage stage, DependenceStage reached, float preference)
    {
        // Curious never announces a rung. The empty key finds no pool.
        if (stage == DependenceStage.Curious)
        {
            return string.Empty;
        }
        // Strong dislike is checked before the repeat test, so a customer at preference -25 who
        // climbs a rung for the second time still gets stage.reluctant. The -20 threshold is the
        // same one DoseKey uses to pick the dislike pools.
        if (preference <= -20f)
        {
            return "stage.reluctant";
        }
        // reached is compared in the enum's declared order, so any stage at or below it counts as
        // a re-climb. E.g. stage Hooked with reached Hooked gives stage.again rather than the
        // stage.hooked greeting.
        if (stage <= reached)
        {
            return "stage.again";
        }
        // A first claim on a rung. Any stage not named here, other than Curious which returned
        // above, gets stage.regular.
        return stage switch
        {
            DependenceStage.Hooked => "stage.hooked",
            DependenceStage.Dependent => "stage.dependent",
            _ => "stage.regular",
        };
    }

    /// <summary>The way back down is said as plainly as it happened. That is the whole point of the ladder.</summary>
    public static string StageDownKey(DependenceStage stage) => stage switch
    {
        DependenceStage.Regular => "down.regular",
        DependenceStage.Hooked => "down.hooked",
        _ => "down.curious",
    };

    /// <summary>
    /// level is a tolerance step; only 2 and 3 map to pools, and every other level returns the
    /// empty key so nothing is sent. Step 2 lines ask to move past Percs toward Oxy, step 3 lines
    /// ask to move past pills toward heroin.
    /// </summary>
    public static string ToleranceKey(int level, DependenceStage stage)
    {
        // Hooked and every stage declared after it in the enum share the needier wording.
        bool hooked = stage >= DependenceStage.Hooked;
        // E.g. level 3 at a stage before Hooked gives tol.pills, and level 2 at Hooked gives
        // tol.percs.hooked.
        return level switch
        {
            2 => hooked ? "tol.percs.hooked" : "tol.percs",
            3 => hooked ? "tol.pills.hooked" : "tol.pills",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Both parts must be known or nothing is sent. For example, wanted 2 at Hooked gives
    /// "blocked.oxy.hooked", while wanted 2 at Curious gives the empty key.
    /// </summary>
    public static string BlockedKey(int wanted, DependenceStage stage)
    {
        // wanted uses the same numbering as WantWord: 2 is Oxy and 3 is heroin. Any other number
        // leaves drug empty.
        string drug = wanted switch { 2 => "oxy", 3 => "heroin", _ => string.Empty };
        // Curious and any unnamed stage leave level empty, since the table has no blocked lines
        // for them.
        string level = stage switch
        {
            DependenceStage.Dependent => "dependent",
            DependenceStage.Hooked => "hooked",
            DependenceStage.Regular => "regular",
            _ => string.Empty,
        };
        // Both parts are checked so a half key such as "blocked.oxy." is never built; every
        // non-empty result names one of the six blocked pools, two drugs by three stages.
        return drug.Length > 0 && level.Length > 0 ? "blocked." + drug + "." + level : string.Empty;
    }

    /// <summary>
    /// Counter-offer lines carry {Drug}, {drug}, {Want} and {want}, so the drawn line has to go
    /// through Fill with both the offered and the wanted word before sending. Hooked and later
    /// stages get the harsher pool; both pools rank High by default.
    /// </summary>
    public static string CounterofferKey(DependenceStage stage) =>
        stage >= DependenceStage.Hooked ? "counter.hooked" : "counter.calm";

    /// <summary>
    /// Any stage other than Dependent gets the hooked wording, Curious and Regular included. Step
    /// 3 is shared by both.
    /// </summary>
    public static string WithdrawalKey(int step, DependenceStage from)
    {
        // Dependent is matched exactly, not with >=, so it is the only stage that gets the
        // .dependent withdrawal wording.
        bool dependent = from == DependenceStage.Dependent;
        // A step equal to none of Rough, Agitated or Crazy returns the empty key, so nothing is
        // sent for it. The agitated and crazy pools set High priority explicitly, since
        // WithdrawalStep alone would rank Normal.
        return step switch
        {
            WithdrawalRules.Rough => dependent ? "wd.rough.dependent" : "wd.rough.hooked",
            WithdrawalRules.Agitated => dependent ? "wd.agitated.dependent" : "wd.agitated.hooked",
            WithdrawalRules.Crazy => "wd.crazy",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Unlike WithdrawalKey, Crazy is matched with &gt;=, so any step above Crazy also gets
    /// relief.crazy. Any other step below Crazy that is neither Rough nor Agitated returns the
    /// empty key.
    /// </summary>
    public static string ReliefKey(int step) => step switch
    {
        WithdrawalRules.Rough => "relief.rough",
        WithdrawalRules.Agitated => "relief.agitated",
        >= WithdrawalRules.Crazy => "relief.crazy",
        _ => string.Empty,
    };

    /// <summary>
    /// As in WithdrawalKey, only an exact Dependent gets the dependent wording; Curious, Regular,
    /// Hooked and anything else get end.hooked. Both pools are WithdrawalEnd and so rank High by
    /// default.
    /// </summary>
    public static string WithdrawalEndKey(DependenceStage from) =>
        from == DependenceStage.Dependent ? "end.dependent" : "end.hooked";

    /// <summary>
    /// wasCustomer chooses between a first introduction and a return; the stage only adds the
    /// hooked variant. The ref.back pools pass Normal explicitly, so a returning customer's
    /// referral does not get the High rank that DefaultPriority gives Referral, while the ref.new
    /// pools keep it.
    /// </summary>
    public static string ReferralKey(bool wasCustomer, DependenceStage stage)
    {
        bool hooked = stage >= DependenceStage.Hooked;
        if (!wasCustomer)
        {
            // E.g. a new customer at Hooked gives ref.new.hooked; those lines lean on {doctor}, so
            // Fill needs a doctor word here.
            return hooked ? "ref.new.hooked" : "ref.new";
        }
        return hooked ? "ref.back.hooked" : "ref.back";
    }

    /// <summary>What the drug is actually called.</summary>
    public static string DrugWord(string productId)
    {
        // Product ids are compared ignoring case, so "OpioidMod:Percocet" matches as well. Brand
        // words come back capitalised and generic ones lower-case; Fill upper-cases the generic
        // ones only where a line uses {Drug}.
        if (Is(productId, "opioidmod:percocet")) return "Percs";
        if (Is(productId, "opioidmod:oxycodone")) return "Oxy";
        if (Is(productId, "opioidmod:morphine")) return "morphine";
        // Both heroin product ids give the same plain word.
        if (Is(productId, "opioidmod:heroin") || Is(productId, "opioidmod:lacedheroin")) return "heroin";
        if (Is(productId, "opioidmod:fentanyl")) return "fentanyl";
        // An unrecognised product id gets a neutral word instead of an empty one, so a filled line
        // such as "Pass on the {drug}." still reads as a sentence.
        return "stuff";
    }

    /// <summary>
    /// Same wanted numbering as BlockedKey. Other values get a phrase that still fits lines such as
    /// "Got any {want}?".
    /// </summary>
    public static string WantWord(int wanted) => wanted switch { 2 => "Oxy", 3 => "heroin", _ => "something stronger" };

    /// <summary>
    /// Fills whatever a line asks for, and nothing else. A plain word can never break on capitalisation or
    /// on where it lands in the sentence.
    /// </summary>
    public static string Fill(string line, string drug, string want, string doctor)
    {
        // A line with no brace has no token to replace, so it is returned as is and all five
        // Replace calls are skipped.
        if (line.IndexOf('{') < 0)
        {
            return line;
        }
        return line.Replace("{Drug}", Capital(drug)).Replace("{drug}", drug)
            .Replace("{Want}", Capital(want)).Replace("{want}", want).Replace(DoctorToken, doctor);
    }

    /// <summary>Lower-cased words only need capitalising where they start a sentence, which some do not.</summary>
    private static string Capital(string s) =>
        s.Length == 0 || char.IsUpper(s[0]) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

    /// <summary>
    /// Ordinal comparison ignoring case; a null product id compares unequal to every literal, so
    /// DrugWord(null) falls through to "stuff".
    /// </summary>
    private static bool Is(string a, string b) => string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lookup uses the dictionary's ordinal, case-sensitive comparer, so keys have to match the
    /// strings the Key methods build exactly. NotNullWhen lets a caller such as TextBook.Pick use
    /// pool without a null check once this returns true.
    /// </summary>
    public static bool TryPool(string key, [NotNullWhen(true)] out TextPool? pool) => Pools.TryGetValue(key, out pool);

    /// <summary>
    /// Most pools use this overload and take their priority from DefaultPriority. E.g. dose.* pools
    /// are DoseChatter and so Low, counter.* pools are Counteroffer and so High, and the tol.*,
    /// blocked.*, stage.* and relief.* pools fall to Normal.
    /// </summary>
    private static TextPool P(TextMoment moment, float chance, TextTone tone, params string[] lines) =>
        new(moment, chance, tone, DefaultPriority(moment), lines);

    /// <summary>
    /// Used where a pool's rank differs from its moment's default: the wd.agitated and wd.crazy
    /// pools raise WithdrawalStep to High, and the ref.back pools lower Referral to Normal. In
    /// TextGate.Allows, High needs only HighRepeatSeconds (20) since that customer's last text and
    /// skips the send-count checks, whereas Low needs three times the customer gap, nothing sent in
    /// the last 60 seconds and fewer than 2 in 240.
    /// </summary>
    private static TextPool P(TextMoment moment, float chance, TextTone tone, TextPriority priority, params string[] lines) =>
        new(moment, chance, tone, priority, lines);

    /// <summary>
    /// How a moment is ranked, and with it how much patience it buys. A report or a counter-offer should not
    /// be the thing that gets dropped because the customer was asked about two minutes ago.
    /// </summary>
    public static TextPriority DefaultPriority(TextMoment moment) => moment switch
    {
        TextMoment.PreferenceShift or TextMoment.DoseChatter or TextMoment.StageDown => TextPriority.Low,
        TextMoment.Referral or TextMoment.WithdrawalEnd or TextMoment.Counteroffer => TextPriority.High,
        _ => TextPriority.Normal,
    };

    /// <summary>
    /// Messages sound like phone messages. Many ways to say the same thing is what stops a long game
    /// reading like a script.
    /// </summary>
    public static readonly Dictionary<string, TextPool> Pools = new(System.StringComparer.Ordinal)
    {
        ["dose.curious"] = P(TextMoment.DoseChatter, 0.05f, TextTone.Friendly,
            "Okay, that {drug} was not what I expected. In a good way.",
            "Still working out how I feel about the {drug}. Might need another go.",
            "Not gonna lie, that was nice.",
            "Floating a bit right now. Is that normal?",
            "That stuff you sold me. Interesting. Very interesting.",
            "First time trying the {drug}. Probably won't be the last.",
            "Took it. My couch has never been this comfy.",
            "Huh. I get it now.",
            "Can't feel my worries. Or my feet. Mostly the worries.",
            "Might be back for more. No promises."),
        ["dose.regular"] = P(TextMoment.DoseChatter, 0.06f, TextTone.Friendly,
            "Same as last time next round, yeah?",
            "The {drug} is hitting just right today.",
            "You're consistent, I'll give you that.",
            "Good batch. Tell whoever makes it I said so.",
            "Just took it. Exactly what I needed after today.",
            "Keep the {drug} coming and we're good.",
            "Ok yeah. That's the stuff.",
            "Saved your number under 'pharmacy'.",
            "My week just got a lot better.",
            "Don't go changing the recipe on me."),
        ["dose.hooked"] = P(TextMoment.DoseChatter, 0.08f, TextTone.Needy,
            "That helped. For now.",
            "Already thinking about the next one, if I'm honest.",
            "When are you around again? Asking for me.",
            "Hold some {drug} back for me, ok?",
            "The {drug} barely lasted. Can I get more next time?",
            "Took it the second I got home. Couldn't wait.",
            "Don't run out on me. Seriously.",
            "Feels like I'm counting down to the next one already.",
            "You're the only one I trust with this stuff.",
            "Better. Way better. Need to stock up though."),
        ["dose.dependent"] = P(TextMoment.DoseChatter, 0.1f, TextTone.Needy,
            "Okay. I can function again.",
            "Took it. Hands stopped shaking. Thank you.",
            "I can't go a day without it any more. You know that, right?",
            "Need you to keep me topped up. Every day.",
            "That'll hold me till tomorrow. Barely.",
            "Feeling human again. Don't make me go without.",
            "Same time tomorrow? Please say yes.",
            "I'm planning my whole day around your {drug} now.",
            "Got through the morning. Now I need the afternoon covered.",
            "If you ever go quiet on me I don't know what I'll do."),
        ["dose.dislike"] = P(TextMoment.DoseChatter, 0.06f, TextTone.Friendly,
            "Not sure the {drug} agrees with me.",
            "Felt kind of gross after that one.",
            "That wasn't fun. Got anything else?",
            "Head's all foggy. Not in the good way.",
            "I'll pass on the {drug} next time, I think.",
            "Stomach's doing flips. Not a fan."),
        ["dose.dislike.hooked"] = P(TextMoment.DoseChatter, 0.08f, TextTone.Needy,
            "I hate how much I need this.",
            "Feels awful and I still want more. Great.",
            "Don't even like it any more. Doesn't matter, does it.",
            "This stuff makes me feel like garbage. Bring more anyway.",
            "I keep telling myself it's the last time.",
            "Wish I'd never started. Same time next week though."),
        ["pref.likes"] = P(TextMoment.PreferenceShift, 0.4f, TextTone.Friendly,
            "I'm starting to really enjoy your opioids.",
            "Ok, I'm a fan. Of the opioids, I mean.",
            "Your pills are growing on me.",
            "That stuff is turning into the best part of my week.",
            "Not gonna lie, I look forward to it now.",
            "Didn't think I'd be into it. I'm into it.",
            "Put me down as a fan.",
            "Your stuff beats anything else I've tried."),
        ["pref.loves"] = P(TextMoment.PreferenceShift, 0.4f, TextTone.Friendly,
            "Honestly, nothing else even comes close any more.",
            "I've told everyone. Your stuff is the best.",
            "I think about it way more than I should.",
            "Forget the other stuff. I only want what you've got.",
            "Best thing I ever bought. Don't tell my bank.",
            "Obsessed is a strong word. Accurate though.",
            "You've ruined everything else for me.",
            "I'd pick your stuff over a holiday."),
        ["pref.cooling"] = P(TextMoment.PreferenceShift, 0.4f, TextTone.Friendly,
            "I'm feeling more mixed about opioids these days.",
            "Not as into it as I was, to be honest.",
            "Kinda going off it lately.",
            "The shine's worn off a bit.",
            "It's fine. Just fine, these days.",
            "I might mix it up a bit. Nothing personal.",
            "Not feeling it like I used to."),
        ["pref.warming"] = P(TextMoment.PreferenceShift, 0.4f, TextTone.Friendly,
            "Okay, maybe I was wrong about it.",
            "It's growing on me. Slowly.",
            "Not as bad as I thought.",
            "Fine, I'll admit it's alright.",
            "Gave it another go. Not terrible.",
            "I don't hate it any more. Progress?"),
        ["pref.dislikes"] = P(TextMoment.PreferenceShift, 0.4f, TextTone.Friendly,
            "I'm not enjoying the opioids. I'd rather have something else.",
            "That stuff's not for me. Got anything different?",
            "Makes me feel weird. I'll stick to other things.",
            "Not loving the pills, if I'm honest.",
            "Gonna pass on the opioids for a while.",
            "Every time I take it I regret it a bit.",
            "Can we do something else next time?"),
        ["pref.hates"] = P(TextMoment.PreferenceShift, 0.4f, TextTone.Friendly,
            "Never again. Well. Hopefully never again.",
            "I genuinely hate that stuff now.",
            "Don't bring me any more of those. Please.",
            "That stuff wrecks me. I'm done with it.",
            "Hard pass from now on.",
            "Last one made me feel like death. No thanks."),
        ["pref.dislikes.hooked"] = P(TextMoment.PreferenceShift, 0.45f, TextTone.Needy,
            "I don't enjoy that stuff, but I keep feeling like I need it.",
            "I hate it. I still want it. Explain that.",
            "It's not even fun any more. I just need it.",
            "Feels like it's using me now, not the other way round.",
            "Every dose feels worse and I still count the hours.",
            "I'd quit if I could. I can't.",
            "Tastes like regret. Bring more."),
        ["stage.regular"] = P(TextMoment.StageUp, 0.5f, TextTone.Friendly,
            "That stuff you've got is good. Count me in as a regular.",
            "Put me on your list. I'll be buying.",
            "You've got yourself a regular customer.",
            "Same again soon? I'm thinking weekly.",
            "I'll be back. Like, a lot.",
            "Consider me a repeat customer.",
            "Not gonna lie, I've started looking forward to your texts.",
            "Add me to the rotation. I'm in.",
            "Weekend plans: whatever you're selling.",
            "I'm telling you now, I'll want more."),
        ["stage.hooked"] = P(TextMoment.StageUp, 0.6f, TextTone.Needy,
            "Can't stop thinking about it. Whatever you've got, whenever you've got it, I'm buying.",
            "I think I'm properly into this now. Keep me in mind.",
            "I've started rationing it. That's a bad sign, right?",
            "Whatever you charge, I'll pay. Just keep it coming.",
            "It's kind of all I think about now.",
            "I keep checking my phone hoping it's you.",
            "You're my first call now. Every time.",
            "My days feel off without it.",
            "I need you to not run out. Ever.",
            "Put me at the top of your list. I mean it."),
        ["stage.dependent"] = P(TextMoment.StageUp, 0.7f, TextTone.Needy,
            "I need it every day now. Don't leave me hanging, yeah?",
            "I can't get through a day without it any more.",
            "I wake up needing it. Every morning.",
            "Please don't ever go dark on me. I mean it.",
            "It's not a want any more. It's a need.",
            "Whatever it costs. Every day. Deal?",
            "I don't feel normal unless I've had some.",
            "I'm scared of what happens if you run out.",
            "Every day. That's how it is now.",
            "You're the only thing keeping me steady."),
        ["stage.again"] = P(TextMoment.StageUp, 0.55f, TextTone.Needy,
            "Thought I'd kicked it. Guess not.",
            "Aaand I'm back. Don't say anything.",
            "So much for quitting.",
            "I was doing so well. Anyway. Got any?",
            "Fell right back into it. You know the drill.",
            "Was off it for a bit. Not any more.",
            "Don't judge. Just sell.",
            "Missed it more than I'd like to admit."),
        ["stage.reluctant"] = P(TextMoment.StageUp, 0.6f, TextTone.Needy,
            "I don't even like this stuff and I can't stop.",
            "Hate it. Need it. Same as always.",
            "I keep saying no and then texting you anyway.",
            "It's not fun. It's just what I do now.",
            "Don't ask me why I keep buying it. I don't know either.",
            "I wish I could say no to you."),
        ["down.curious"] = P(TextMoment.StageDown, 0.3f, TextTone.Friendly,
            "Haven't needed it in a while. Feels good, actually.",
            "Taking a break from all that. Might be back someday.",
            "Been off it a while. Don't take it personally.",
            "Forgot about it for a bit there. Weird.",
            "I'm good for now. Really.",
            "Cutting back. My wallet thanks me."),
        ["down.regular"] = P(TextMoment.StageDown, 0.3f, TextTone.Friendly,
            "Been cutting back. It's easier than I thought.",
            "Not craving it like before. Still want some now and then.",
            "I'm doing better. Don't worry, I'll still buy.",
            "Head's clearer these days. Weird feeling.",
            "I can go a few days now. Progress.",
            "Getting a handle on it. Mostly."),
        ["down.hooked"] = P(TextMoment.StageDown, 0.3f, TextTone.Needy,
            "I can make it through a day now. Barely.",
            "Not as bad as before. Still need you though.",
            "Took a while, but the mornings are easier.",
            "Getting some control back. Some.",
            "Still need it. Just not every second of the day.",
            "Had a whole afternoon where I didn't think about it."),
        ["tol.percs"] = P(TextMoment.ToleranceStep, 0.6f, TextTone.Needy,
            "Percs don't really do it for me any more. You got any Oxy?",
            "The Percs are basically candy now. Got anything stronger? Oxy maybe?",
            "Took two Percs, felt nothing. What else you got?",
            "I think I've outgrown the Percs. Oxy next time?",
            "Percs stopped working. Morphine, Oxy, something like that?",
            "Percs aren't touching me. Can we level up?",
            "I need something with more kick than Percs.",
            "Is it me or are the Percs weaker? Bring Oxy."),
        ["tol.percs.hooked"] = P(TextMoment.ToleranceStep, 0.65f, TextTone.Needy,
            "Percs don't do a thing for me now. I need Oxy. Morphine, whatever works.",
            "Don't bring me Percs. Oxy. Or morphine. I'm serious.",
            "The Percs aren't enough. I need Oxy, like yesterday.",
            "Percs are useless now. Oxy or morphine, please.",
            "Took a handful of Percs and nothing. I need the real stuff.",
            "Skip the Percs. Oxy. Morphine. Anything stronger."),
        ["tol.pills"] = P(TextMoment.ToleranceStep, 0.6f, TextTone.Needy,
            "The pills aren't cutting it these days. I need something stronger. You know what I mean.",
            "Oxy used to work. Not any more. What's the next step?",
            "Pills are doing nothing. I think I need heroin.",
            "Even the morphine's weak now. Got anything heavier?",
            "I've hit a wall with the pills. Got something stronger?",
            "Pills don't touch me. You know what I'm asking for.",
            "Oxy's not it any more. I need heroin."),
        ["tol.pills.hooked"] = P(TextMoment.ToleranceStep, 0.65f, TextTone.Needy,
            "Pills don't touch me any more, not even Oxy. I need heroin.",
            "Don't bother with pills. I need heroin. Now.",
            "Oxy, morphine, nothing works. Heroin. Please.",
            "I'm past pills. Get me heroin.",
            "Pills are a waste of my money now. Heroin only.",
            "I need heroin. The pills are done for me."),
        ["blocked.oxy.regular"] = P(TextMoment.Blocked, 0.3f, TextTone.Needy,
            "Nothing you've got does it for me any more. Any Oxy around?",
            "Percs aren't working. If you get Oxy, I'm interested.",
            "Let me know when you've got something stronger than Percs.",
            "Holding off till you've got Oxy or morphine.",
            "Not buying more Percs. Oxy though? Yes."),
        ["blocked.oxy.hooked"] = P(TextMoment.Blocked, 0.6f, TextTone.Needy,
            "Nothing you've got works on me any more. Get me Oxy and I'll take all you've got.",
            "Still no Oxy? I'll pay double for it.",
            "Percs do nothing. Get Oxy or morphine and I'm buying.",
            "You need to get Oxy. I'm not messing around.",
            "When are you getting Oxy in? I'll take it all.",
            "Morphine, Oxy, anything stronger than Percs. Please."),
        ["blocked.oxy.dependent"] = P(TextMoment.Blocked, 0.75f, TextTone.Needy,
            "I need Oxy. Not Percs, Oxy. Today.",
            "Percs are like water to me. I need Oxy. Please.",
            "Get Oxy or morphine. I'm begging here.",
            "Tell me you've got Oxy. Tell me today.",
            "I can't do Percs. I need Oxy or I'm going to lose it.",
            "Oxy. Morphine. Today. Please."),
        ["blocked.heroin.regular"] = P(TextMoment.Blocked, 0.3f, TextTone.Needy,
            "The pills don't work on me now. Heroin, if you ever get it.",
            "Done with pills. Let me know if you get something stronger.",
            "Holding off till you've got heroin.",
            "Pills aren't worth it for me now. Heroin?",
            "Text me when you've got the strong stuff."),
        ["blocked.heroin.hooked"] = P(TextMoment.Blocked, 0.6f, TextTone.Needy,
            "The pills do nothing for me now. Get me heroin and I'll take all you've got.",
            "Still no heroin? I'll pay whatever.",
            "You need heroin in stock. I bet I'm not the only one asking.",
            "Pills are a waste. Heroin, please.",
            "When's heroin coming? I'll take everything.",
            "No more pills. Heroin. I'll pay extra."),
        ["blocked.heroin.dependent"] = P(TextMoment.Blocked, 0.75f, TextTone.Needy,
            "I need heroin. Not pills. Heroin. Today, please.",
            "Pills do nothing. I need heroin or I'm in trouble.",
            "Heroin. Please. I can't do another day like this.",
            "Tell me you've got heroin. Tell me now.",
            "Don't offer me pills. I need heroin.",
            "I'll take any amount of heroin. Just get it."),
        ["counter.calm"] = P(TextMoment.Counteroffer, 0.85f, TextTone.Angry,
            "{Drug}? Nah, that doesn't do anything for me any more. Got any {want}?",
            "{Drug} won't cut it. Bring {want} and we'll talk.",
            "Thanks, but {drug} won't do anything for me now. {Want}?",
            "Pass on the {drug}. I'd take {want} though.",
            "Not {drug}. Something stronger. {Want}, maybe?",
            "I'm past {drug}, sorry. Got any {want}?"),
        ["counter.hooked"] = P(TextMoment.Counteroffer, 0.85f, TextTone.Angry,
            "{Drug}? No. That doesn't touch me any more. Get me {want}.",
            "Don't waste my time with {drug}. {Want}.",
            "{Drug}? Seriously? I need {want}.",
            "No {drug}. {Want}. That's the deal.",
            "{Drug} won't do a thing. I said {want}.",
            "Not {drug}. {Want}, or nothing."),
        ["wd.rough.hooked"] = P(TextMoment.WithdrawalStep, 0.45f, TextTone.Needy,
            "Hey, I'm running dry and I feel like hell. Can you sort me out?",
            "Out of the good stuff and it's not going great. You around?",
            "Feeling rough. Any chance you're nearby?",
            "Ran out. Everything aches. Help?",
            "Can't sleep, can't eat. Can you bring something?",
            "I'm all out and my body hates me for it.",
            "Running on empty here. Hook me up?",
            "Not doing great. I need a top up."),
        ["wd.rough.dependent"] = P(TextMoment.WithdrawalStep, 0.55f, TextTone.Needy,
            "I'm sick. Shaking, sweating, all of it. I need it. Please.",
            "It's bad. Like, really bad. Please come.",
            "Woke up shaking. I need some. Today.",
            "I can't stop sweating. I need you to sort me out.",
            "Freezing and burning at the same time. Please help.",
            "I'm out and I'm falling apart. Please.",
            "Everything hurts. You know what I need.",
            "Please tell me you're on your way."),
        ["wd.agitated.hooked"] = P(TextMoment.WithdrawalStep, 0.7f, TextTone.Angry, TextPriority.High,
            "Seriously? You're just leaving me hanging like this? I need it NOW.",
            "Hello?? Are you ignoring me?",
            "I've been waiting all day. Where are you?",
            "Real nice. Leave me like this. Thanks a lot.",
            "Pick up. I'm not asking again.",
            "You know I'm out. Why aren't you here?",
            "I'm losing my patience. And my mind.",
            "Answer me. Now."),
        ["wd.agitated.dependent"] = P(TextMoment.WithdrawalStep, 0.75f, TextTone.Angry, TextPriority.High,
            "Where are you?! I'm dying here. Answer me!",
            "WHY AREN'T YOU ANSWERING",
            "I can't do this. I need it. Where ARE you?",
            "You said you'd look after me. Where are you?!",
            "I'm coming apart. Text me back. NOW.",
            "If you're ignoring me I swear...",
            "I'm going out looking for you. Don't make me.",
            "Do you even care?? I need it!"),
        ["wd.crazy"] = P(TextMoment.WithdrawalStep, 0.85f, TextTone.Angry, TextPriority.High,
            "I SWEAR if you don't get me something I'm coming to find you.",
            "I KNOW WHERE YOU HANG OUT.",
            "YOU DID THIS TO ME",
            "ANSWER YOUR PHONE",
            "I'm not playing any more. Bring it or else.",
            "I need it and you're gonna give it to me. One way or another.",
            "I can't think. I can't sleep. I'm coming.",
            "THIS IS YOUR FAULT. FIX IT."),
        ["relief.rough"] = P(TextMoment.Relief, 0.45f, TextTone.Needy,
            "Oh, thank god. That's better.",
            "Okay. Okay. I can breathe again.",
            "You're a lifesaver. Seriously.",
            "Shakes are gone. Thank you.",
            "Needed that more than you know.",
            "Much better. Don't let me run out again.",
            "Feeling human again. Cheers."),
        ["relief.agitated"] = P(TextMoment.Relief, 0.5f, TextTone.Needy,
            "Finally. Okay. I'm okay now.",
            "Sorry I got snappy. That was rough.",
            "About time. But thanks.",
            "Ok, I'm calm. I'm calm now.",
            "Forget what I said earlier. I was a mess.",
            "That took forever. Don't do that to me again."),
        ["relief.crazy"] = P(TextMoment.Relief, 0.6f, TextTone.Needy,
            "...Sorry about before. I wasn't myself. Thank you.",
            "I don't even remember half of what I said. Sorry.",
            "I'm so sorry. That wasn't me. Thank you.",
            "I scared myself back there. Thanks for coming through.",
            "Can we forget the last few days happened?",
            "I owe you an apology. And probably more money."),
        ["end.hooked"] = P(TextMoment.WithdrawalEnd, 0.75f, TextTone.Angry,
            "Forget it. I got through it without you. Thanks for nothing.",
            "Sweated it out on my own. Remember that.",
            "Didn't need you after all. Funny that.",
            "I'm through it. No thanks to you.",
            "You weren't there. I'll remember that.",
            "Worst few days of my life and you went quiet."),
        ["end.dependent"] = P(TextMoment.WithdrawalEnd, 0.8f, TextTone.Angry,
            "I got through it. No thanks to you. Don't expect me to forget this.",
            "You left me to rot. I won't forget it.",
            "Do you know what I just went through? Alone?",
            "I'm still standing. You're lucky I am.",
            "Never leave me like that again. Ever.",
            "That was hell, and you just let it happen."),
        ["ref.new"] = P(TextMoment.Referral, 0.9f, TextTone.Needy,
            "{doctor} gave me your number. The pills he had me on don't do much any more. He said you could help.",
            "Hi. {doctor} sent me. Said you're the person to talk to.",
            "Got your number from {doctor}. He says you can sort me out.",
            "{doctor} said to text you. Something about stronger stuff?",
            "{doctor} passed your name along. I'm in the market.",
            "A doctor gave me this number. Weird, right? Anyway, I'm buying."),
        ["ref.new.hooked"] = P(TextMoment.Referral, 0.9f, TextTone.Needy,
            "{doctor} gave me your number. The pills he had me on stopped working and I can't go without. He said you've got something stronger.",
            "{doctor} cut me off and said you'd help. Please tell me he's right.",
            "Got your number from {doctor}. I need something stronger than what he had. Badly.",
            "Hi. {doctor} sent me. I'm in a bad way and the pills don't work.",
            "{doctor} said you're the one with the strong stuff. I need it.",
            "Your number came from {doctor}. I'll pay whatever, just help me out."),
        ["ref.back"] = P(TextMoment.Referral, 0.55f, TextTone.Needy, TextPriority.Normal,
            "{doctor} says he's done all he can with pills. You got anything stronger?",
            "My doctor's out of ideas. Guess I'm back to you.",
            "{doctor} won't up my dose. You will, right?",
            "Back to you. {doctor}'s stuff isn't cutting it.",
            "{doctor} sent me back your way. Got something stronger?"),
        ["ref.back.hooked"] = P(TextMoment.Referral, 0.6f, TextTone.Needy, TextPriority.Normal,
            "{doctor} says he can't up my dose any more. Pills don't touch me now. I need the stronger stuff from you.",
            "{doctor}'s done with me. I need the real stuff now.",
            "His pills are useless to me now. You're all I've got.",
            "{doctor} told me to come back to you. I need something strong. Today.",
            "The pills from {doctor} don't touch me. Please tell me you've got more."),
    };
}
