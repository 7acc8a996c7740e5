// Stand-in for the game's own assemblies: AnimalAI, the mind of an animal.
public class AnimalAI : BaseAI
{
    public override bool UpdateAI(float dt)
    {
        return base.UpdateAI(dt);
    }
}
