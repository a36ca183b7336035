/*
 * Acts as a scene-wide singleton facade over one locomotion component and three sensors on the
 * same GameObject. Movement, rotation, direction and mission checks are forwarded to locomotion.
 * Sensor reads return neutral defaults (false, 0, Front) when a reference is missing. The sensor
 * states are also packed into a 12-bit-per-channel byte payload.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Allavex.CodingBlock
{
    /// <summary>
    /// Running Awake at order -200 sets Instance before the Awake of scripts with the default order
    /// 0.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public class GP_CharacterManager : MonoBehaviour
    {
        public static GP_CharacterManager Instance { get; private set; }

        [Header("References (auto if empty)")]
        [SerializeField] private GP_Locomotion locomotion;
        [SerializeField] private GP_SensorFront sensorFront;
        [SerializeField] private GP_SensorFloor sensorFloor;
        [SerializeField] private GP_SensorLight sensorLight;

        [Header("Front binary override (Option A)")]
        [Tooltip("전방만 이진(막힘/통로)으로 강제, 바닥/빛은 연속값 유지")]
        [SerializeField] private bool forceBinaryFrontOnly = true;
        [Tooltip("통로(high)일 때 보낼 12bit 값")]
        [SerializeField] private ushort frontWhenFree = 0xEBC;
        [Tooltip("막힘(low)일 때 보낼 12bit 값")]
        [SerializeField] private ushort frontWhenBlock = 0x000;

        /// <summary>
        /// Falls back to Front when no locomotion is present, matching the default of the helpers
        /// below.
        /// </summary>
        public Direction CurrentDirection =>
            locomotion ? locomotion.CurrentDirection : Direction.Front;


        /// <summary>
        /// 목적지 도달 시 행동
        /// </summary>
        public Action DestinationReached;
        public Action itemReached;

        public Action MissionFailed;

        public Action StepReached;

        public bool IsBusy => locomotion && locomotion.IsBusy;
        private void Awake()
        {
            // A second instance removes its whole GameObject, not just this component, so only the
            // first one survives.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;

            // Only empty references are filled from this GameObject; if a component is absent the
            // field stays null.
            if (!locomotion) locomotion = GetComponent<GP_Locomotion>();
            if (!sensorFront) sensorFront = GetComponent<GP_SensorFront>();
            if (!sensorFloor) sensorFloor = GetComponent<GP_SensorFloor>();
            if (!sensorLight) sensorLight = GetComponent<GP_SensorLight>();
        }

        // ---- Direction helpers ----
        /// <summary>
        /// 현재 방향을 3D 벡터로 변환
        /// </summary>
        public Vector3 DirToVector3(Direction d)
        {
            switch (d)
            {
                // Front is +Z and Right is +X, consistent with DirToAngleY, where a 90 degree yaw
                // turns +Z into +X.
                case Direction.Front: return new Vector3(0f, 0f, 1f);
                case Direction.Right: return new Vector3(1f, 0f, 0f);
                case Direction.Back: return new Vector3(0f, 0f, -1f);
                case Direction.Left: return new Vector3(-1f, 0f, 0f);
                default: return Vector3.forward;
            }
        }

        /// <summary>
        /// 방향에 해당하는 Y축 회전 각도.
        /// </summary>
        public float DirToAngleY(Direction d)
        {
            switch (d)
            {
                case Direction.Front: return 0f;
                case Direction.Right: return 90f;
                case Direction.Back: return 180f;
                case Direction.Left: return 270f;
                default: return 0f;
            }
        }

        /// <summary>
        /// 현재 방향에서 왼쪽으로 회전 시킴.
        /// </summary>
        public Direction RotateLeft(Direction d) => (Direction)(((int)d + 3) % 4);

        /// <summary>
        /// 현재 방향에서 오른쪽으로 회전 시킴.
        /// </summary>
        public Direction RotateRight(Direction d) => (Direction)(((int)d + 1) % 4);

        /// <summary>
        /// 이동 명령
        /// </summary>
        public Task MoveAsync(int cells) => locomotion ? locomotion.MoveAsync(cells) : Task.CompletedTask;

        /// <summary>
        /// 회전 명령
        /// </summary>
        public Task RotateAsync(Direction dir) => locomotion ? locomotion.RotateAsync(dir) : Task.CompletedTask;

        /// <summary>
        /// 이동 혹은 회전 후 미션의 목적지에 도달했는지 확인
        /// => 본 메소드 실행해야 성공/실패 팝업 뜸.
        /// </summary>
        public void CheckMission()
        {
            // Without locomotion nothing happens, so no success or failure result is produced.
            if (locomotion)
            {
                locomotion.CheckMissionFail();
            }
        }

        /// <summary>
        /// 즉시 방향 전환.
        /// </summary>
        public void SetDirectionInstant(Direction d)
        {
            if (locomotion)
            {
                locomotion.SetDirectionInstant(d);
            }
        }

        /// <summary>
        /// 전방 센서 전용: 로우일 때만 막힘(프로토콜), 하이면 장애물 아님.
        /// </summary>
        public bool FrontSensorBlocked() =>
            sensorFront && sensorFront.IsBlockedNextCell();

        /// <summary>
        /// Forward distance in 1-cell units.
        /// Returns 1 when the next cell is blocked, otherwise 0.
        /// </summary>
        public float FrontDistance()
        {
            if (!sensorFront) return 0f;
            return sensorFront.IsBlockedNextCell() ? 1 : 0;
        }

        public bool FloorIsTrap()
        {
            if (!sensorFloor) return false;
            return sensorFloor.FloorIsTrap();
        }

        public float LightLevel()
        {
            if (!sensorLight) return 0f;
            return sensorLight.LightLevel();
        }
        public byte LightLevelByte()
        {
            float v = LightLevel();
            // Maps 0 to 1 light onto 0 to 255, for example 0.2 becomes 51; out-of-range values
            // clamp, so 1.5 gives 255.
            return (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
        }

        // ---------------------------------------- Foot 함수
        private static ushort To12Bit(float n01)
        {
            // Input is clamped first, so values outside 0 to 1 saturate at 0 or 4095; 0.25 becomes
            // RoundToInt(1023.75) = 1024.
            n01 = Mathf.Clamp01(n01);
            return (ushort)Mathf.Clamp(Mathf.RoundToInt(n01 * 4095f), 0, 4095);
        }

        /// <summary>
        /// Tile 타입 센서값 7바이트 생성.
        /// </summary>
        /// <returns></returns>
        public byte[] BuildCompleteType2SensorPayload(bool useFrontCell = true)
        {
            ushort fr, fl, li;

            // The two paths encode the floor differently. Here a trap gives 4095 and a clear floor
            // gives 0. The other path sends 0 for a trap and 4095 for a clear floor, and sends
            // front as 0 when blocked and 4095 when free.
            if (forceBinaryFrontOnly)
            {
                // 전방: {frontWhenBlock, frontWhenFree}
                fr = sensorFront.IsBlockedNextCell() ? frontWhenBlock : frontWhenFree;

                fl = To12Bit((FloorIsTrap() ? 1f : 0f));
                li = To12Bit(LightLevel());
            }
            else
            {
                // 기존 연속값 경로 유지
                float front01 = (sensorFront && sensorFront.IsBlockedNextCell()) ? 0f : 1f;
                fl = To12Bit((sensorFloor.FloorIsTrap() ? 0f : 1f));
                li = To12Bit(LightLevel());
                fr = To12Bit(front01);
            }

            // Only bytes 0 to 5 are written; byte 6 keeps the zero that array creation gives it.
            byte[] response = new byte[7];

            // Each channel is stored low byte first, for example 4095 (0x0FFF) becomes 0xFF then
            // 0x0F.
            response[0] = (byte)(fr & 0xFF);
            response[1] = (byte)(fr >> 8);
            response[2] = (byte)(fl & 0xFF);
            response[3] = (byte)(fl >> 8);
            response[4] = (byte)(li & 0xFF);
            response[5] = (byte)(li >> 8);

            return response;
        }
    }
}
