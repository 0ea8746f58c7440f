// Stand-in for the game's IDestructible: anything an attack can damage, with the kind of thing it is.
public enum DestructibleType
{
    None = 0,
    Default = 1,
    Tree = 2,
    Character = 4,
    Everything = 7
}

public interface IDestructible
{
    DestructibleType GetDestructibleType();

    void Damage(HitData hit);
}
