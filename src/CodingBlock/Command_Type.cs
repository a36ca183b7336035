/*
 * Byte-backed command codes, so each value fits in one packet byte; the codes cluster by high
 * nibble (0x0_, 0x1_, 0x2_, 0x30).
 */
namespace Allavex.CodingBlock
{
    /// <summary>
    /// 코딩블록 패킷 명령
    /// </summary>
    public enum Command_Type : byte
    {
        CT_Request = 0x01,
        CT_EvtAck = 0x02,
        CT_ExecEvnt = 0x03,
        CT_Reset = 0x04,
        CT_CAR_MOVE = 0x10,
        CT_CAR_STOP = 0x11,
        CT_CAR_LEFTROLL = 0x12,
        CT_CAR_RIGHTROLL = 0x13,
        CT_SensorVal = 0x20,
        CT_CheckMission = 0x21,
        CT_EndStep = 0x22,
        CT_LedControl = 0x30,
    }
}
