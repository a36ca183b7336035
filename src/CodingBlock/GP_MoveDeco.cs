/*
 * Keeps up to maximum decorations swimming across the screen between random points on the left and
 * right edges. Start spawns them one by one with random gaps, then registers Func_DecoCheck on the
 * step controller's update event to top the count back up whenever one finishes. Finished objects
 * are deactivated and pooled in list_MoveReady for reuse, and their tweens are recorded in
 * arr_MoveTWR so Func_KillTween can stop them.
 */
using UnityEngine;
using UnityEngine.Events;
using TMPro;
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;

namespace Allavex.CodingBlock
{
    [System.Serializable]
    public class Type_Range
    {
        public float min;
        public float max;
    }

    public class GP_MoveDeco : MonoBehaviour
    {
        [SerializeField] private Transform fishbowl; 
        [SerializeField] private GameObject[] obj_Deco;

        [SerializeField] private Vector2 margine;
        [SerializeField] private float distance;

        [SerializeField] private Type_Range speed;
        [SerializeField] private Type_Range scale;
        [SerializeField] private int maximum = 3;

        private List<Transform> list_MoveReady = new List<Transform>();
        private List<Transform> list_Moving = new List<Transform>();

        private UnityAction act_MoveDeco;
        private Camera cam;

        /// <summary>
        /// One slot per allowed decoration, filled from the end in Set_Deco and read only by
        /// Func_KillTween.
        /// </summary>
        private Tweener[] arr_MoveTWR;

        private IEnumerator Start()
        {
            cam = Camera.main;
            act_MoveDeco = () => { Func_DecoCheck(); };

            arr_MoveTWR = new Tweener[maximum];
            for (int i = 0; i < arr_MoveTWR.Length; i++)
            {
                arr_MoveTWR[i] = null;
            }

            for (int i = 0; i < maximum; i++)
            {
                Set_Deco();
                // The gap before the next spawn is half a random duration drawn from speed, so the
                // first decorations do not start together.
                yield return new WaitForSeconds(Random.Range(speed.min, speed.max) * 0.5f);
            }

            GP_StepController.Inn.Set_UpdateEvent(act_MoveDeco);
        }

        private void Func_DecoCheck()
        {
            if (list_Moving.Count < maximum) Set_Deco();
        }

        private void Set_Deco()
        {
            int target = Random.Range(0, obj_Deco.Length);

            Transform tfm_Deco = null;

            Vector3 pv_Start, pv_End;
            if(Random.Range(0, 2) == 0)
            {
                // Screen points with z set to distance, which ScreenToWorldPoint treats as depth
                // in front of the camera. margine.x shifts both edges, and y is a whole pixel row
                // from 0 up to Screen.height minus one.
                pv_Start = new Vector3(0f + margine.x, Random.Range(0, Screen.height), distance);
                pv_End = new Vector3(Screen.width + margine.x, Random.Range(0, Screen.height), distance);
            }
            else
            {
                pv_End = new Vector3(0f + margine.x, Random.Range(0, Screen.height), distance);
                pv_Start = new Vector3(Screen.width + margine.x, Random.Range(0, Screen.height), distance);
            }

            // Used as the tween duration in seconds, so a larger value moves more slowly.
            float flt_Speed = Random.Range(speed.min, speed.max);

            for (int i = 0; i < list_MoveReady.Count; i++)
            {
                // Reuse matches a pooled object whose name contains the prefab's name, since
                // Instantiate names copies after their prefab.
                if (list_MoveReady[i].name.Contains(obj_Deco[target].name))
                {
                    tfm_Deco = list_MoveReady[i];
                    list_MoveReady.RemoveAt(i);

                    tfm_Deco.gameObject.SetActive(true);
                    break;
                }
            }

            if (tfm_Deco == null)
            {
                tfm_Deco = Instantiate(obj_Deco[target]).transform;
                tfm_Deco.SetParent(fishbowl);
            }

            var val_Scale = Random.Range(scale.min, scale.max);
            tfm_Deco.localScale = new Vector3(val_Scale, val_Scale, val_Scale);

            list_Moving.Add(tfm_Deco);

            pv_End = cam.ScreenToWorldPoint(pv_End);
            tfm_Deco.position = cam.ScreenToWorldPoint(pv_Start);
            tfm_Deco.LookAt(pv_End);
            Tweener twr_Move = tfm_Deco.DOMove(pv_End, flt_Speed).OnComplete(() =>
            {
                list_Moving.Remove(tfm_Deco);
                list_MoveReady.Add(tfm_Deco);
                tfm_Deco.gameObject.SetActive(false);
            });
            // If every slot holds a playing tween, this one is not recorded.
            for (int i = arr_MoveTWR.Length - 1; i >= 0; i--)
            {
                if (arr_MoveTWR[i] == null || !arr_MoveTWR[i].IsPlaying())
                {
                    arr_MoveTWR[i] = twr_Move;
                    break;
                }
            }
        }

        public void Func_KillTween()
        {
            for (int i = arr_MoveTWR.Length- 1; i >= 0; i--)
            {
                // Kill skips OnComplete, so killed decorations stay active and remain counted in
                // list_Moving.
                if (arr_MoveTWR[i] != null) arr_MoveTWR[i].Kill();
            }
        }
    }
}
