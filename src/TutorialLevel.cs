/*
 * Orders tutorial stages, with Uninitialized as the default 0 before Attack.
 */
namespace BrisaTec.Ccg
{
    public enum TutorialLevel
    {
        Uninitialized,
        Attack,
        ManaAndSpells,
        Abilities,
        MultiColor,
        CombinationBattle
    }
}
