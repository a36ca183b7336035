/*
 * Shows speech bubbles at set times in the GP_Video on the same object and passes the prepare, end
 * and play calls through to it. Start registers one time event per talk key. Each event shows the
 * next localized line, and the bubble shrinks away three seconds after the last one.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Allavex.CodingBlock
{
    public class GP_EndVideo_Alice : MonoBehaviour
    {
        [SerializeField] private Image img_TalkBubble;
        [SerializeField] private TMP_Text txt_Content;
        [SerializeField] private string[] key_Talk;
        [SerializeField] private float[] targetTime;

        private int idx_Talk = 0;

        private GP_Video m_Video;

        private void Start()
        {
            m_Video = GetComponent<GP_Video>();
            m_Video.Func_Start();


            // targetTime[i] pairs with key_Talk[i] and must be at least as long as key_Talk. The
            // text follows the order in which the events fire, because each event just takes the
            // next key.
            for (int i = 0; i < key_Talk.Length; i++)
            {
                m_Video.Set_VideoTimeEvent(targetTime[i], Set_TalkBubble);
            }
        }

        private void Set_TalkBubble()
        {
            // Only the first line grows the bubble in. Later lines only replace its text.
            if(idx_Talk == 0)
            {
                img_TalkBubble.transform.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutBack);
            }
            txt_Content.text = GP_Manager_SceneText.Inn.Get_Text(key_Talk[idx_Talk++]);

            if(idx_Talk == key_Talk.Length)
            {
                DOTween.Sequence().Insert(3f, img_TalkBubble.transform.DOScale(Vector3.zero, 0.3f).SetEase(Ease.InBack));
            }
        }

        public void Set_PrepareEvent(UnityAction act)
        {
            m_Video.Set_PrepareEvent(act);
        }
        public void Set_EndEvent(UnityAction act)
        {
            m_Video.Set_EndEvent(act);
        }

        /// <summary>
        /// Relies on Start having assigned m_Video. The stage activates this object before asking
        /// it to play.
        /// </summary>
        public void Set_PlayVideo()
        {
            m_Video.Set_PlayVideo();
        }
    }
}
