/*
 * Plays the configured clip with its sound type and loop flag when a pointer press on this object
 * is released.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Allavex.CodingBlock
{
    public class GP_SoundSetter : MonoBehaviour, IPointerUpHandler
    {
        [SerializeField] private string name_Clip = "01_BUTTON";
        [SerializeField] private Type_Sound type_Sound;
        [SerializeField] private bool isLoop;

        public void OnPointerUp(PointerEventData eventData)
        {
            GP_Manager_Sound.Inn.Set_Sound(name_Clip, type_Sound, isLoop);
        }
    }
}
