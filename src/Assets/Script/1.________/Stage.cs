namespace Allavex.CodingBlock
{
    public enum Stage
    {
        Stage3 = 3,
        Stage4,
        Stage5,
        Stage6,
        Stage7,
        Stage8,
    }
}
