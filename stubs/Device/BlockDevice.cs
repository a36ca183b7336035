// Stand-in for the coding-block hardware: sends the blocks' commands as HDLC frames and reads the game's answers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Allavex.CodingBlock.Device
{
    /// <summary>An answer frame from the game (cmd, seq, payload).</summary>
    public sealed class Answer
    {
        public byte Cmd, Seq;
        public byte[] Payload;

        /// <summary>12-bit sensor value i (0 front, 1 floor, 2 light) as BuildCompleteType2SensorPayload packs it.</summary>
        public int Sensor(int i) => Payload[2 * i] | (Payload[2 * i + 1] << 8);

        public override string ToString()
        {
            string hex = BitConverter.ToString(Payload);
            if (Payload.Length != 7) return $"payload {hex}";
            int front = Sensor(0), floor = Sensor(1), light = Sensor(2);
            return $"front 0x{front:X3} ({(front == 0 ? "blocked" : "free")}), floor 0x{floor:X3} ({(floor > 0 ? "trap" : "no trap")}), "
                 + $"light 0x{light:X3} [{hex}]";
        }
    }

    /// <summary>One block of a program: its command, payload and whether the game answers it.</summary>
    public sealed class Block
    {
        public string Text;
        public Command_Type Cmd;
        public byte[] Payload = Array.Empty<byte>();
        public bool Answered = true;
        public int TimeoutMs = 10000;
    }

    public sealed class BlockDevice : IDisposable
    {
        readonly Pty pty = new Pty();
        readonly List<byte> rx = new List<byte>();
        byte seq;

        public string PortPath => pty.SlavePath;

        /// <summary>
        /// Parses "init, forward 20, right, forward 10, left, check": init, request, forward MM (10 mm a cell), left, right,
        /// stop, sensor HEXBYTES, check, end.
        /// </summary>
        public static List<Block> Parse(string program)
        {
            var blocks = new List<Block>();
            foreach (var part in program.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var b = new Block { Text = part };
                switch (words[0].ToLowerInvariant())
                {
                    case "init": b.Cmd = Command_Type.CT_ExecEvnt; break;
                    case "request": b.Cmd = Command_Type.CT_Request; break;
                    case "left": b.Cmd = Command_Type.CT_CAR_LEFTROLL; break;
                    case "right": b.Cmd = Command_Type.CT_CAR_RIGHTROLL; break;
                    case "stop": b.Cmd = Command_Type.CT_CAR_STOP; b.Answered = false; break;
                    case "check": b.Cmd = Command_Type.CT_CheckMission; b.Answered = false; break;
                    case "end": b.Cmd = Command_Type.CT_EndStep; b.Answered = false; break;
                    case "sensor":
                        b.Cmd = Command_Type.CT_SensorVal;
                        b.Payload = Convert.FromHexString(string.Concat(words.Skip(1)).Replace("-", ""));
                        break;
                    case "forward":
                        int mm = words.Length > 1 ? int.Parse(words[1]) : 10;
                        b.Cmd = Command_Type.CT_CAR_MOVE;
                        b.Payload = BitConverter.GetBytes(mm);
                        b.Text = $"forward {mm} mm ({mm / 10f:0.#} cell{(mm == 10 ? "" : "s")})";
                        b.TimeoutMs += mm * 200;
                        break;
                    default: throw new FormatException($"unknown block '{part}'");
                }
                blocks.Add(b);
            }
            return blocks;
        }

        /// <summary>Frames a command as the game reads it: 0x7C, cmd, seq, payload, CRC low, high (escaped), 0x7E.</summary>
        public static byte[] Frame(byte cmd, byte seq, byte[] payload)
        {
            var data = new List<byte> { cmd, seq };
            data.AddRange(payload ?? Array.Empty<byte>());
            ushort crc = CRC16L.Calc(data.ToArray(), data.Count);
            data.Add((byte)(crc & 0xFF));
            data.Add((byte)(crc >> 8));
            var frame = new List<byte> { HdlcUtil.StartFlag };
            foreach (var b in data) HdlcUtil.EncodeByte(frame, b);
            frame.Add(HdlcUtil.EndFlag);
            return frame.ToArray();
        }

        /// <summary>Writes raw bytes to the line (a test may send a damaged frame).</summary>
        public void WriteRaw(byte[] bytes) => pty.Write(bytes);

        /// <summary>Sends a command with the next seq; returns the answer with that seq, or null after timeoutMs.</summary>
        public Answer Send(Command_Type cmd, byte[] payload = null, int timeoutMs = 10000)
        {
            byte s = ++seq;
            pty.Write(Frame((byte)cmd, s, payload));
            return timeoutMs > 0 ? WaitAnswer(s, timeoutMs) : null;
        }

        Answer WaitAnswer(byte s, int timeoutMs)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                int end;
                while ((end = rx.IndexOf(HdlcUtil.EndFlag)) >= 0)
                {
                    var raw = rx.Take(end).ToList();
                    rx.RemoveRange(0, end + 1);
                    int start = raw.LastIndexOf(HdlcUtil.StartFlag);
                    if (start < 0) continue;
                    var d = HdlcUtil.Decode(raw.Skip(start + 1).ToList());
                    if (d.Count < 4 || CRC16L.Calc(d.ToArray(), d.Count - 2) != (d[^2] | (d[^1] << 8))) continue;
                    if (d[1] == s) return new Answer { Cmd = d[0], Seq = d[1], Payload = d.Skip(2).Take(d.Count - 4).ToArray() };
                }
                int left = timeoutMs - (int)clock.ElapsedMilliseconds;
                if (left <= 0) return null;
                rx.AddRange(pty.Read(left));
            }
        }

        /// <summary>
        /// Plays a program and writes what it sent and got to log; returns the answers (null where none came). A first
        /// "init" is sent again every second until the game answers (waitMs at most), as the player still has to choose
        /// the port. timeoutMs, when given, replaces each block's own answer timeout.
        /// </summary>
        public List<Answer> Play(string program, TextWriter log, int waitMs = 120000, int timeoutMs = 0)
        {
            var answers = new List<Answer>();
            var blocks = Parse(program);
            for (int i = 0; i < blocks.Count; i++)
            {
                var b = blocks[i];
                Answer answer = null;
                if (i == 0 && b.Cmd == Command_Type.CT_ExecEvnt)
                {
                    log.WriteLine($"> {b.Text} (until the game answers)");
                    var clock = Stopwatch.StartNew();
                    while (answer == null && clock.ElapsedMilliseconds < waitMs) answer = Send(b.Cmd, b.Payload, 1000);
                }
                else
                {
                    log.WriteLine($"> {b.Text} (seq {(byte)(seq + 1)})");
                    answer = Send(b.Cmd, b.Payload, timeoutMs > 0 ? timeoutMs : b.Answered ? b.TimeoutMs : 500);
                }
                if (!b.Answered && answer == null) log.WriteLine("  (no answer expected)");
                else if (answer == null) log.WriteLine("< no answer (timeout)");
                else log.WriteLine($"< seq {answer.Seq}: {answer}");
                log.Flush();
                answers.Add(answer);
            }
            return answers;
        }

        public void Dispose() => pty.Dispose();
    }
}
