/*
 * Start and Step1 are both 0, so Step2 is 1 and step4 is 3.
 */
namespace Allavex.CodingBlock
{
    public enum Step
    {
        Start = 0,
        Step1 = 0,
        Step2,
        Step3,
        step4,
    }
}
