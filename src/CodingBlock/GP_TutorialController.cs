/*
 * Pages through tutorial pages with previous, next and exit buttons. PageShow hides every page,
 * sets button visibility for the current index and shows that page. On the last page, Next instead
 * opens an end popup. Its Retry reloads the current tutorial scene, and its Quit returns to the
 * previously recorded scene, or to the lobby when none is recorded.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Allavex.CodingBlock
{
    public class GP_TutorialController : MonoBehaviour
    {
        [Header("<color=green> Buttons")]
        [SerializeField]
        Button prevButton;
        [SerializeField]
        Button nextButton;
        [SerializeField]
        Button exitButton;
        [SerializeField]
        GameObject[] pages;

        /// <summary>
        /// Start does not call PageShow, so the first page shown comes from the scene setup while
        /// this index starts at 0.
        /// </summary>
        private int pageIndex = 0;

        private void Start()
        {
            prevButton.onClick.AddListener(PrevPage);
            nextButton.onClick.AddListener(NextPage);
            exitButton.onClick.AddListener(Exit);
        }

        private void OnDestroy()
        {
            prevButton.onClick.RemoveListener(PrevPage);
            nextButton.onClick.RemoveListener(NextPage);
            exitButton.onClick.RemoveListener(Exit);
        }

        private void NextPage()
        {
            // Before the last page this only advances; on the last page it opens the end popup
            // instead.
            if (pageIndex < pages.Length - 1)
            {
                pageIndex++;
                PageShow();
            }
            else if (pageIndex == pages.Length - 1)
            {
                string _retScene;
                string targetScene = GP_ProgramManager.Instance.name_BeforeScene;
                if (string.IsNullOrEmpty(targetScene))
                {
                    targetScene = "Lobby";
                }

                // Any active scene other than Tutorial1 is retried as Tutorial2.
                if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Tutorial1")
                {
                    _retScene = "Tutorial1";
                }
                else
                {
                    _retScene = "Tutorial2";
                }

                GP_PopupManager.Instance.ResultPopupShow("EndTuto", "Retry", "Quit", () =>
                {
                    GP_ProgramManager.Instance.Set_LoadScene(_retScene);
                }, () =>
                {
                    GP_ProgramManager.Instance.Set_LoadScene(targetScene);
                });
            }
        }

        private void PrevPage()
        {
            if(pageIndex > 0)
            {
                pageIndex--;
                PageShow();
            }
        }

        private void PageInit()
        {
            foreach(var page in pages)
            {
                page.SetActive(false);
            }
        }

        private void PageShow()
        {
            PageInit();

            // Only indices 0 to 4 change the buttons; on higher indices they stay as the
            // previously shown page left them.
            switch (pageIndex)
            {
                case 0:
                    prevButton.gameObject.SetActive(false);
                    nextButton.gameObject.SetActive(true);
                    break;
                case 1:
                case 2:
                case 3:
                case 4:
                    prevButton.gameObject.SetActive(true);
                    nextButton.gameObject.SetActive(true);
                    break;
            }

            // Guards the page array, although PrevPage and NextPage already keep the index inside
            // it.
            if(pageIndex < pages.Length)
                pages[pageIndex].SetActive(true);
        }

        private void Exit()
        {
            string targetScene = GP_ProgramManager.Instance.name_BeforeScene;
            GP_ProgramManager.Instance.Set_LoadScene(string.IsNullOrEmpty(targetScene) ? "Lobby" : targetScene);
        }

        /// <summary>
        /// Opens the Windows Device Manager console through the shell's open verb.
        /// </summary>
        private void DeviceManagerShow()
        {
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "devmgmt.msc",
                UseShellExecute = true,
                Verb = "open"
            };

            System.Diagnostics.Process.Start(info);
        }
    }
}
