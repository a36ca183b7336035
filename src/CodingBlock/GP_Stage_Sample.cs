/*
 * A stage built on GP_StepController that places the player and camera according to step_Start. It
 * then listens to GP_CharacterManager events for reaching the destination, catching items, failing
 * and finishing a step. A port connection and a finished step both lead to Func_Phase, which
 * advances the phase counter. It also drives a looping trail along a chosen line of points, plus a
 * ten-second idle timer that shows a small talk bubble after a walk command.
 */
using DG.Tweening;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

namespace Allavex.CodingBlock
{
    public class GP_Stage_Sample : GP_StepController
    {
        [Header("<color=green>Stage ")]
        [SerializeField]
        private GP_Manager_TalkBox m_Text;
        [SerializeField]
        private GP_Locomotion loco_Player;
        [SerializeField]
        private Transform trs_Cam;
        [SerializeField]
        private Transform[] pos_Start, pos_Cam;
        [SerializeField]
        private GameObject[] obj_Lines, obj_StepChecker;
        [SerializeField]
        private TrailRenderer rootFairy;

        private bool isSuccess = false;

        private int idx_Phase = 0;
        private Sequence seq_Phase, seq_Fairy;

        private int idx_nowRoot = 0;

        private Coroutine coro_MoveWait;

        protected override void Start()
        {
            base.Start();
            // Marks an event as in progress; Func_BubbleWait shows its bubble only while this flag
            // is false.
            GP_ProgramManager.Instance.IsEvent = true;
            if (slider_Progress != null)
            {
                // The slider value is offset from the stage enum's integer value; for example, a
                // stage whose value is 3 shows 1.
                slider_Progress.value = (int)enStage - 2;
            }

            if (step_Start == Step.Step1)
            {
                loco_Player.Set_StartCell(cell_StartPoint[0]);

                Func_Phase();
                // The Step1 branch returns before Set_GameStart, so Start neither checks the port
                // nor subscribes to the character events here. It places the player on the first
                // start cell and advances the phase instead.
                return;
            }
            else if (step_Start == Step.Step2)
            {
                obj_StepChecker[0].SetActive(false);

                loco_Player.transform.position = pos_Start[0].position;
                loco_Player.transform.eulerAngles = pos_Start[0].eulerAngles;
            }
            else if (step_Start == Step.Step3)
            {
                // Step3 starts with the camera at the third camera point, every step checker
                // hidden and the player at the second start pose.
                trs_Cam.position = pos_Cam[2].position;

                for (int i = 0; i < obj_StepChecker.Length; i++)
                {
                    obj_StepChecker[i].SetActive(false);
                }

                loco_Player.transform.position = pos_Start[1].position;
                loco_Player.transform.eulerAngles = pos_Start[1].eulerAngles;
            }

            Set_GameStart();
        }

        private void OnDestroy()
        {
            // Removes the handlers added in Set_GameStart. Removing a handler that was never added
            // does nothing, so the Step1 path is also covered.
            GP_CharacterManager.Instance.DestinationReached -= MissionCheck;
            GP_CharacterManager.Instance.itemReached -= ItemCheck;
            GP_CharacterManager.Instance.MissionFailed -= MissionFail;
            GP_CharacterManager.Instance.StepReached -= StepSuccess;

            HintButton.onClick.RemoveAllListeners();
            RetryButton.onClick.RemoveAllListeners();
        }

        #region Mission 동작

        private void Set_GameStart()
        {
            // This either starts Func_ConnectWait or calls Func_AlreadyConnected, and both paths
            // end in Func_Phase.
            IsPortConnect();    // 코루틴 기다렸다가 캐릭터매니저 등록

            GP_CharacterManager.Instance.DestinationReached += MissionCheck;
            GP_CharacterManager.Instance.itemReached += ItemCheck;
            GP_CharacterManager.Instance.MissionFailed += MissionFail;
            GP_CharacterManager.Instance.StepReached += StepSuccess;

            HintButton.onClick.AddListener(() =>
            {
                Hint.gameObject.SetActive(true);
            });

            RetryButton.onClick.AddListener(() =>
            {
                // Retry reloads this fixed scene name, unlike the base GoToRetry, which reloads
                // whichever scene is active.
                GP_ProgramManager.Instance.Set_LoadScene("Alice_Stage_02_Basement");
            });
        }

        private void ItemCheck()
        {
            ItemCatch();
        }

