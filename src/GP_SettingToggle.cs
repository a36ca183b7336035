/*
 * Colours txt_Target by the state of the Toggle on the same GameObject, using color_Checked when
 * it is on and color_Normal when it is off. The colour changes only after a value change following
 * Start, so the text keeps its own colour until then.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Allavex
{
    public class GP_SettingToggle : MonoBehaviour
    {
        private Toggle tog_My;

        [SerializeField] TMPro.TMP_Text txt_Target;
        [SerializeField] Color color_Normal;
        [SerializeField] Color color_Checked;

        void Start()
        {
            tog_My = GetComponent<Toggle>();

            tog_My.onValueChanged.AddListener((bool a) =>
            {
                if (tog_My.isOn)
                {
                    txt_Target.color = color_Checked;
                }
                else
                {
                    txt_Target.color = color_Normal;
                }
            });
        }
    }
}
