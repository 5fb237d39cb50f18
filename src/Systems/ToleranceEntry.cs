/*
 * Holds one customer's record as public fields that the rules change in place. Level is kept equal
 * to LevelFor(Points), and Dependence stays between 0 and 100 when it changes. Advance clears the
 * dose counts once recovery time has passed.
 */
namespace OpioidMod.Systems;

/// <summary>One customer's saved tolerance, withdrawal and dependence record.</summary>
public sealed class ToleranceEntry
{
    public float Points;
    public float OpioidPreference;
    public int Level;
    public int Doses;
    public int LifetimeDoses;
    public float AbstinentSeconds;
    public bool WithdrawalNotified;
    public float Dependence;
    public float SinceDoseSeconds;
    public int WithdrawalStep;
    public float WithdrawalSeconds;
    public int WithdrawalFrom;
    public bool WithdrawalOver;
    public int PreferenceTold;
    public bool PreferenceToldSet;
    public int StageReached;
}
