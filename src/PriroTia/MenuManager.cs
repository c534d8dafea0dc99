/*
 * Static menu dispatcher in which MenuState is a bit set. Update and Draw forward to the main menu
 * only while its bit is set, and drawing is wrapped in one Graphics Begin/End pair.
 */
using PriroTia.Menus;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace PriroTia;

public class MenuManager
{
    public static MenuState MenuState;

    public static void Draw(SpriteBatch spriteBatch)
    {
        Graphics.Begin(spriteBatch, true, true, SpriteSortMode.Immediate, null, null);
        
        if (HasState(MenuState.Main)) MainMenu.Draw(spriteBatch);
        
        Graphics.End(spriteBatch);
    }

    public static void Update(GameTime gameTime)
    {
        if (HasState(MenuState.Main)) MainMenu.Update(gameTime);
    }
    
    /// <summary>
    /// True only when every bit of state is set; SetState and UnsetState add and clear bits without
    /// touching the others.
    /// </summary>
    public static bool HasState(MenuState state) => (MenuState & state) == state;

    public static void SetState(MenuState state) => MenuState |= state;
    
    public static void UnsetState(MenuState state) => MenuState &= ~state;
}
