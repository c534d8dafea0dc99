/*
 * A flags enum for the main menu, with Title = 1 as its only value.
 */
namespace PriroTia.Menus;

[Flags]
public enum MainMenuState
{
    Title = 1
}
