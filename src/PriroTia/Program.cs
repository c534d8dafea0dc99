/*
 * Entry point that runs the statically created Game1 on a single-threaded-apartment main thread.
 */
using PriroTia;

namespace PriroTia;

class Program
{
    public static Game1 Game = new();
    
    [STAThread]
    public static void Main()
    {
        Game.Run();
    }
}
