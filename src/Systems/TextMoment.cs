/*
 * Eleven kinds of text moment, with implicit values 0 through 10.
 */
namespace OpioidMod.Systems;

public enum TextMoment
{
    DoseChatter,

    PreferenceShift,

    StageDown,

    StageUp,

    Relief,

    ToleranceStep,

    Blocked,

    Referral,

    WithdrawalStep,

    WithdrawalEnd,

    Counteroffer
}
