// Stand-in for the game's own assemblies: IDestructible, what can be hit and damaged.
public interface IDestructible
{
    void Damage(HitData hit);
}
