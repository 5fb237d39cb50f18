/*
 * None is zero, so a default value means no event.
 */
namespace OpioidMod.Systems;

public enum WithdrawalEvent { None, Started, Stepped, Ended }
