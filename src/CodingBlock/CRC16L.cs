/*
 * Checksums only the first length bytes, which must not exceed data.Length (zero gives 0xFFFF),
 * shifting each bit right and XORing 0xA001 when the dropped bit was 1.
 */
namespace Allavex.CodingBlock
{
    /// <summary>
    /// 패킷 CRC (CRC-16/MODBUS, 하위 바이트 먼저 전송)
    /// </summary>
    public static class CRC16L
    {
        public static ushort Calc(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }
    }
}
