/*
 * Checks whether the grid cell in front of the character holds an obstacle, using an axis-aligned
 * box overlap. The facing comes from GP_CharacterManager, not from this object's rotation, and is
 * Front when no manager exists. The box sits on the rounded current cell plus one unit ahead,
 * spans one cell height above groundY, and ignores this object's own colliders.
 */
using UnityEngine;

namespace Allavex.CodingBlock
{
    [DisallowMultipleComponent]
    public class GP_SensorFront : MonoBehaviour
    {
        [Header("Grid / Ground")]
        [SerializeField] private float groundY = 0f;
        [SerializeField] private float cellHeight = 1f;

        [Header("Probe Box")]
        [SerializeField] float halfXZ = 0.45f;
        /// <summary>
        /// Extra vertical half-height beyond half a cell.
        /// </summary>
        [SerializeField] float ySlack = 0.01f;

        [Header("Obstacle")]
        [SerializeField] private LayerMask obstacleMask;
        [SerializeField] private bool includeTriggers = false;
        [SerializeField] private bool syncTransformsEachQuery = false;

        [Header("Debug")]
        [SerializeField] private bool debugLog = false;
        [SerializeField] private bool debugGizmos = false;

        /// <summary>
        /// Holds up to 8 overlaps; any single valid hit is enough to report blocked.
        /// </summary>
        private readonly Collider[] _hits = new Collider[8];

        private Direction CurrentDirection => GP_CharacterManager.Instance ? GP_CharacterManager.Instance.CurrentDirection : Direction.Front;
        public bool IsBlockedNextCell()
        {
            if (syncTransformsEachQuery) Physics.SyncTransforms();    // 방금 SetPosition 했다면 한 번 동기화

            Vector3 fwd = DirToVec(CurrentDirection);
            Vector3 center = NextCellCenter(fwd);
            // Example: cellHeight 1 and ySlack 0.01 give half extents (0.45, 0.51, 0.45).
            Vector3 half = new Vector3(halfXZ, cellHeight * 0.5f + ySlack, halfXZ);

            int count = Physics.OverlapBoxNonAlloc(
                center,
                half,
                _hits,
                Quaternion.identity,
                obstacleMask,
                includeTriggers ? QueryTriggerInteraction.Collide : QueryTriggerInteraction.Ignore
            );

            if (debugLog) Debug.Log($"[FrontSensor] hits={count} center={center} half={half} mask=0x{obstacleMask.value:X}");

            for (int i = 0; i < count; i++)
            {
                var c = _hits[i];
                // Skips slots whose collider was destroyed.
                if (!c) continue;
                // Colliders on this object or its children never count as obstacles.
                if (c.transform == transform || c.transform.IsChildOf(transform)) continue;

                if (debugLog) Debug.Log($"[FrontSensor] HIT {c.name} (layer={LayerMask.LayerToName(c.gameObject.layer)}, trigger={c.isTrigger})");
                return true;
            }
            return false;
        }

        static Vector3 DirToVec(Direction d)
        {
            switch (d)
            {
                case Direction.Left: return Vector3.left;
                case Direction.Back: return Vector3.back;
                case Direction.Right: return Vector3.right;
                default: return Vector3.forward;
            }
        }

        /// <summary>
        /// Example: position (2.4, 0, 3.6) facing Right with groundY 0 gives the center (3, 0.5,
        /// 4).
        /// </summary>
        private Vector3 NextCellCenter(Vector3 fwd)
        {
            // 현재 셀 중심 x,z (반올림) + 전방 1칸
            return new Vector3(
                Mathf.Round(transform.position.x) + fwd.x,
                groundY + cellHeight * 0.5f,
                Mathf.Round(transform.position.z) + fwd.z
            );
        }

        /// <summary>
        /// Keeps the box dimensions positive and the slack non-negative.
        /// </summary>
        void OnValidate()
        {
            halfXZ = Mathf.Max(0.01f, halfXZ);
            cellHeight = Mathf.Max(0.01f, cellHeight);
            ySlack = Mathf.Max(0f, ySlack);
        }
    }
}
