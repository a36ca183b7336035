/*
 * Gives a light level by casting one ray straight up from the object: any hit on shadeMask layers
 * within rayLength gives shadeLevel, otherwise openLevel.
 */
using UnityEngine;

namespace Allavex.CodingBlock
{
    [DisallowMultipleComponent]
    public class GP_SensorLight : MonoBehaviour
    {
        [Header("Shade Detection")]
        [SerializeField] private LayerMask shadeMask;
        [SerializeField] private float rayLength = 10f;
        [SerializeField, Range(0f, 1f)] private float openLevel = 1f;
        [SerializeField, Range(0f, 1f)] private float shadeLevel = 0f;

        /// <summary>
        /// 머리 위가 가려져 있으면 어두움, 아니면 밝음 (0..1)
        /// </summary>
        public float LightLevel()
        {
            // A mask of 0 hits nothing, so the result is then always openLevel.
            if (Physics.Raycast(transform.position, Vector3.up, out var hit, rayLength, shadeMask))
            {
                return shadeLevel;
            }
            return openLevel;
        }
    }
}
