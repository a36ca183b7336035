/*
 * Lobby panel that opens the user info popup from its button. Each time it is enabled, it shows
 * the signed-in user's name if a user with a non-empty email is present.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using DG.Tweening;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Allavex.CodingBlock
{
    public class GP_Lobby_Contents : MonoBehaviour
    {
        [SerializeField] private Button btn_UserInfo;
        [SerializeField] private TMP_Text txt_Name;

        [SerializeField] private GP_Popup_UserInfo info_User;
        [SerializeField] private Button[] btn_Contents;
        [SerializeField] private GP_ContetntsDetail popup_Detail;

        private void Start()
        {
            btn_UserInfo.onClick.AddListener(()=> { info_User.Set_InfoPopup(true); });
        }

        private void OnEnable()
        {
            if(GP_ProgramManager.Instance.user != null && !string.IsNullOrEmpty(GP_ProgramManager.Instance.user.email))
            {
                btn_UserInfo.gameObject.SetActive(true);
                // Name in bold, followed by the localized "Nim" text at size 22; with no such user
                // the button and label are left unchanged.
                txt_Name.text = string.Format("<b>{0}</b> <size=22>{1}", GP_ProgramManager.Instance.user.name, GP_Manager_SceneText.Inn.Get_Text("Nim"));
            }
        }
    }
}
