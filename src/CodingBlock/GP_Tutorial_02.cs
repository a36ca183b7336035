/*
 * Runs a fixed tutorial as a list of phases moved with next and previous buttons. Each Func_Phase
 * call hides all block panels, then shows the panel, bubble text and views for idx_Phase.
 * Set_TalkBubble looks up localized text by key and types it into the bubble while animating the
 * bubble's scale, and the skip button shows the whole text at once. The first phase waits until
 * the scene text manager reports its texts loaded.
 */
using System.Collections;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace Allavex.CodingBlock
{
    public class GP_Tutorial_02 : MonoBehaviour
    {
        [SerializeField]
        string[] str_Tuto;
        [SerializeField]
        Transform trs_Bubble;
        [SerializeField]
        TMP_Text txt_Bubble;
        [SerializeField]
        CanvasGroup group_TutoBunny;
        [SerializeField]
        Button btn_Next;
        [SerializeField]
        Button btn_Exit;
        [SerializeField]
        Button btn_Prev;
        [SerializeField]
        Button btn_Skip;
        [SerializeField]
        GameObject finalCheck;
        [SerializeField]
        GameObject obj_3dViewIMG;
        [SerializeField]
        GameObject obj_TalkBubble;
        [SerializeField]
        GameObject txt_Vectors;
        [SerializeField]
        GameObject[] obj_Blocks;
        /// <summary>
        /// Not clamped: Func_Next and Func_Prev change it freely, and a value past End only hides
        /// the block panels.
        /// </summary>
        int idx_Phase = 0;

        enum Phase
        {
            Start,
            /// <summary>
            /// Start is 0 and MoveInit is explicitly 1, so the rest count on from there: VectorInit
            /// 2, BlockRun 3, ClearBlockTest 4, End 5.
            /// </summary>
            MoveInit = 1,
            VectorInit,
            BlockRun,
            ClearBlockTest,
            End,
        }

        Sequence seq_Bubble;
        Coroutine coro_PopText;
        string nowPopping = "";

        void Start()
        {
            btn_Next.onClick.AddListener(Func_Next);
            btn_Exit.onClick.AddListener(Func_Exit);
            btn_Prev.onClick.AddListener(Func_Prev);
            btn_Skip.onClick.AddListener(Func_SkipTextAnim);
            GP_Manager_SceneText.Inn.Set_TextLoadCompAct(() =>
            {
                Func_Phase();
            });
        }

        void Func_Phase()
        {
            for (int x = 0; x < obj_Blocks.Length; x++)
            {
                obj_Blocks[x].SetActive(false);
            }

            switch ((Phase)idx_Phase)
            {
                case Phase.Start:
                    Set_TalkBubble(0);
                    obj_Blocks[0].SetActive(true);
                    break;
                case Phase.MoveInit:
                    Set_TalkBubble(1);
                    obj_Blocks[1].SetActive(true);
                    txt_Vectors.SetActive(false);
                    break;
                case Phase.VectorInit:
                    Set_TalkBubble(2);
                    obj_Blocks[2].SetActive(true);
                    txt_Vectors.SetActive(true);
                    finalCheck.gameObject.SetActive(false);
                    obj_3dViewIMG.SetActive(false);
                    break;
                case Phase.BlockRun:
                    Set_TalkBubble(3);
                    obj_Blocks[3].SetActive(true);
                    txt_Vectors.SetActive(false);
                    // This phase hides both navigation buttons and the bunny, and shows the 3D
                    // view and a talk bubble for 6 seconds.
                    finalCheck.gameObject.SetActive(true);
                    btn_Next.gameObject.SetActive(false);
                    btn_Prev.gameObject.SetActive(false); 
                    StartCoroutine(Func_CheckBlockStart());
                    obj_3dViewIMG.SetActive(true);
                    group_TutoBunny.gameObject.SetActive(false);
                    break;
                case Phase.ClearBlockTest:
                    // Alpha is set to 0 before activation, so the bunny fades in over 0.3 seconds
                    // rather than appearing at full opacity.
                    group_TutoBunny.alpha = 0;
                    group_TutoBunny.gameObject.SetActive(true);
                    group_TutoBunny.DOFade(1, 0.3f);
                    Set_TalkBubble(4);
                    obj_Blocks[3].SetActive(true);
                    obj_3dViewIMG.SetActive(false);
                    finalCheck.gameObject.SetActive(false);
                    btn_Next.gameObject.SetActive(true);
                    break;
                case Phase.End:
                    obj_Blocks[3].SetActive(true);
                    // Retry reloads Tutorial2 and Quit loads the lobby.
                    GP_PopupManager.Instance.ResultPopupShow("EndTuto", "Retry", "Quit", () =>
                    {
                        GP_ProgramManager.Instance.Set_LoadScene("Tutorial2");
                    }, () =>
                    {
                        GP_ProgramManager.Instance.Set_LoadScene("Lobby");
                    });
                    break;
            }
        }

        /// <summary>
        /// Scales the hint bubble up over 0.3 seconds and keeps it for 6 seconds. It then scales
        /// the bubble down and deactivates it once that tween ends.
        /// </summary>
        IEnumerator Func_CheckBlockStart()
        {
            obj_TalkBubble.SetActive(true);
            obj_TalkBubble.transform.DOScale(Vector3.one, 0.3f);
            yield return new WaitForSeconds(6);
            obj_TalkBubble.transform.DOScale(Vector3.zero, 0.3f).OnComplete(() =>
            {
                obj_TalkBubble.SetActive(false);
            });
        }

        void Func_Next()
        {
            idx_Phase++;
            btn_Prev.gameObject.SetActive(true);
            Func_Phase();
        }

        void Func_Exit()
        {
            GP_ProgramManager.Instance.Set_LoadScene("Lobby");
        }

        void Func_Prev()
        {
            idx_Phase--;
            // The previous button is hidden again at the first phase; Func_Next shows it on any
            // forward step.
            if (idx_Phase == 0)
            {
                btn_Prev.gameObject.SetActive(false);
            }
            Func_Phase();
        }

        /// <summary>
        /// The text key comes from str_Tuto[bubbleNum], and the looked-up text is split at each '{'
        /// into typing segments.
        /// </summary>
        public void Set_TalkBubble(int bubbleNum)
        {
            float startDelay = 0;
            if (seq_Bubble != null)
            {
                seq_Bubble.Kill();
            }

            nowPopping = GP_Manager_SceneText.Inn.Get_Text(str_Tuto[bubbleNum]);
            string[] popText = nowPopping.Split('{');

            if (coro_PopText != null)
            {
                StopCoroutine(coro_PopText);
            }
            coro_PopText = StartCoroutine(Func_PopText(popText));

            seq_Bubble = DOTween.Sequence();
            // A bubble already showing first shrinks for 0.3 seconds and grows after that delay;
            // from zero scale it grows at once with an overshoot ease.
            if (trs_Bubble.localScale != Vector3.zero)
            {
                startDelay = 0.3f;
                seq_Bubble.Insert(0, trs_Bubble.DOScale(Vector3.zero, 0.3f));
            }

            seq_Bubble.Insert(startDelay,
                trs_Bubble.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutBack)
                );
        }

        /// <summary>
        /// Segments containing '&lt;' are treated as rich-text tags and appended whole, so no
        /// half-written tag is shown; the others are typed one character per 0.05 seconds. For
        /// example, "Go {&lt;b&gt;up&lt;/b&gt;{ now" splits into "Go ", "&lt;b&gt;up&lt;/b&gt;" and
        /// " now", and only the middle segment appears at once.
        /// </summary>
        IEnumerator Func_PopText(string[] target)
        {
            btn_Skip.gameObject.SetActive(true);
            txt_Bubble.text = "";
            for (int x = 0; x < target.Length; x++)
            {
                if (!target[x].Contains("<"))
                {
                    for (int y = 0; y < target[x].Length; y++)
                    {
                        if (target[x][y] != '\\')
                        {
                            txt_Bubble.text += target[x][y];
                            yield return new WaitForSeconds(0.05f);
                        }
                        else
                        {
                            // A backslash and the character after it are added in one step, so an
                            // escape written in the text is never split between frames.
                            txt_Bubble.text += target[x][y++];
                            txt_Bubble.text += target[x][y];
                            yield return new WaitForSeconds(0.05f);
                        }
                    }
                }
                else
                {
                    txt_Bubble.text += target[x];
                }
            }
        }

        void Func_SkipTextAnim()
        {
            if (coro_PopText != null)
            {
                StopCoroutine(coro_PopText);
            }
            btn_Skip.gameObject.SetActive(false);
            // The full text with the segment markers removed matches what a finished typing run
            // would show.
            txt_Bubble.text = nowPopping.Replace("{", "");
        }
    }
}
