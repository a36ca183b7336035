/*
 * Effects is a second name for Effect (1), and Narrations is 2.
 */
namespace Allavex.CodingBlock
{
    public enum Type_Sound
    {
        BGM,
        Effect,
        Effects = Effect,
        Narrations,
    }
}
