/*
 * Plays looping tutorial animations on a base-block model: the button flashes, the lights blink,
 * and in state 0 a cable slides in. Each state places the model at its own marker and replaces the
 * shared sequence with a new timeline that ends in Func_ResetState and then repeats. The button
 * and light blinks share one coroutine slot, so starting either one stops whichever blink is
 * running.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace Allavex
{
    public class GP_Tuto01_BaseBlock : GP_TutoOBJ
    {
        [SerializeField]
        Renderer[] rend_Buttons;
        [SerializeField]
        GameObject[] obj_Light;
        [SerializeField]
        Material[] mat_State;

        [SerializeField]
        Transform[] pos_BaseBlock;

        [SerializeField]
        Transform trs_Cable;
        [SerializeField]
        Transform[] pos_Cable;

        /// <summary>
        /// Holds whichever blink coroutine is currently running, either a button blink or a light
        /// blink.
        /// </summary>
        Coroutine coro_Blink;

        public override void Func_TutoWork(int _state)
        {
            gameObject.SetActive(true);

            switch (_state)
            {
                // Timeline, 8 s per loop: the button flashes at 0 (done by 1.8 s), light 0 blinks
                // at 2, light 1 blinks at 4, the cable moves in from 5 to 6, light 1 is held on at
                // 6, and everything resets at 8.
                case 0:
                    gameObject.transform.position = pos_BaseBlock[0].position;
                    gameObject.transform.eulerAngles = pos_BaseBlock[0].eulerAngles;

                    if (seq_Tuto != null)
                        seq_Tuto.Kill();
                    seq_Tuto = DOTween.Sequence();

                    seq_Tuto.InsertCallback(0, () => 
                    {
                        Set_ButtonBlink(0);
                    });
                    seq_Tuto.InsertCallback(2, () => 
                    {
                        Set_LightBlink(0);
                    });
                    seq_Tuto.InsertCallback(4, () => 
                    {
                        Set_LightBlink(1);
                    });
                    seq_Tuto.InsertCallback(5, () =>
                    {
                        trs_Cable.gameObject.SetActive(true);
                        trs_Cable.localPosition = pos_Cable[0].localPosition;
                    });
                    seq_Tuto.Insert(5, trs_Cable.DOLocalMove(pos_Cable[1].localPosition, 1));
                    seq_Tuto.InsertCallback(6, () =>
                    {
                        if (coro_Blink != null)
                            StopCoroutine(coro_Blink);
                            
                        // Stopping the blink first keeps the coroutine from switching this light
                        // off again afterwards.
                        obj_Light[1].gameObject.SetActive(true);
                    });
                    seq_Tuto.InsertCallback(8, () =>
                    {
                        Func_ResetState();
                    });

                    seq_Tuto.SetLoops(-1);
                    break;
                // Timeline, 6 s per loop: the button flashes at 0, light 0 blinks at 2, and at 3
                // that blink (due to end at 3.8) is cut short and light 0 is held on until the
                // reset at 6.
                case 1:
                    gameObject.transform.position = pos_BaseBlock[1].position;
                    gameObject.transform.eulerAngles = pos_BaseBlock[1].eulerAngles;

                    if (seq_Tuto != null)
                        seq_Tuto.Kill();
                    seq_Tuto = DOTween.Sequence();

                    seq_Tuto.InsertCallback(0, () => 
                    {
                        Set_ButtonBlink(0);
                    });
                    seq_Tuto.InsertCallback(2, () => 
                    {
                        Set_LightBlink(0);
                    });
                    seq_Tuto.InsertCallback(3, () =>
                    {
                        if (coro_Blink != null)
                            StopCoroutine(coro_Blink);
                            
                        obj_Light[0].SetActive(true);
                    });
                    seq_Tuto.InsertCallback(6, () =>
                    {
                        Func_ResetState();
                    });

                    seq_Tuto.SetLoops(-1);
                    break;
            }
        }

        void Set_LightBlink(int _num)
        {
            if (coro_Blink != null)
                StopCoroutine(coro_Blink);
            coro_Blink = StartCoroutine(Func_LightBlink(_num));
        }

        /// <summary>
        /// Three on/off cycles of 0.3 s each, 1.8 s in total, which ends with the light off.
        /// </summary>
        IEnumerator Func_LightBlink(int _num)
        {
            for (int i = 0; i < 3; i++)
            {
                obj_Light[_num].gameObject.SetActive(true);
                yield return new WaitForSeconds(0.3f);
                obj_Light[_num].gameObject.SetActive(false);
                yield return new WaitForSeconds(0.3f);
            }
        }
        
        /// <summary>
        /// Sets every button to the normal material first, so a button that was cut off mid-blink
        /// does not stay highlighted.
        /// </summary>
        void Set_ButtonBlink(int _num)
        {
            if (coro_Blink != null)
                StopCoroutine(coro_Blink);
            for (int i = 0; i < rend_Buttons.Length; i++)
            {
                rend_Buttons[i].material = mat_State[0];
            }
            coro_Blink = StartCoroutine(Func_ButtonBlink(_num));
        }

        IEnumerator Func_ButtonBlink(int _num)
        {
            for (int i = 0; i < 3; i++)
            {
                rend_Buttons[_num].material = mat_State[1];
                yield return new WaitForSeconds(0.3f);
                rend_Buttons[_num].material = mat_State[0];
                yield return new WaitForSeconds(0.3f);
            }
        }

        public override void Func_ResetState()
        {
            for (int i = 0; i < rend_Buttons.Length; i++)
            {
                rend_Buttons[i].material = mat_State[0];
            }
            for (int i = 0; i < obj_Light.Length; i++)
            {
                obj_Light[i].SetActive(false);
            }

            // Puts the cable back at its starting marker and hides it until the next loop shows it
            // again at 5 s.
            trs_Cable.localPosition = pos_Cable[0].localPosition;
            trs_Cable.gameObject.SetActive(false);
        }

        public override void Func_OffOBJ()
        {
            // Stops the blink before the base method kills the sequence, resets the state and
            // hides the object.
            if (coro_Blink != null)
                StopCoroutine(coro_Blink);

            base.Func_OffOBJ();
        }
    }
}
