/*
 * Four compass directions, numbered 0 to 3 in the order declared.
 */
namespace PriroTia.Entities;

public enum Direction
{
    North,
    South,
    East,
    West
}
