// Stand-in for Jotunn's CustomStatusEffect: a status effect the mod made, to be added to the game's ObjectDB.
namespace Jotunn.Entities
{
    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }
    }
}
