/*
 * Two movement kinds, with Walk as 0 and Run as 1.
 */
namespace Allavex.CodingBlock
{
    public enum Type_Move
    {
        Walk,
        Run,
    }
}
