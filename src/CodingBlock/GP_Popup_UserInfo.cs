/*
 * Shows the user info popup. Opening first runs a credit check behind a network block, and only in
 * its reply fills the name, licence and credit fields and fades the popup in; closing fades it out
 * and deactivates it. The edit and unregister buttons each ask for confirmation before opening
 * their web page.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using DG.Tweening;
using TMPro;

namespace Allavex.CodingBlock
{
    public class GP_Popup_UserInfo : MonoBehaviour
    {
        [SerializeField] private CanvasGroup group_UserInfo;

        [SerializeField] private TMP_Text txt_Name;
        [SerializeField] private TMP_Text txt_Licence;
        [SerializeField] private TMP_Text txt_Credit;

        [SerializeField] private Button[] btn_Close;

        [SerializeField] private Button btn_Unregister;
        [SerializeField] private Button btn_FixInfo;

        private void Start()
        {
            for (int i = 0; i < btn_Close.Length; i++)
            {
                btn_Close[i].onClick.AddListener(() => { Set_InfoPopup(false); });
            }

            btn_FixInfo.onClick.AddListener(()=> { Func_LinkButton("EditMyInfo", "https://www.learning-portal.example/page/mypage.php"); });
            btn_Unregister.onClick.AddListener(() => {Func_LinkButton("unregiUser","https://www.learning-portal.example/page/mypage.php?page_code=leave");});
        }
        public void Func_LinkButton(string textKey, string url)
        {
            // Labels and callbacks are passed in the opposite order from the play prompt in
            // GP_ContentsButton, keeping the URL action in the same position as the Yes label.
            GP_PopupManager.Instance.ResultPopupShow(textKey, "Cancle", "Yes", null, () => { Application.OpenURL(url); }, false);
        }

        public void Set_InfoPopup(bool isOn)
        {
            if (isOn)
            {
                Func_CreditCheck(()=> {
                    Set_Info();

                    group_UserInfo.alpha = 0f;
                    group_UserInfo.interactable = false;
                    group_UserInfo.gameObject.SetActive(true);
                    group_UserInfo.DOFade(1f, 0.3f).OnComplete(() => { group_UserInfo.interactable = true; });
                });
            }
            else
            {
                group_UserInfo.interactable = false;
                group_UserInfo.DOFade(0f, 0.3f).OnComplete(() => { group_UserInfo.gameObject.SetActive(false); });
            }
        }
        private void Set_Info()
        {
            txt_Name.text = GP_ProgramManager.Instance.user.name;

            // licence and expairedDate are read at the same index, so both lists must line up.
            // Only the first "storybuilder" entry is shown, and with none the licence text is left
            // as it was.
            for (int i = 0; i < GP_ProgramManager.Instance.user.licence.Count; i++)
            {
                if (string.Compare(GP_ProgramManager.Instance.user.licence[i], "storybuilder") == 0)
                {
                    string[] arr_Date = GP_ProgramManager.Instance.user.expairedDate[i].Split(' ');
                    DateTime date_Login = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
                    DateTime date_Until = Convert.ToDateTime(DateTime.Now.ToString(arr_Date[0]));

                    // Today minus the expiry date part, so an expiry ten days ahead gives -10 and
                    // prints as "D-10".
                    TimeSpan GapDate_Left = date_Login - date_Until;

                    txt_Licence.text = string.Format("D{0} <size=13>(~{1})", GapDate_Left.Days, arr_Date[0]); 
                    break;
                }
            }
        }

        private void Func_CreditCheck(UnityAction act = null)
        {
            GP_PopupManager.Instance.Set_NetworkBlock(true);
            GP_AICreditNetwork.Inn.Func_CreditCheck(() => {
                // Shows element 1 of the credit info array, then lifts the block before running
                // the caller's action.
                txt_Credit.text = GP_AICreditNetwork.Inn.Func_GetMyCreditInfo()[1];
                GP_PopupManager.Instance.Set_NetworkBlock(false);

                act?.Invoke();
            });
        }
    }
}
