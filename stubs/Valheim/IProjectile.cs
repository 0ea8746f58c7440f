// Stand-in for the game's IProjectile: something launched by an attack (a projectile or an area effect).
public interface IProjectile
{
    void Setup(Character owner, UnityEngine.Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item,
        ItemDrop.ItemData ammo);
}
