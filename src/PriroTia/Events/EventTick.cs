/*
 * Base timed event that holds its timestamp; Fire sets Fired, and subclasses apply their effect
 * before calling it.
 */
namespace PriroTia.Events;

public class EventTick
{
    public double Timestamp;
    public bool Fired = false;

    public EventTick(double timestamp)
    {
        Timestamp = timestamp;
        Fired = false;
    }
    
    public virtual void Fire() { Fired = true; }
}