        private void MissionCheck()
        {
            // The assignment records success in the field and passes true. MissionResult waits
            // about a second and then calls the empty MissionSuccess override below.
            MissionResult(isSuccess = true);
        }
        /// <summary>
        /// These empty overrides replace the base success and fail behavior, so this stage shows no
        /// result popup and no success particle.
        /// </summary>
        protected override void MissionSuccess()
        {
        }
        protected override void MissionFail()
        {
        }
        protected override void StepSuccess()
        {
            // The base call sets IsEndStep on the program manager before the phase advances.
            base.StepSuccess();

            Func_Phase();
        }
        #endregion

        #region 연출 시퀀스 재생 함수

        protected override void Func_AlreadyConnected()
        {
            // 포트 연결 후 유니티 진입했을 때

            Func_Phase();
        }

        // 포트 연결 애니메이션 이후 다음 단계로 진입
        protected override IEnumerator Func_ConnectWait()
        {
            portController.gameObject.SetActive(true);

            // First waits until the port controller is really active in the hierarchy, which stays
            // false while any parent is inactive. It then waits until the controller switches off
            // again before moving on.
            while (!portController.gameObject.activeInHierarchy)
                yield return null;

            // Off되었을 때
            while (portController.gameObject.activeInHierarchy)
                yield return null;

            Func_Phase();
        }

        private void Func_Phase()
        {
            idx_Phase++;
        }

        private IEnumerator Func_CharTurn(Direction dir, UnityAction act)
        {
            var _turnTask = GP_CharacterManager.Instance.RotateAsync(dir);
            // Polls the rotation task once per frame rather than awaiting it, so the callback runs
            // inside the coroutine after the turn completes.
            while (!_turnTask.IsCompleted)
                yield return null;

            act?.Invoke();
        }
        private void Set_RootFairy(int rootNum)
        {
            idx_nowRoot = rootNum;

            rootFairy.transform.position = obj_Lines[rootNum].transform.position;
            rootFairy.gameObject.SetActive(true);

            // Killing the old sequence stops a previous path tween from moving the same transform
            // alongside the new one.
            if (seq_Fairy != null)
            {
                seq_Fairy.Kill();
            }
            seq_Fairy = DOTween.Sequence();

            Vector3[] _poses = new Vector3[obj_Lines[rootNum].transform.childCount];
            float _duration = 0f;
            // Path duration is 0.25 seconds per unit of distance between consecutive child points,
            // and the first point adds nothing. With points 2 and 4 units apart, the duration is
            // 0.25 × 6 = 1.5 seconds.
            for (int i = 0; i < obj_Lines[rootNum].transform.childCount; i++)
            {
                _poses[i] = obj_Lines[rootNum].transform.GetChild(i).position;
                float _dist = 0f;
                if (i > 0)
                {
                    _dist = Vector3.Distance(_poses[i - 1], _poses[i]);
                }
                _duration += 0.25f * _dist;
            }
            // Trail lifetime equals the path duration, so the trail can stretch over the whole
            // route.
            rootFairy.time = _duration;

            // Clearing at time 0 of every loop removes the previous pass's trail as the fairy
            // jumps back to the first point.
            seq_Fairy.InsertCallback(0, () =>
            {
                rootFairy.Clear();
            });
            seq_Fairy.Insert(0, rootFairy.transform.DOPath(_poses, _duration).SetEase(Ease.Linear));
            // The sequence loops without end. The appended interval adds a pause equal to the
            // travel time, so 1.5 seconds of travel is followed by 1.5 seconds at rest.
            seq_Fairy.SetLoops(-1, LoopType.Restart)
            .AppendInterval(_duration);
        }
        public override void Func_RootFairyOff()
        {
            if (seq_Fairy != null)
            {
                seq_Fairy.Kill();
            }
            rootFairy.Clear();
            rootFairy.gameObject.SetActive(false);
        }

        public override void Func_Walk()
        {
            // Stops the talk box, then restarts the idle timer so only one wait is pending at a
            // time.
            m_Text.Func_StopSTB();

            if (coro_MoveWait != null)
            {
                StopCoroutine(coro_MoveWait);
            }
            coro_MoveWait = StartCoroutine(Func_BubbleWait());
        }

        private IEnumerator Func_BubbleWait()
        {
            yield return new WaitForSeconds(10f);
            // After ten seconds, the bubble appears only if no event is flagged on the program
            // manager.
            if (!GP_ProgramManager.Instance.IsEvent)
            {
                m_Text.Set_SmallTalkBubble();
            }
        }
        #endregion
    }
}
