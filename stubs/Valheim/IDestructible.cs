// Stand-in for the game's IDestructible: anything an attack can damage.
public interface IDestructible
{
    void Damage(HitData hit);
}
