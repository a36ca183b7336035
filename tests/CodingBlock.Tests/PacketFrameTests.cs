/*
 * Checks the packet path end to end: Frame builds a frame from command, sequence and payload.
 * GP_PacketManager.TryParseReceived must read that frame back unchanged, and must refuse it once a
 * single bit is altered.
 */
using System.Collections.Generic;
using Allavex.CodingBlock;
using Xunit;

namespace CodingBlock.Tests
{
    public class PacketFrameTests
    {
        static List<byte> Frame(byte cmd, byte seq, byte[] payload)
        {
            var data = new List<byte> { cmd, seq };
            data.AddRange(payload);
            // The CRC covers the command, sequence and payload before any encoding, and is
            // appended low byte first.
            ushort crc = CRC16L.Calc(data.ToArray(), data.Count);
            data.Add((byte)(crc & 0xFF));
            data.Add((byte)(crc >> 8));
            var frame = new List<byte> { HdlcUtil.StartFlag };
            foreach (var b in data)
            {
                HdlcUtil.EncodeByte(frame, b);
            }
            frame.Add(HdlcUtil.EndFlag);
            return frame;
        }

        [Fact]
        public void FrameWithFlagBytesReadsBackAndAChangedByteIsRefused()
        {
            var payload = new byte[] { 0x7C, 0x7D, 0x7E, 0x00, 0x14 };
            var frame = Frame((byte)Command_Type.CT_CAR_MOVE, 0x7E, payload);
            var manager = new GP_PacketManager(null);

            Assert.True(manager.TryParseReceived(frame, out var cmd, out var seq, out var got));
            Assert.Equal((byte)Command_Type.CT_CAR_MOVE, cmd);
            Assert.Equal(0x7E, seq);
            Assert.Equal(payload, got);

            // Flips the low bit of a byte just before the end flag, so the altered frame must not
            // parse.
            frame[frame.Count - 3] ^= 0x01;
            Assert.False(manager.TryParseReceived(frame, out _, out _, out _));
        }

        [Fact]
        public void CrcIsModbusSentLowByteFirst()
        {
            // 0x4B37 is the CRC-16/MODBUS check value for the nine ASCII digits.
            Assert.Equal(0x4B37, CRC16L.Calc(System.Text.Encoding.ASCII.GetBytes("123456789"), 9));
        }
    }
}
