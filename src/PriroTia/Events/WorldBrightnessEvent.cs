/*
 * A timed event that, when fired, gives the world a target brightness and a lerp rate. The world
 * clamps the target to 0–1 and eases toward it each frame.
 */
namespace PriroTia.Events;

public class WorldBrightnessEvent : EventTick
{
    public float Brightness;
    public float Rate; 
    
    public WorldBrightnessEvent(double timestamp, float brightness, float rate = 1f) : base(timestamp)
    {
        Brightness = brightness;
        Rate = rate;
    }

    public override void Fire()
    {
        Manager.World.SetBrightness(Brightness, Rate);
        base.Fire();
    }
}
