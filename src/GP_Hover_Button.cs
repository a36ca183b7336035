/*
 * Highlights a UI element while the pointer is over it: entering bolds txt_Target and tints
 * img_Target with color_Hover, and exiting restores normal style and color_Normal. Neither handler
 * checks for null, so both references must be assigned.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Allavex
{
    public class GP_Hover_Button : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] Image img_Target;
        [SerializeField] TMPro.TMP_Text txt_Target;

        [SerializeField] Color color_Hover = new Color((255.0f / 255.0f), (243.0f / 255.0f), (122.0f / 255.0f), 255.0f / 255.0f);
        [SerializeField] Color color_Normal = Color.white;

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
        {
            txt_Target.fontStyle = TMPro.FontStyles.Bold;
            img_Target.color = color_Hover;
        }
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
        {
            txt_Target.fontStyle = TMPro.FontStyles.Normal;
            img_Target.color = color_Normal;
        }
    }
}
