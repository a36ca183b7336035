/*
 * Runs a three-leg stage as a phase machine. Func_Phase reads idx_Phase, starts that phase's work
 * and then increments it. Each phase's finishing callback calls Func_Phase again for the next
 * phase; the callback may be a talk ending, a camera tween completing, a confirm popup, a port
 * connection, or a StepReached event routed through StepSuccess. Walking legs clear the event
 * flag, loop a fairy trail along a route and enable a step checker, while detect phases set the
 * flag again and record the reached step in step_Start. Start either begins at the first talk or,
 * for a Step2 or Step3 start, places the player and camera and jumps idx_Phase ahead;
 * Set_GameStart subscribes the character manager events that OnDestroy removes.
 */
using System.Collections;
using System.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Allavex.CodingBlock
{
    public class GP_Mermaid_Stage_01 : GP_StepController
    {
        [Header("<color=green>Stage 1")]
        [SerializeField]
        GP_Fader_Gradient_LR fader;
        [SerializeField]
        GP_Manager_TalkBox m_Text;
        [SerializeField]
        GP_TalkBubble_Small failTalkBubble;
        [SerializeField]
        GP_Locomotion loco_Player;
        [SerializeField]
        Transform[] pos_Start;
        [SerializeField]
        Transform trs_Cam;
        [SerializeField]
        Transform[] pos_Cam;
        [SerializeField]
        GameObject[] obj_Lines;
        [SerializeField]
        GameObject[] obj_StepChecker;
        [SerializeField]
        TrailRenderer rootFairy;
        [SerializeField]
        Animator anim_Player;
        [SerializeField]
        Animation[] animC_OBJChar;

        /// <summary>
        /// MissionCheck sets this to true as it reports the mission result.
        /// </summary>
        bool isSuccess = false;

        /// <summary>
        /// Index into Phase for the next Func_Phase call; Start sets it directly to Talk_02 or
        /// Talk_04 for a mid-stage start.
        /// </summary>
        int idx_Phase = 0;
        /// <summary>
        /// Declaration order is run order, because Func_Phase advances idx_Phase by exactly one per
        /// call.
        /// </summary>
        enum Phase
        {
            Talk_01,
            GoMermaid_01,
            DetectGoal_01,
            Talk_02,
            Turn_L_01,
            Talk_03,
            GoMermaid_02,
            DetectGoal_02,
            Talk_04,
            GoMermaid_03,
            DetectGoal_03,
        }

        /// <summary>
        /// Camera move for the current turn phase; it is killed before a new one is built, so an
        /// older camera tween stops before the new one runs.
        /// </summary>
        Sequence seq_Phase;
        /// <summary>
        /// Looping fairy trail tween, built by Set_RootFairy and stopped by Func_RootFairyOff.
        /// </summary>
        Sequence seq_Fairy;

        int idx_nowRoot = 0;

        /// <summary>
        /// Pending idle-hint timer from Func_Walk, kept so that a new walk can restart it.
        /// </summary>
        Coroutine coro_MoveWait;

        /// <summary>
        /// True when the stage started at Step2 or Step3. The first DetectGoal_01 or Talk_04 phase
        /// reached clears it and runs its action without the confirm popup. A Step2 start is
        /// already past DetectGoal_01, so the flag stays set until Talk_04.
        /// </summary>
        bool isCutIn = false;
        /// <summary>
        /// Action for the current detect phase, run either at once or from the popup's Ok button.
        /// </summary>
        UnityAction act_Detect;

        protected override void Start()
        {
            if (key_Sound != null && key_Sound.Length > 0)
            {
                // The first sound key is played as BGM only after the clips finish loading.
                GP_Manager_Sound.Inn.Func_LoadAudioClips(key_Sound, () =>
                {
                    GP_Manager_Sound.Inn.Set_Sound(key_Sound[0], Type_Sound.BGM, true);
                });
            }

            GP_PopupManager.Instance.Set_Fade(true);
            GP_ProgramManager.Instance.IsEvent = true;

            QualitySettings.vSyncCount = 1;
            Application.targetFrameRate = 60;

            // Progress value is the stage enum minus 2; for example, an enStage whose value is 3
            // shows 1.
            if (slider_Progress != null)
                slider_Progress.value = (int)enStage - 2;

            // Step1 starts from the start cell at Talk_01 and subscribes events only after that
            // talk. Later steps skip the talk, place the player where the earlier legs would have
            // left it, and subscribe at once.
            if (step_Start == Step.Step1)
            {
                loco_Player.Set_StartCell(cell_StartPoint[0]);
                Func_Phase();
            }
            else
            {
                isCutIn = true;
                if (step_Start == Step.Step2)
                {
                    // The first checker belongs to the leg already passed, so it is hidden; play
                    // resumes at Talk_02 with the player facing left at pos_Start[0].
                    obj_StepChecker[0].SetActive(false);
                    idx_Phase = (int)Phase.Talk_02;
                    loco_Player.SetDirectionInstant(Direction.Left);
                    loco_Player.transform.position = pos_Start[0].position;

                    loco_Player.transform.eulerAngles = pos_Start[0].eulerAngles;
                }
                else if (step_Start == Step.Step3)
                {
                    // The camera jumps straight to the pose that Turn_L_01 would have tweened to,
                    // every checker is hidden, and play resumes at Talk_04 facing back.
                    trs_Cam.position = pos_Cam[0].position;
                    trs_Cam.eulerAngles = pos_Cam[0].eulerAngles;
                    for (int x = 0; x < obj_StepChecker.Length; x++)
                    {
                        obj_StepChecker[x].SetActive(false);
                    }
                    idx_Phase = (int)Phase.Talk_04;
                    loco_Player.SetDirectionInstant(Direction.Back);
                    loco_Player.transform.position = pos_Start[1].position;
                    loco_Player.transform.eulerAngles = pos_Start[1].eulerAngles;
                }
                Set_GameStart();
            }
        }

        /// <summary>
        /// Undoes Set_GameStart. The button lambdas cannot be removed one by one, so all of those
        /// buttons' listeners are cleared.
        /// </summary>
        void OnDestroy()
        {
            GP_CharacterManager.Instance.DestinationReached -= MissionCheck;
            GP_CharacterManager.Instance.itemReached -= ItemCheck;
            GP_CharacterManager.Instance.MissionFailed -= MissionFail;
            GP_CharacterManager.Instance.StepReached -= StepSuccess;
            HintButton.onClick.RemoveAllListeners();
            RetryButton.onClick.RemoveAllListeners();
        }

        /// <summary>
        /// Call once per stage run. Each call adds another handler to every event, so a second call
        /// would make each handler run twice.
        /// </summary>
        void Set_GameStart()
        {
            IsPortConnect();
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
                // Retry reloads this stage's scene by name.
                GP_ProgramManager.Instance.Set_LoadScene("Mermaid_Stage_01_UnderTheSea");
            });
        }

        void ItemCheck()
        {
            ItemCatch();
        }

        void MissionCheck()
        {
            // Assigns true to isSuccess and passes that same value to MissionResult.
            MissionResult(isSuccess = true);
        }

        protected override void MissionSuccess()
        {

        }

        protected override void MissionFail()
        {

        }

        /// <summary>
        /// A StepReached event from the character manager ends a walking leg and advances to the
        /// following detect phase.
        /// </summary>
        protected override void StepSuccess()
        {
            base.StepSuccess();
            Func_Phase();
        }

        protected override void Func_AlreadyConnected()
        {
            Func_Phase();
        }

        /// <summary>
        /// Shows the port controller and waits frames until it is active in the hierarchy, then
        /// waits until it is deactivated again before advancing. The first loop keeps the second
        /// from ending at once while the activation is not yet visible.
        /// </summary>
        protected override IEnumerator Func_ConnectWait()
        {
            portController.gameObject.SetActive(true);
            while (!portController.gameObject.activeInHierarchy)
            {
                yield return null;
            }

            while (portController.gameObject.activeInHierarchy)
            {
                yield return null;
            }

            Func_Phase();
        }

        /// <summary>
        /// The increment comes after the switch, so callbacks that fire later and call Func_Phase
        /// land on the following phase. A phase with nothing to wait for sets isSkip, so the next
        /// phase runs inside the same call.
        /// </summary>
        void Func_Phase()
        {
            bool isSkip = false;
            switch ((Phase)idx_Phase)
            {
                case Phase.Talk_01:
                    // Events are subscribed only after the opening talk, so step events during it
                    // are not handled.
                    m_Text.Set_TalkText(group_Talk[0].talks, () =>
                    {
                        Set_GameStart();
                    }, Type_TalkEmotion.Default);
                    break;
                case Phase.GoMermaid_01:
                    loco_Player.Set_MoveType(Type_Move.Walk);

                    // Clears the event and end-step flags while the player walks route 0.
                    GP_ProgramManager.Instance.IsEvent = false;
                    GP_ProgramManager.Instance.IsEndStep = false;
                    Set_RootFairy(0);
                    break;
                case Phase.DetectGoal_01:
                    // Records the reached step, stops the fairy trail and sets the event flag
                    // again before the confirm.
                    step_Start = Step.Step2;
                    Func_RootFairyOff();
                    GP_ProgramManager.Instance.IsEvent = true;
                    act_Detect = () =>
                    {
                        loco_Player.SetDirectionInstant(Direction.Left);
                        // Sets the model's local y rotation to 90 degrees along with the logical
                        // left direction.
                        loco_Player.transform.localEulerAngles = new Vector3(0, 90, 0);
                        Func_Phase();
                    };
                    if (isCutIn)
                    {
                        isCutIn = false;
                        act_Detect();
                    }
                    else
                    {
                        GP_PopupManager.Instance.ConfirmPopupShow("DetectGoal", "Cancle", "Ok", null, () =>
                        {
                            act_Detect();
                        });
                    }
                    break;
                case Phase.Talk_02:
                    // Waits for the port connection again; Func_AlreadyConnected or
                    // Func_ConnectWait then advances to Turn_L_01.
                    m_Text.Set_TalkText(group_Talk[1].talks, () =>
                    {
                        IsPortConnect();
                    }, Type_TalkEmotion.Default);
                    break;
                case Phase.Turn_L_01:
                    // Turns left through the character manager, then tweens camera position and
                    // rotation to pos_Cam[0] together over one second. The phase advances only
                    // when that tween completes.
                    StartCoroutine(Func_CharTurn(Direction.Left, () =>
                    {
                        if (seq_Phase != null)
                            seq_Phase.Kill();

                        seq_Phase = DOTween.Sequence();

                        seq_Phase.Insert(0.0f, trs_Cam.DOMove(pos_Cam[0].position, 1));
                        seq_Phase.Insert(0.0f, trs_Cam.DORotate(pos_Cam[0].eulerAngles, 1));
                        seq_Phase.OnComplete(() =>
                        {
                            Func_Phase();
                        });
                    }));
                    break;
                case Phase.Talk_03:
                    m_Text.Set_TalkText(group_Talk[2].talks, () =>
                    {
                        Func_Phase();
                    }, Type_TalkEmotion.Default);
                    break;
                case Phase.GoMermaid_02:
                    GP_ProgramManager.Instance.IsEvent = false;
                    GP_ProgramManager.Instance.IsEndStep = false;
                    Set_RootFairy(1);
                    // Enables the second step checker for this leg.
                    obj_StepChecker[1].gameObject.SetActive(true);
                    break;
                case Phase.DetectGoal_02:
                    step_Start = Step.Step3;
                    Func_RootFairyOff();
                    GP_ProgramManager.Instance.IsEvent = true;
                    // Nothing to wait for here, so isSkip makes Func_Phase run Talk_04 right after
                    // the increment.
                    isSkip = true;
                    break;
                case Phase.Talk_04:
                    // Chain: talk, then a right turn, then a one-second camera move to pos_Cam[1];
                    // only the tween's completion advances to GoMermaid_03.
                    act_Detect = () =>
                    {
                        m_Text.Set_TalkText(group_Talk[3].talks, () =>
                        {
                            StartCoroutine(Func_CharTurn(Direction.Right, () =>
                            {
                                if (seq_Phase != null)
                                    seq_Phase.Kill();

                                seq_Phase = DOTween.Sequence();

                                seq_Phase.Insert(0.0f, trs_Cam.DOMove(pos_Cam[1].position, 1));
                                seq_Phase.Insert(0.0f, trs_Cam.DORotate(pos_Cam[1].eulerAngles, 1));
                                seq_Phase.OnComplete(() =>
                                {
                                    Func_Phase();
                                });
                            }));
                        }, Type_TalkEmotion.Default);
                    };
                    if (isCutIn)
                    {
                        isCutIn = false;
                        act_Detect();
                    }
                    else
                    {
                        GP_PopupManager.Instance.ConfirmPopupShow("DetectGoal", "Cancle", "Ok", null, () =>
                        {
                            act_Detect();
                        });
                    }
                    break;
                case Phase.GoMermaid_03:
                    GP_ProgramManager.Instance.IsEvent = false;
                    GP_ProgramManager.Instance.IsEndStep = false;
                    Set_RootFairy(2);
                    obj_StepChecker[2].gameObject.SetActive(true);
                    break;
                case Phase.DetectGoal_03:
                    // Final phase: starts the fader, and nothing here calls Func_Phase again.
                    fader.Set_Fade(true, null, true);
                    break;
            }
            idx_Phase++;
            if (isSkip)
            {
                Func_Phase();
            }
        }

        void Set_ObjectCharAnim(int clipNum, UnityAction act)
        {
            StartCoroutine(Func_ObjectCharAnim(clipNum, act));
        }

        /// <summary>
        /// Swaps the player for the animation object for the length of its clip, then swaps back
        /// and calls act. clipNum must index animC_OBJChar.
        /// </summary>
        IEnumerator Func_ObjectCharAnim(int clipNum, UnityAction act)
        {
            anim_Player.gameObject.SetActive(false);
            animC_OBJChar[clipNum].gameObject.SetActive(true);
            yield return new WaitForSeconds(animC_OBJChar[clipNum].clip.length);
            animC_OBJChar[clipNum].gameObject.SetActive(false);
            anim_Player.gameObject.SetActive(true);
            act?.Invoke();
        }

        /// <summary>
        /// Polls the rotation task once per frame, so the callback runs from the coroutine on
        /// Unity's main loop. IsCompleted is also true for a faulted or cancelled task, so act runs
        /// in those cases too.
        /// </summary>
        IEnumerator Func_CharTurn (Direction dir, UnityAction act)
        {
            Task _turnTask = GP_CharacterManager.Instance.RotateAsync(dir);
            while (!_turnTask.IsCompleted)
            {
                yield return null;
            }

            act?.Invoke();
        }

        /// <summary>
        /// Builds the route from the world positions of obj_Lines[rootNum]'s children, in child
        /// order. The duration is a quarter of the polyline length: children at (0,0,0), (4,0,0)
        /// and (4,0,8) give 4 + 8 = 12 units and 3 seconds. The trail time is set to the same
        /// value, so the trail can cover the whole route.
        /// </summary>
        void Set_RootFairy(int rootNum)
        {
            idx_nowRoot = rootNum;
            rootFairy.transform.position = obj_Lines[rootNum].transform.position;
            rootFairy.gameObject.SetActive(true);

            if (seq_Fairy != null)
                seq_Fairy.Kill();

            seq_Fairy = DOTween.Sequence();

            Vector3[] path = new Vector3[obj_Lines[rootNum].transform.childCount];
            float sumDistance = 0;

            for (int x = 0; x < obj_Lines[rootNum].transform.childCount; x++)
            {
                path[x] = obj_Lines[rootNum].transform.GetChild(x).position;
                float presentDistance = 0;

                if (x > 0)
                {
                    presentDistance = Vector3.Distance(path[x - 1], path[x]);
                }

                sumDistance += 0.25f * presentDistance;
            }

            rootFairy.time = sumDistance;

            // Each loop first clears the trail so that no line is drawn from the route's end back
            // to its start.
            seq_Fairy.InsertCallback(0.0f, () =>
            {
                rootFairy.Clear();
            });
            seq_Fairy.Insert(0.0f, rootFairy.transform.DOPath(path, sumDistance, PathType.Linear, PathMode.Full3D, 10).SetEase(Ease.Linear));
            // Loops forever. The appended interval of the same length adds a pause after each run
            // before the next clear.
            seq_Fairy.SetLoops(-1).AppendInterval(sumDistance);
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

        /// <summary>
        /// Each walk resets the idle timer, so the hint bubble appears only after 10 seconds
        /// without another walk.
        /// </summary>
        public override void Func_Walk()
        {
            m_Text.Func_StopSTB();

            if (coro_MoveWait != null)
            {
                StopCoroutine(coro_MoveWait);
            }
            coro_MoveWait = StartCoroutine(Func_BubbleWait());
        }

        IEnumerator Func_BubbleWait()
        {
            yield return new WaitForSeconds(10);

            // No hint is shown while an event is running.
            if(!GP_ProgramManager.Instance.IsEvent)
                m_Text.Set_SmallTalkBubble();
        }
    }
}
