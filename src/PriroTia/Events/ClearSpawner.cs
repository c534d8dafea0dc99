/*
 * A timed event whose firing clears the manager's spawners, then marks itself fired.
 */
namespace PriroTia.Events;

public class ClearSpawner : EventTick
{
    public ClearSpawner(double timestamp) : base(timestamp)
    {
        
    }

    public override void Fire()
    {
        Manager.ClearSpawner();
        base.Fire();
    }
}
