/*
 * A timed event that adds itself to the manager's spawner list when fired. The stored entry is
 * this object, with its enemy type, density and tick rate.
 */
using PriroTia.Entities.Enemies;

namespace PriroTia.Events;

public class SpawnerEvent : EventTick
{
    public EnemyType Enemy;
    public int Density;
    public double TickRate;
    
    public SpawnerEvent(double timestamp, EnemyType enemy, int density, double tickRate) : base(timestamp)
    {
        Enemy = enemy;
        Density = density;
        TickRate = tickRate;
    }

    public override void Fire()
    {
        Manager.Spawners.Add(this);
        base.Fire();
    }
}
