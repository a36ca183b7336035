/*
 * Drives a detail popup for one content entry. Set_DetailPopup with an index shows that entry's
 * title and thumbnail and fades in, while a negative index, sent by every close button, fades it
 * out. The index chosen on open is kept so the Go Game button can load the matching scene after a
 * fade.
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
    public class GP_ContetntsDetail : MonoBehaviour
    {
        [SerializeField] private CanvasGroup group_Detail;
        [SerializeField] private TMP_Text txt_Title;

        [SerializeField] private Button btn_GoStory;
        [SerializeField] private Button btn_GoGame;
        [SerializeField] private Button[] btn_Close;

        [SerializeField] private GameObject[] obj_Thumb;
        [SerializeField] private string[] name_Scene;

        /// <summary>
        /// Starts at -1, and Go Game indexes name_Scene with it, so the popup must be opened with a
        /// valid index first.
        /// </summary>
        private int selectedNum = -1;

        private void Start()
        {
            for (int i = 0; i < btn_Close.Length; i++)
            {
                btn_Close[i].onClick.AddListener(() => { Set_DetailPopup(-1); });
            }


            btn_GoGame.onClick.AddListener(() =>
            {
                GP_PopupManager.Instance.Set_Fade(false, () => { GP_ProgramManager.Instance.Set_LoadScene(name_Scene[selectedNum]); });
            });
        }

        public void Set_DetailPopup(int num)
        {
            if (num >= 0)
            {
                // Index 3 reads the text key "Title_3", and obj_Thumb and name_Scene are read at
                // that same index.
                txt_Title.text = GP_Manager_SceneText.Inn.Get_Text(string.Format("Title_{0}",num));

                for (int i = 0; i < obj_Thumb.Length; i++)
                {
                    obj_Thumb[i].gameObject.SetActive(false);
                }
                obj_Thumb[num].gameObject.SetActive(true);

                selectedNum = num;

                // Interaction stays off until the 0.3 s fade-in completes, so clicks during the
                // fade are ignored.
                group_Detail.interactable = false;
                group_Detail.alpha = 0f;
                group_Detail.gameObject.SetActive(true);
                group_Detail.DOFade(1f, 0.3f).OnComplete(() => { group_Detail.interactable = true; });
            }
            else
            {
                group_Detail.interactable = false;
                group_Detail.DOFade(0f, 0.3f).OnComplete(() => { group_Detail.gameObject.SetActive(false); });
            }
        }

    }
}
