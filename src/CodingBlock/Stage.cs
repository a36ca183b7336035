/*
 * Stages are numbered from 3, so Stage1 is 3 and Stage6 is 8.
 */
namespace Allavex.CodingBlock
{
    public enum Stage
    {
        Stage1 = 3,
        Stage2,
        Stage3,
        Stage4,
        Stage5,
        Stage6,
    }
}
