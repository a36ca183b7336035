/*
 * Shows a level-clear popup with a timed entrance animation and two buttons. Set_ClearPopup binds
 * the restart and end actions, then Set_Popup resets every animated piece to hidden, clears the
 * particle render texture and plays one DOTween sequence. The popup becomes interactable only at
 * the two-second mark, after the buttons have faded in.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

using DG;
using DG.Tweening;

namespace Allavex.CodingBlock
{
    public class GP_ClearPopup : MonoBehaviour
    {
        [SerializeField] private CanvasGroup group_Popup;
        [SerializeField] public RenderTexture rtex_Particle;

        [SerializeField] private Transform[] popTarget;
        [SerializeField] private Transform[] trumpets;

        [SerializeField] private CanvasGroup group_Button;
        [SerializeField] private Button btn_Restart;
        [SerializeField] private Button btn_End;

        [SerializeField] private GameObject[] obj_Titles;

        private Sequence seq_Popup;

        public void Set_ClearPopup(UnityAction act_Restart, UnityAction act_End)
        {
            // Clearing first keeps repeated calls from stacking handlers; each click stops the
            // running sequence where it is, without jumping to its end, before the caller's action
            // runs.
            btn_Restart.onClick.RemoveAllListeners();
            btn_End.onClick.RemoveAllListeners();

            btn_Restart.onClick.AddListener(() =>
            {
                if (seq_Popup != null)
                    seq_Popup.Kill(false);
                act_Restart?.Invoke();
            });

            btn_End.onClick.AddListener(() =>
            {
                if (seq_Popup != null)
                    seq_Popup.Kill(false);
                act_End?.Invoke();
            });


            Set_Popup();
        }

        private void Set_Popup()
        {


            // The current language number indexes obj_Titles directly, so the array needs an entry
            // for every language number that can be returned.
            obj_Titles[GP_Manager_Setting.Inn.Get_NowLanguage()].SetActive(true);

            group_Button.alpha = 0;

            group_Popup.alpha = 0;
            group_Popup.interactable = false;

            group_Popup.gameObject.SetActive(true);

            //CLEAR BEFORE PARTICLE
            RenderTexture _prev = RenderTexture.active;
            // The previous active render texture is saved and restored so that clearing the
            // particle target to transparent colour and depth does not redirect later rendering.
            RenderTexture.active = this.rtex_Particle;
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = _prev;

            for (int i = 0; i < popTarget.Length; i++)
            {
                popTarget[i].localScale = Vector3.zero;
            }
            // popTarget needs at least four entries; index 2 starts flat on x only, so its later
            // DOScaleX stretches it sideways between 0.7 and 1.7 seconds.
            popTarget[2].localScale = new Vector3(0, 1, 1);


            seq_Popup = DOTween.Sequence();

            seq_Popup.Insert(0, group_Popup.DOFade(1, 0.3f));

            seq_Popup.Insert(0, popTarget[0].DOScale(Vector3.one, 0.5f).SetEase(Ease.OutElastic));

            seq_Popup.Insert(0.2f, popTarget[1].DOScale(Vector3.one, 0.3f));
            seq_Popup.Insert(0.7f, popTarget[2].DOScaleX(1, 1).SetEase(Ease.OutElastic));

            seq_Popup.Insert(0.3f, popTarget[3].DOScale(Vector3.one, 0.3f));
            seq_Popup.Insert(0.3f, popTarget[3].DORotate(new Vector3(0, 0, 360), 5, RotateMode.FastBeyond360).SetEase(Ease.Linear).SetLoops(-1));

            seq_Popup.Insert(1.5f, group_Button.DOFade(1, 0.3f));

            // Until this point the popup's buttons cannot be clicked, even though they finish
            // fading in at 1.8 seconds.
            seq_Popup.InsertCallback(2,()=>{
                group_Popup.interactable=true;
            });

        }
    }

}
