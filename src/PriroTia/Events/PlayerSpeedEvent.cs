/*
 * A timed event that, when fired, sets the manager's player speed scale to Speed, then marks
 * itself fired.
 */
namespace PriroTia.Events;

public class PlayerSpeedEvent : EventTick
{
    public float Speed;
    
    public PlayerSpeedEvent(double timestamp, float speed) : base(timestamp)
    {
        Speed = speed;
    }

    public override void Fire()
    {
        Manager.PlayerSpeedScale = Speed;
        base.Fire();
    }
}
