/*
 * Byte stuffing for the serial frames: start, end and escape bytes inside a frame are sent as the
 * escape byte followed by the value XOR 0x20, and Decode reverses this.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Allavex.CodingBlock
{
    public static class HdlcUtil
    {
        public const byte StartFlag = 0x7C;
        public const byte EndFlag = 0x7E;
        public const byte Esc = 0x7D;
        public const byte EscCompl = 0x20;

        /// <summary>
        /// For example, 0x7E becomes 0x7D 0x5E and 0x7D becomes 0x7D 0x5D; all other bytes pass
        /// through unchanged.
        /// </summary>
        public static void EncodeByte(List<byte> dst, byte b)
        {
            switch (b)
            {
                case StartFlag:
                case EndFlag:
                case Esc:
                    dst.Add(Esc);
                    dst.Add((byte)(b ^ EscCompl));
                    break;
                default:
                    dst.Add(b);
                    break;
            }
        }

        public static List<byte> Decode(List<byte> src)
            // 수신된 이스케이프 처리된 데이터를 원래 값으로 되돌림
        {
            List<byte> dst = new List<byte>();

            for (int i = 0; i < src.Count; i++)
            {
                byte b = src[i];
                // An escape byte at the very end has nothing to pair with, so it is kept as is.
                if (b == Esc && (i + 1) < src.Count)
                {
                    dst.Add((byte)(src[i + 1] ^ EscCompl));
                    i++;
                }
                else
                {
                    dst.Add(b);
                }
            }
            return dst;
        }

    }
}
