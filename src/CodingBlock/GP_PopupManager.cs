/*
 * Persistent singleton that spawns popups under a shared parent and runs a full-screen black fade.
 * It also shows a network-blocking overlay whose visibility is reference counted, so nested on and
 * off calls pair up.
 */
using DG.Tweening;
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Allavex.CodingBlock
{
    public class GP_PopupManager : MonoBehaviour 
    {
        /// <summary>
        /// Set by the first instance to wake; any later instance is destroyed.
        /// </summary>
        public static GP_PopupManager Instance {  get; private set; }
        [SerializeField] private Transform viewTransform;
        [SerializeField] private GP_ResultPopup resultPopup;
        [SerializeField] private GP_PortConnectPopup portConnectPopup;

        [SerializeField] private CanvasGroup group_NetworkBack;
        [SerializeField] private Image img_Fade;


        private Tweener twr_Net;
        /// <summary>
        /// Count of outstanding Set_NetworkBlock(true) calls; the overlay hides only when the count
        /// returns to zero.
        /// </summary>
        [SerializeField] private int idx_NetBack = 0;

        private void Awake()
        {
            // 싱글톤 초기화
            if (Instance == null)
            {
                Instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else if (Instance != this)
            {
                Debug.LogWarning("중복된 GP_PopupManager가 발견되어 삭제됩니다.");
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Each call instantiates a new popup under viewTransform. ConfirmPopupShow and
        /// ResultPopupShow differ only in the isOkPopup default, which is true here and hides the
        /// left button.
        /// </summary>
        public void ConfirmPopupShow(string des, string leftText, string rightText, Action leftCallback, Action rightCallback, bool isOkPopup = true)
        {
            var _popup = Instantiate(resultPopup, viewTransform);
            _popup.Show(des, leftText, rightText, leftCallback, rightCallback, isOkPopup);
        }
        public void ResultPopupShow(string des, string leftText, string rightText, Action leftCallback, Action rightCallback, bool isOkPopup = false)
        {
            var _popup = Instantiate(resultPopup, viewTransform);
            _popup.Show(des, leftText, rightText, leftCallback, rightCallback, isOkPopup);
        }

        public void PortConnectPopupShow(string des, string text, Action callback)
        {
            var _popup = Instantiate(portConnectPopup, viewTransform);
            _popup.Show(des, text, callback);
        }

        /// <summary>
        /// A fade-in starts opaque black and fades to clear over 0.3 s, then hides the image and
        /// invokes act. A fade-out goes the other way and leaves the black image active, covering
        /// the screen until Set_FadeOff or a later fade-in.
        /// </summary>
        public void Set_Fade(bool isIn, UnityAction act = null)
        {
            if (isIn)
            {
                img_Fade.color = new Color(0, 0, 0, 1); // 알파값 1로
                img_Fade.gameObject.SetActive(true);
                img_Fade.DOFade(0.0f, 0.3f).OnComplete(() =>
                {
                    img_Fade.gameObject.SetActive(false);
                    act?.Invoke();
                });
            }
            else
            {
                // 페이드 아웃
                img_Fade.color = new Color(0, 0, 0, 0f);
                img_Fade.gameObject.SetActive(true);
                img_Fade.DOFade(1.0f, 0.3f).OnComplete(() =>
                {
                    act?.Invoke();
                });
            }
        }
        public void Set_FadeOff()
        {
            img_Fade.gameObject.SetActive(false);
        }

        public void Set_NetworkBlock(bool isOn)
        {
            // The running tween is killed only when this call changes visibility: turning on from
            // a count of 0, or turning off from a count of 1 or less. Nested calls leave it
            // running.
            if (twr_Net != null && idx_NetBack <= (isOn ? 0 : 1))
            {
                twr_Net.Kill(false);
            }

            // The duration scales with the current alpha, so a reversed fade takes only the
            // remaining time: at alpha 0.25 a fade-in takes 0.225 s and a fade-out 0.075 s.
            float _dur = 0.3f * group_NetworkBack.alpha;

            if (isOn)
            {
                if (idx_NetBack == 0)
                {
                    group_NetworkBack.gameObject.SetActive(true);
                    twr_Net = group_NetworkBack.DOFade(1.0f, 0.3f - _dur);
                }
                idx_NetBack++;
            }
            else
            {
                // Extra off calls cannot push the count below zero.
                if(idx_NetBack > 0)
                { 
                    idx_NetBack--; 
                }

                if(idx_NetBack == 0)
                {
                    twr_Net = group_NetworkBack.DOFade(0.0f, _dur).OnComplete(() =>
                    {
                        group_NetworkBack.gameObject.SetActive(false);
                    });
                }
            }
        }
    }
}
