/*
 * Two item kinds: Passive is 0 and Weapon is 1.
 */
namespace PriroTia.Items;

public enum ItemType
{
    Passive,
    Weapon
}
