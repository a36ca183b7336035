/*
 * Four headings numbered 0 to 3, clockwise from Front.
 */
namespace Allavex.CodingBlock
{
    public enum Direction
    {
        Front,
        Right,
        Back,
        Left,
    }
}
