/*
 * Simulates the device side of a framed serial protocol. SerialReadRoutine collects bytes into
 * frames, and TryParseReceived unescapes them and checks the CRC. Each valid frame is then posted
 * to the Unity context captured in the constructor, where RecvPacket updates step state, moves or
 * turns the character and schedules a reply. Replies go through SendPacket, which waits the given
 * delay, then writes the start flag, the escaped body, a little-endian CRC and the end flag to the
 * port. Every reply carries the CT_EvtAck command and echoes the received sequence byte, and
 * CloseSerialPort nulls the port, which ends the read loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Allavex.CodingBlock
{
    public class GP_PacketManager
    {
        /// <summary>
        /// May be null: SendPacket then skips the write, and CloseSerialPort sets it to null so
        /// SerialReadRoutine's loop stops.
        /// </summary>
        SerialPort serialPort;
        /// <summary>
        /// Captured from the thread that runs the constructor (GP_ProgramManager.SetSerialPort
        /// calls it from a MonoBehaviour method), so frames read in SerialReadRoutine reach
        /// RecvPacket through Post on that context.
        /// </summary>
        SynchronizationContext unityContext;
        CancellationTokenSource timeout = null;
        GP_CharacterManager character;
        /// <summary>
        /// Command byte placed at the front of every outgoing frame, whatever command was received.
        /// </summary>
        readonly byte command = (byte)Command_Type.CT_EvtAck;

        /// <summary>
        /// Holds the raw bytes of the frame in progress, flags and escapes included, until an end
        /// flag arrives.
        /// </summary>
        private List<byte> rxBuffer = new List<byte>();
        public GP_PacketManager(SerialPort port)
        {
            this.serialPort = port;
            unityContext = SynchronizationContext.Current;
        }

        /// <summary>
        /// Runs on the captured context once per valid frame. It is async void, so callers cannot
        /// await it; the only awaited step is the forward/backward move.
        /// </summary>
        public async void RecvPacket(byte cmd, byte seq, byte[] payload = null)
        {
            // CT_EndStep clears IsEndStep before the guard below, so an end-step frame is not
            // dropped by that flag and handling reopens for later frames.
            if((Command_Type)cmd == Command_Type.CT_EndStep)
            {
                GP_ProgramManager.Instance.IsEndStep = false;
            }

            // While a step has ended or an event is running, frames get no reply at all, including
            // CT_Request.
            if (GP_ProgramManager.Instance.IsEndStep || GP_ProgramManager.Instance.IsEvent)
            { return; }

            // Func_Walk is called for every frame that passes the guard, before the command is
            // examined.
            GP_StepController.Inn.Func_Walk();
            // IsMoveContents chooses between moving the character and only passing motion commands
            // to Func_SignCheck; commands not listed in either switch get no reply.
            if (GP_StepController.Inn.IsMoveContents)
            {
                switch ((Command_Type)cmd)
                {
                    // In this mode stop, reset and acknowledgement frames are accepted silently,
                    // with no reply.
                    case Command_Type.CT_CAR_STOP:
                    case Command_Type.CT_Reset:
                    case Command_Type.CT_EvtAck:
                        break;
                    case Command_Type.CT_Request:
                        GeneratorPacketType2(seq, 500); // 주기적인 ACK를 요청할 경우 응답(자율차량 로직)
                        break;
                    case Command_Type.CT_ExecEvnt:
                        GeneratorPacketType1(seq); // 초기화 패킷을 요청한 경우 응답(자율차량 로직)
                        break;
                    case Command_Type.CT_CAR_MOVE: // 전진, 후진
                        // The payload becomes a cell count, and the reply is scheduled only after
                        // MoveAsync completes. It then waits 2000 ms scaled by moveDelper, which
                        // is 1000 ms with the default 0.5.
                        int value = ParseCellsFromPayload(payload);
                        await CharacterMove(value);
                        GeneratorPacketType2(seq, 2000);
                        break;
                    case Command_Type.CT_CAR_LEFTROLL: // 좌회전
                        // CharacterRotate is async void, so the turn is not awaited and the 2000
                        // ms reply timer starts at once, alongside the rotation.
                        CharacterRotate(Direction.Left);
                        GeneratorPacketType2(seq, 2000);
                        break;
                    case Command_Type.CT_CAR_RIGHTROLL: // 우회전
                        CharacterRotate(Direction.Right);
                        GeneratorPacketType2(seq, 2000);
                        break;
                    case Command_Type.CT_SensorVal: // 새로운 프로토콜(2025-5-8)
                        GP_StepController.Inn.Func_PayloadReady();
                        // BitConverter.ToString renders the payload as dash-separated hex, so
                        // {0x01, 0xAB} gives "01-AB". The payload from TryParseReceived is never
                        // null, at worst empty.
                        GP_StepController.Inn.Set_PayloadValue(BitConverter.ToString(payload));
                        GeneratorPacketType2(seq, 500); // 주기적인 ACK를 요청할 경우 응답(자율차량 로직)
                        break;
                    case Command_Type.CT_CheckMission:
                        // A mission check gets no reply in either mode.
                        GP_CharacterManager.Instance.CheckMission();
                        break;
                }
            }
            else
            {
                switch ((Command_Type)cmd)
                {
                    case Command_Type.CT_Request:
                        GeneratorPacketType2(seq, 500); // 주기적인 ACK를 요청할 경우 응답(자율차량 로직)
                        break;
                    case Command_Type.CT_ExecEvnt:
                        GeneratorPacketType1(seq); // 초기화 패킷을 요청한 경우 응답(자율차량 로직)
                        break;
                    case Command_Type.CT_CAR_MOVE: // 전진, 후진
                    case Command_Type.CT_CAR_STOP:
                    case Command_Type.CT_CAR_LEFTROLL: // 좌회전
                    case Command_Type.CT_CAR_RIGHTROLL: // 우회전
                        // In this mode motion commands do not move the character; the raw command
                        // byte goes to Func_SignCheck and a 500 ms reply follows.
                        GP_StepController.Inn.Func_SignCheck(cmd);
                        GeneratorPacketType2(seq, 500); // 주기적인 ACK를 요청할 경우 응답(자율차량 로직)
                        break;
                    case Command_Type.CT_CheckMission:
                        GP_CharacterManager.Instance.CheckMission();
                        break;
                }
            }
        }

        /// <summary>
        /// Reads a 32-bit little-endian distance in millimetres from the first four payload bytes
        /// and converts it at 10 mm per cell. A null or shorter payload means one cell. Example: F4
        /// 01 00 00 is 500 mm, which gives 50 cells.
        /// </summary>
        private static int ParseCellsFromPayload(byte[] payload)
        {
            if (payload == null || payload.Length < 4)
                return 1;

            // 리틀 엔디안: payload[0]이 LSB
            int distanceMm =
                payload[0]
              | (payload[1] << 8)
              | (payload[2] << 16)
              | (payload[3] << 24);

            // A set top bit in payload[3] makes the value negative, and it is clamped to zero
            // cells.
            if (distanceMm < 0) distanceMm = 0;

            // 10mm = 1cell 규칙
            int cells = Mathf.RoundToInt(distanceMm / 10f);
            // Mathf.RoundToInt rounds halves to the nearest even number, so 15 mm gives 2 cells
            // and 25 mm also gives 2.
            return cells;
        }
        /// <summary>
        /// Awaited by RecvPacket, so the move reply is sent only once the character has finished
        /// moving.
        /// </summary>
        private async Task CharacterMove(int cells)
        {
            await GP_CharacterManager.Instance.MoveAsync(cells);
        }
        /// <summary>
        /// async void, so the caller continues immediately without waiting for the rotation.
        /// </summary>
        private async void CharacterRotate(Direction dir)
        {
            await GP_CharacterManager.Instance.RotateAsync(dir);
        }

        private async void CharacterLedChange()
        {

        }

        /// <summary>
        /// 시뮬 : 시뮬레이터의 초기화 설정 패킷 (동시 실행)
        /// </summary>
        /// <param name="seq"></param>
        private void GeneratorPacketType1(byte seq)
        {
            // speedLeft, speedRight, extInput, lineThre, markInput, rightCdsVal, leftCdsVal, uSForward/10, uSRight/10, uSLeft/10, uSRearRight/10, uSRearLeft/10
            var payload = new byte[]
            {
                0xBA, 0x0E, 0xB8, 0x0E, 0xE5, 0x05, 0x01, 0xE8, 0x03, 0xBC,
                0x0E, 0x99, 0x0E, 0xC1, 0x0D, 0x94, 0x11, 0x50, 0x0E, 0x00,
                0x00, 0xB0, 0x06, 0xBF, 0x00
            };

            // 센서값 조정
            ushort rightCdsVal = 0x0800;        // 2048
            ushort leftCdsVal = 0x0800;         // 2048
            ushort lineThre = 0xC0;             // 192

            // Each value overwrites two bytes of the fixed table in BitConverter's machine byte
            // order: rightCdsVal at offsets 10–11, leftCdsVal at 12–13 and lineThre at 14–15. The
            // other bytes are sent as listed.
            Array.Copy(BitConverter.GetBytes(rightCdsVal), 0, payload, 10, sizeof(ushort));
            Array.Copy(BitConverter.GetBytes(leftCdsVal), 0, payload, 12, sizeof(ushort));
            Array.Copy(BitConverter.GetBytes(lineThre), 0, payload, 14, sizeof(ushort));

            // Sent with no delay, unlike the sensor replies.
            SendPacket(command, seq, payload);
        }

        /// <summary>
        /// 시뮬 : 캐릭터 이동, 회전 후 요청하는 복합 센서값 응답 패킷
        /// </summary>
        /// <param name="seq"></param>
        private void GeneratorPacketType2(byte seq, int delay)
        {
            // If building the sensor payload throws, the error is logged and no reply is sent.
            try
            {
                var payload = GP_CharacterManager.Instance.BuildCompleteType2SensorPayload(true);
                // The delay is scaled by moveDelper, so 500 ms becomes 250 ms at the default 0.5;
                // the int cast drops any fraction.
                SendPacket(command, seq, payload, (int)(delay * GP_ProgramManager.Instance.moveDelper));
            }
            catch (Exception e)
            {
                Debug.LogError($"Generator Packet error: {e}");
                return;
            }
        }

        /// <summary>
        /// Sends the same sensor payload as GeneratorPacketType2, but with no delay.
        /// </summary>
        private void GeneratorPacketSensor(byte seq)
        {
            var payload = GP_CharacterManager.Instance.BuildCompleteType2SensorPayload(true);
            SendPacket(command, seq, payload);
        }

        private async Task GeneratorPacketLed(byte seq, byte[] payload)
        {
            try
            {
                // Red, Blue, Green, Rainbow, Blink
                var _payload = new byte[]
                {
                    seq, (byte)Command_Type.CT_LedControl, 0x00, 0x00, 0x00
                };
                // The five-byte payload is seq, the CT_LedControl code and three zero bytes, sent
                // after 500 ms.
                SendPacket(command, seq, _payload, 500);
            }
            catch (Exception e)
            {
                Debug.LogError($"LedAsync error: {e}");
                return;
            }
        }

        /// <summary>
        ///  서버 : 패킷 생성
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="seq"></param>
        /// <param name="payload"></param>
        public async void SendPacket(byte cmd, byte seq, byte[] payload = null, int delay = 0)
        {
            // A zero delay completes at once. Each call waits on its own, so frames go out in the
            // order their delays end, not the order of calls: a 500 ms reply requested after a
            // 2000 ms one is written first.
            await Task.Delay(delay);

            var dataPacket = new List<byte>() { cmd, seq };
            if (payload != null && payload.Length > 0)
                dataPacket.AddRange(payload);

            // The CRC covers the unescaped cmd, seq and payload, not the flags.
            ushort _crc = CRC16L.Calc(dataPacket.ToArray(), dataPacket.Count);

            List<byte> encodedData = new List<byte>();
            // Flags are added raw; only body and CRC bytes pass through EncodeByte, so a flag
            // value inside the data is escaped.
            encodedData.Add(HdlcUtil.StartFlag);
            foreach (var b in dataPacket)
            {
                HdlcUtil.EncodeByte(encodedData, b);
            }

            // Low CRC byte first, matching how TryParseReceived reads it back.
            HdlcUtil.EncodeByte(encodedData, (byte)(_crc & 0xFF));// CRC-L (Low Byte)
            HdlcUtil.EncodeByte(encodedData, (byte)((_crc >> 8) & 0xFF));// CRC-H (High Byte)
            encodedData.Add(HdlcUtil.EndFlag);

            // With a null port the frame is built and then dropped.
            serialPort?.Write(encodedData.ToArray(), 0, encodedData.Count);
        }

        /// <summary>
        /// Expects raw to be one whole frame, from start flag to end flag. Any length, flag or CRC
        /// failure returns false, with the outputs zeroed or null.
        /// </summary>
        public bool TryParseReceived(List<byte> raw, out byte cmd, out byte seq, out byte[] payload)
        {
            cmd = 0;
            seq = 0;
            payload = null;

            // 프레임 길이 및 시작/끝 바이트 체크
            if (raw.Count < 5 || raw[0] != HdlcUtil.StartFlag || raw[raw.Count - 1] != HdlcUtil.EndFlag)
                return false;

            // 시작/종료 제외한 이스케이프 처리된 부분 디코딩
            var core = raw.Skip(1).Take(raw.Count - 2).ToList();
            var decoded = HdlcUtil.Decode(core);

            // After unescaping, the minimum is cmd and seq plus the two CRC bytes.
            if (decoded.Count < 4) // cmd + seq + CRC(2)
                return false;

            // CRC 추출 및 계산
            int crcIndex = decoded.Count - 2;
            // The CRC is read little-endian from the last two decoded bytes and recomputed over
            // every byte before them.
            ushort receivedCrc = (ushort)(decoded[crcIndex] | (decoded[crcIndex + 1] << 8));
            ushort calcCrc = CRC16L.Calc(decoded.ToArray(), crcIndex);

            if (receivedCrc != calcCrc)
            {
                Debug.LogError("CRC16L Error (수신 패킷 무시)");
                return false;
            }

            // 데이터 추출
            cmd = decoded[0];
            seq = decoded[1];
            // The payload is the bytes between seq and the CRC. A frame of only cmd, seq and CRC
            // gives an empty array, not null.
            payload = crcIndex > 2 ? decoded.Skip(2).Take(crcIndex - 2).ToArray() : Array.Empty<byte>();

            return true;
        }

        /// <summary>
        /// Coroutine started by GP_ProgramManager.SetSerialPort. Each frame it drains all available
        /// bytes, then yields, and it stops once the port is null or closed.
        /// </summary>
        public IEnumerator SerialReadRoutine()
        {
            while ((serialPort != null) && serialPort.IsOpen)
            {
                try
                {
                    while (serialPort.BytesToRead > 0)
                    {
                        byte b = (byte)serialPort.ReadByte();
                        // Bytes before the start flag also go into the buffer, so a frame preceded
                        // by noise fails the start-flag check and is discarded whole.
                        rxBuffer.Add(b);

                        if (b == HdlcUtil.EndFlag)
                        {
                            // Declared inside the loop, so each posted lambda captures its own
                            // values.
                            byte cmd, seq; byte[] payload;
                            if (TryParseReceived(rxBuffer, out cmd, out seq, out payload))
                            {
                                // Post queues RecvPacket on the captured context instead of
                                // running it here, so the drain loop keeps reading.
                                unityContext.Post(_ =>
                                {
                                    RecvPacket(cmd, seq, payload);
                                }, null);
                            }
                            else
                            {
                                Debug.LogError("[수신 파싱 실패] CRC 오류 or 구조 에러");
                            }

                            // Cleared after every end flag, whether parsing succeeded or not.
                            rxBuffer.Clear();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any read or parse exception ends the coroutine, and reading resumes only if
                    // SerialReadRoutine is started again.
                    Debug.Log(e.Message);
                    yield break;
                }

                yield return null;
            }
        }

        async void StartTimeoutAsync(float sec)
        {
            timeout = new CancellationTokenSource();
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(sec), timeout.Token);
                if (GP_ProgramManager.Instance.IsStartStep)
                {

                }
            }
            catch (TaskCanceledException) { /* 정상 취소 → 무시 */ }
        }

        /// <summary>
        /// 시리얼 포트 닫기
        /// </summary>
        public void CloseSerialPort()
        {
            // Close and dispose errors are swallowed, and the field is nulled either way, which
            // stops SerialReadRoutine at its next check.
            try
            {
                if (serialPort is not null)
                {
                    if (serialPort.IsOpen) serialPort.Close();
                    serialPort.Dispose();
                }
            }
            catch { /* 무시 */ }
            serialPort = null;
        }
    }
}
