/*
 * Reports whether the character stands on a trap by casting one ray straight down from just above
 * the locomotion's base height. On a hit it stores the collider's GP_Trap in GP_StepController.
 */
using UnityEngine;

namespace Allavex.CodingBlock
{
    [RequireComponent(typeof(GP_Locomotion))]
    public class GP_SensorFloor : MonoBehaviour
    {

        [Header("Trap Detection")]
        [SerializeField] private LayerMask trapMask;
        /// <summary>
        /// The ray starts this far above the base height, so the floor just below still counts as a
        /// hit.
        /// </summary>
        [SerializeField] private float rayStartYOffset = 0.2f;
        [SerializeField] private float rayLength = 1f;
        [SerializeField] private bool debugLog = true;

        GP_Locomotion loco;

        void Awake()
        {
            loco = GetComponent<GP_Locomotion>();
        }
        public bool FloorIsTrap()
        {
            // 발 높이에서 아래로 Ray 한 번
            Vector3 origin = new Vector3(transform.position.x,(loco ? loco.BaseY : transform.position.y) + rayStartYOffset,transform.position.z);

            // Only colliders on trapMask within rayLength count.
            if (Physics.Raycast(origin, Vector3.down, out var hit, rayLength, trapMask))
            {
                if (debugLog)
                    Debug.Log($"[FloorTrap] HIT {hit.collider.name} layer={LayerMask.LayerToName(hit.collider.gameObject.layer)}");
                // Stores the trap component before returning true; a collider without GP_Trap
                // stores null.
                GP_StepController.Inn.trap = hit.collider.GetComponent<GP_Trap>();
                return true;
            }
            else
            {
                if (debugLog)
                    Debug.Log($"[FloorTrap] no hit");
                return false;
            }
        }
    }
}
