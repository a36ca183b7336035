/*
 * Loads a VideoClip through Addressables by name and primes it by playing until it reports
 * playing, then pausing and invoking the prepared callback. While a clip is loaded, a coroutine
 * fires time events in list order as playback passes their times. Func_Start must be called to
 * hook up the end callback, and events must be added in ascending time because only the next one
 * is checked. Each new load releases the previously loaded clip's handle.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Video;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using System.Collections;
using System.Collections.Generic;

namespace Allavex
{
    public class GP_Video : MonoBehaviour
    {
        //비디오 플레이어
        [SerializeField] private VideoPlayer vp;

        //비디오 이름
        [SerializeField] private string name_Video;

        //준비 액션
        UnityAction act_Prepared;

        //종료 액션
        UnityAction act_End;

        //시간에 따른 액션 구조체
        struct Time_Action
        {
            public float time;
            public UnityAction act;
        }

        //시간에 따른 액션
        List<Time_Action> act_Time = new List<Time_Action>();

        Coroutine coro_VideoEvent;
        /// <summary>
        /// Handle of the current clip, released when another clip is loaded.
        /// </summary>
        AsyncOperationHandle<VideoClip> handle_Video;
        /// <summary>
        /// Index of the next time event to fire; reset to 0 on each enable.
        /// </summary>
        int idx_Event;

        /// <summary>
        /// 시작설정
        /// </summary>
        public void Func_Start()
        {
            // Each call adds another subscription, so act_End runs once for each call made.
            vp.loopPointReached += Func_LoopPointReached;
        }
        /// <summary>
        /// 비디오 준비 아쿠션 호출
        /// </summary>
        public void Set_PrepareEvent(UnityAction act)
        {
            act_Prepared = act;
        }
        /// <summary>
        /// 비디오 종료 액션 호출
        /// </summary>
        /// <param name="act"></param>
        public void Set_EndEvent(UnityAction act)
        {
            act_End = act;
        }
        /// <summary>
        /// 비디오 설정
        /// </summary>
        public void Set_VideoName(string vName)
        {
            name_Video = vName;
            var _before = handle_Video;
            handle_Video = Addressables.LoadAssetAsync<VideoClip>(vName);
            handle_Video.Completed += Func_LoadCompleted;
            // The old handle is released only after the new load starts; the default handle before
            // the first load is not valid and is skipped.
            if (_before.IsValid()) Addressables.Release(_before);
        }
        /// <summary>
        /// 비디오 시간 이벤트 액션 호출
        /// </summary>
        public void Set_VideoTimeEvent(float time, UnityAction act)
        {
            Time_Action _act;
            _act.time = time;
            _act.act = act;
            act_Time.Add(_act);
        }

        /// <summary>
        /// 비디오 플레이 시작. Imge, Button으로 호출
        /// </summary>
        public void Set_PlayVideo()
        {
            vp.Play();
        }

        #region System Method
        private void OnEnable()
        {
            idx_Event = 0;
            // Clears the render target to transparent so no old frame shows, then restores the
            // previous active target.
            RenderTexture cacheRender = RenderTexture.active;
            RenderTexture.active = vp.targetTexture;
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = cacheRender;

            if(!string.IsNullOrEmpty(name_Video))
            {
                // Reloads the named clip on each enable, which restarts priming and the event
                // check.
                Set_VideoName(name_Video);
            }
        }
        #endregion
        #region Custom Method
        void Func_LoadCompleted(AsyncOperationHandle<VideoClip> obj)
        {
            if (obj.Status == AsyncOperationStatus.Succeeded)
            {
                vp.clip = obj.Result;
                // Priming plays the clip only until it starts, so the first frame is shown while
                // paused.
                StartCoroutine(Func_OneFramePlay());

                // Restarts the event check for the new clip.
                if(coro_VideoEvent != null)
                {
                    StopCoroutine(coro_VideoEvent);
                }
                coro_VideoEvent = StartCoroutine(Func_CheckTimeEvent());
            }
        }
        IEnumerator Func_OneFramePlay()
        {
            vp.Play();
            while (!vp.isPlaying)
            {
                yield return null;
            }

            vp.Pause();
            act_Prepared?.Invoke();
        }
        //비디오 끝남
        void Func_LoopPointReached(VideoPlayer source)
        {
            if(coro_VideoEvent != null)
            {
                StopCoroutine(coro_VideoEvent);
            }
            act_End?.Invoke();

        }

        IEnumerator Func_CheckTimeEvent()
        {
            while(true)
            {
                yield return null;
                // Fires at most one event per frame and ends after the last. If events are added
                // at 2 s and then 1 s, the 1 s event waits until the 2 s one has fired.
                if(act_Time.Count <= idx_Event) break;
                if(act_Time[idx_Event].time < vp.time)
                {
                    // An event added with a null action throws here.
                    act_Time[idx_Event++].act();
                }
            }
        }
        #endregion
    }
}
