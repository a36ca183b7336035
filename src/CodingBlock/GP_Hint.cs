/*
 * Runs a paged hint popup whose pages are the children of parent_HintIMG. Showing it pauses the
 * program, Next and Prev swap which child is active, and Close unpauses and hides it. The page
 * buttons are wired only when there is more than one page.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Allavex.CodingBlock
{
    public class GP_Hint : MonoBehaviour
    {
        #region 인스펙터 도구
        [SerializeField]
        private Button closeButton;

        [SerializeField]
        private Transform parent_HintIMG;
        [SerializeField]
        private Button btn_Next, btn_Prev;

        /// <summary>
        /// Index of the page currently shown. It starts at 0 and nothing resets it on reopening, so
        /// the popup keeps the page state from the previous viewing.
        /// </summary>
        private int idx_Page;
        #endregion

        private void Start()
        {
            closeButton.onClick.AddListener(Close);
            if (parent_HintIMG.childCount > 1)
            {
                btn_Next.onClick.AddListener(() =>
                {
                    Func_PageControl(true);
                });
                btn_Prev.onClick.AddListener(() =>
                {
                    Func_PageControl(false);
                });
                btn_Next.gameObject.SetActive(true);
            }
            else
            {
                btn_Next.gameObject.SetActive(false);
                btn_Prev.gameObject.SetActive(false);
            }
        }

        private void OnEnable()
        {
            // This runs on every activation, so each opening sets the pause flag again; Close
            // clears it.
            GP_ProgramManager.Instance.IsPause = true;
        }

        private void Func_PageControl(bool _isUp)
        {
            parent_HintIMG.GetChild(idx_Page).gameObject.SetActive(false);
            if (_isUp)
                idx_Page++;
            else
                idx_Page--;

            parent_HintIMG.GetChild(idx_Page).gameObject.SetActive(true);

            // Button visibility follows the new index: the last page keeps only Prev, page 0 keeps
            // only Next, and any other page shows both. With three pages, Next from page 0 gives
            // page 1 with both buttons, and Next again gives page 2 with Next hidden.
            if (idx_Page == parent_HintIMG.childCount - 1)
            {
                btn_Next.gameObject.SetActive(false);
                btn_Prev.gameObject.SetActive(true);
            }
            else if (idx_Page == 0)
            {
                btn_Next.gameObject.SetActive(true);
                btn_Prev.gameObject.SetActive(false);
            }
            else
            {
                btn_Next.gameObject.SetActive(true);
                btn_Prev.gameObject.SetActive(true);
            }
        }

        private void OnDestroy()
        {
            closeButton.onClick.RemoveListener(Close);
        }

        private void Close()
        {
            GP_ProgramManager.Instance.IsPause = false;
            gameObject.SetActive(false);
        }

    }
}
