/*
 * Plays a looping flip-book while enabled: each image is shown alone for 0.7 seconds, then all are
 * hidden and the routine starts itself again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Allavex.CodingBlock
{
    public class GP_TutorialAnimation : MonoBehaviour
    {
        [SerializeField]
        private Image[] images;
        private Coroutine animationRoutine;
        private void OnEnable()
        {
            animationRoutine = StartCoroutine(TutorialRoutine());
        }

        private void OnDisable()
        {
            StopCoroutine(animationRoutine);
        }

        private IEnumerator TutorialRoutine()
        {
            // 첫번째부터 순차적으로 실행
            for(int i = 0; i < images.Length; i++)
            {
                if (i > 0)
                    images[i - 1].gameObject.SetActive(false);

                images[i].gameObject.SetActive(true);

                yield return new WaitForSeconds(0.7f);
            }

            for (int i = 0; i < images.Length; i++)
                images[i].gameObject.SetActive(false);

            // Storing the new routine lets OnDisable stop the running loop rather than the one
            // that just ended.
            animationRoutine = StartCoroutine(TutorialRoutine());
        }

        
    }
}
