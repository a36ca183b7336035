/*
 * Button on the same object that opens the settings popup through the settings manager.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Allavex.CodingBlock
{
    public class GP_SettingCall : MonoBehaviour
    {
        private Button btn_My;

        private void Start()
        {
            btn_My = GetComponent<Button>();
            btn_My.onClick.AddListener(() => { GP_Manager_Setting.Inn.Set_Popup(true); });
        }
    }
}
