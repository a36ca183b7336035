/*
 * Displays one speaker's dialogue lines. When the box is not shown, Set_TalkBox fades it in,
 * starts a blinking next marker and registers Func_EnterKey on the step controller's update event.
 * It then writes the name and text and cross-fades to the background for the item's emotion.
 * Func_CloseTalk unregisters the key poll and fades the box out, optionally running the action
 * given to Set_CloseAct.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace Allavex.CodingBlock
{
    public enum Type_TalkEmotion
    {
        Default,
        Studying,
        Failed,
        Success
    }

    [System.Serializable]
    public class TalkItem
    {
        /// <summary>
        /// Index of the box in the conversation manager's array that shows this item; isTalkEnd on
        /// the last item decides whether the user must press close.
        /// </summary>
        public int idx_Talker;
        public string name;

        public string description;
        public Type_TalkEmotion emotion;

        public bool isTalkEnd;
    }

    [System.Serializable]
    public class TalkGroup
    {
        public TalkItem[] talks;
    }

    public class GP_TextBox : MonoBehaviour
    {
        [SerializeField] private CanvasGroup group_Popuped;
        [SerializeField] private CanvasGroup group_NextBack;

        [SerializeField] private Image[] img_Talkback;
        [SerializeField] private CanvasGroup group_TalkBox;
        [SerializeField] private TMP_Text txt_Name;
        [SerializeField] private TMP_Text txt_Descript;

        [SerializeField] private Button btn_Next;
        [SerializeField] private Button btn_Close;
        [SerializeField] private Image img_Blinker;

        private UnityAction act_Close;

        private Type_TalkEmotion nowEmotion;
        private Tweener twr_Blink;
        private Tweener twr_Close;
        private GP_TextSetter_TMP setter_Des;
        private GP_TextSetter_TMP setter_Name;

        private UnityAction act_NextText;

        private Sequence seq_EChange;
        private UnityAction act_EChange;

        private void Start()
        {
            btn_Close.onClick.AddListener(() => { Func_CloseTalk(true); });
        }

        public void Set_TalkBox(TalkItem item)
        {
            if (setter_Des == null)
            {
                setter_Des = txt_Descript.GetComponent<GP_TextSetter_TMP>();
                setter_Name = txt_Name.GetComponent<GP_TextSetter_TMP>();
                act_NextText = () => { Func_EnterKey(); };
            }

            // 닫히는 중이던 상자는 닫기를 끝낸 뒤 다시 연다
            if (twr_Close != null) twr_Close.Kill(true);

            // The close tween is finished before this check: its completion deactivates the box,
            // which this check then sees and reopens. Otherwise a box mid-close would be skipped
            // here and deactivated afterwards.
            if (!group_TalkBox.gameObject.activeInHierarchy)
            {
                GP_StepController.Inn.Set_UpdateEvent(act_NextText);

                group_TalkBox.alpha = 0f;
                group_TalkBox.interactable = false;
                group_TalkBox.gameObject.SetActive(true);
                group_TalkBox.DOFade(1f, 0.3f).OnComplete(() => { group_TalkBox.interactable = true; });

                if (twr_Blink != null) twr_Blink.Kill();
                img_Blinker.gameObject.SetActive(true);
                Color clr = img_Blinker.color;
                clr.a = 1f;
                img_Blinker.color = clr;
                // The blink restarts from full opacity, fading to 0 over 0.6 s and back, looping
                // until killed.
                twr_Blink = img_Blinker.DOFade(0f, 0.6f).SetEase(Ease.Linear).SetLoops(-1, LoopType.Yoyo);
            }

            setter_Des.Set_KeyAndText(item.description);
            setter_Name.Set_KeyAndText(item.name);

            if (nowEmotion != item.emotion)
            {
                Type_TalkEmotion offTargetE = nowEmotion;
                Type_TalkEmotion onTargetE = item.emotion;

                group_Popuped.alpha = 1f;
                group_NextBack.alpha = 1f;
                // img_Talkback is indexed by the enum value, so it needs one image per emotion.
                // The new background goes under group_NextBack at full alpha while group_Popuped,
                // holding the old one, fades out over 0.3 s.
                img_Talkback[(int)item.emotion].transform.SetParent(group_NextBack.transform);
                img_Talkback[(int)item.emotion].gameObject.SetActive(true);

                // A swap still fading is stopped and finished at once, so its images are in place
                // before the next swap begins.
                if (seq_EChange != null && seq_EChange.IsPlaying())
                {
                    seq_EChange.Kill();
                    act_EChange?.Invoke();
                }
                
                act_EChange = () =>
                {
                    group_Popuped.alpha = 1f;
                    group_NextBack.alpha = 0f;
                    img_Talkback[(int) offTargetE].gameObject.SetActive(false);
                    img_Talkback[(int)onTargetE].transform.SetParent(group_Popuped.transform);
                };
                seq_EChange = DOTween.Sequence();
                seq_EChange.Insert(0f, group_Popuped.DOFade(0f, 0.3f));
                seq_EChange.OnComplete(() =>
                {
                    act_EChange?.Invoke();
                });
                
                nowEmotion = item.emotion;
            }
        }

        public void Set_CloseAct(UnityAction act)
        {
            act_Close = act;
        }

        public void Set_NextButton(UnityAction act)
        {
            btn_Next.onClick.AddListener(act);
        }

        private void Func_EnterKey()
        {
            // Keyboard.current is null with no keyboard; releasing Enter or keypad Enter acts like
            // clicking Next.
            if (Keyboard.current != null && (Keyboard.current.enterKey.wasReleasedThisFrame || Keyboard.current.numpadEnterKey.wasReleasedThisFrame))
            {
                btn_Next.onClick?.Invoke();
            }
        }

        public void Func_CloseTalk(bool isAct = false)
        {
            // The key poll is removed before the fade so Enter cannot advance during it, and
            // twr_Close is kept so Set_TalkBox can finish it early.
            GP_StepController.Inn.Func_RemoveUpdate(act_NextText);
            group_TalkBox.alpha = 1f;
            group_TalkBox.interactable = false;
            twr_Close = group_TalkBox.DOFade(0f, 0.3f).OnComplete(()=> {

                if (twr_Blink != null) twr_Blink.Kill();
                group_TalkBox.gameObject.SetActive(false);

                if (isAct) act_Close?.Invoke();
            });
        }

        public void Set_CloseButton(bool isOn)
        {
            // Showing close stops and hides the blinking marker, while hiding close leaves the
            // marker as it is.
            if(isOn) {
                if (twr_Blink != null) twr_Blink.Kill();
                img_Blinker.gameObject.SetActive(false);
            }
            btn_Close.gameObject.SetActive(isOn);
        }
    }
}
