/*
 * A timed event that, when fired, looks up the texture named by Background and passes it to the
 * world's texture switch, then marks itself fired. Rate sets the crossfade speed, and Immediate
 * makes the swap happen at once.
 */
namespace PriroTia.Events;

public class BackgroundEvent : EventTick
{
    public string Background;
    public float Scale;
    public float Rate;
    public bool Immediate;
    
    public BackgroundEvent(double timestamp, string background, float rate = 1f, float scale = 1f, bool immediate = false) : base(timestamp)
    {
        Background = background;
        Rate = rate;
        Scale = scale;
        Immediate = immediate;
    }

    public override void Fire()
    {
        Manager.World.SetNextTexture(Graphics.GetTexture(Background), Rate, Immediate);
        base.Fire();
    }
}
