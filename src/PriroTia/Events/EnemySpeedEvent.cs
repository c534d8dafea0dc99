/*
 * A timed event that, when fired, sets the manager's enemy speed scale to Speed, then marks itself
 * fired.
 */
namespace PriroTia.Events;

public class EnemySpeedEvent : EventTick
{
    public float Speed;
    
    public EnemySpeedEvent(double timestamp, float speed) : base(timestamp)
    {
        Speed = speed;
    }

    public override void Fire()
    {
        Manager.EnemySpeedScale = Speed;
        base.Fire();
    }
}
