/*
 * Program block kinds, valued 0 to 4 in the listed order.
 */
namespace Allavex
{
    public enum Type_Block
    {
        Start,
        Move,
        Left,
        Right,
        Check,
    }
}
