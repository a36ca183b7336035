/*
 * Runs the first Alice stage as a scripted chain of phases: dialogue, a player-controlled walk to
 * a goal, a rabbit detection cut-in, and a tweened rabbit run, repeated three times before the
 * player jumps into the basement and the next scene loads. Func_Phase runs the step selected by
 * idx_Phase and then increments it, so each dialogue, tween or popup callback that calls
 * Func_Phase again moves on to the following phase. Start either begins at the first monologue or
 * resumes at a later detection phase from a stored step, with isCutIn skipping the detection
 * popup. Character-manager events and the port-connection overrides feed back into Func_Phase, and
 * Set_RootFairy draws a looping trail that shows the route for the current walk.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Allavex.CodingBlock
{
    public class GP_Alice_Stage_01 : GP_StepController
    {
        [Header("<color=green>Stage 01")]
        [SerializeField] private Button[] btn_LoadStage;
        [SerializeField] private GP_Manager_TalkBox m_Text;
        [SerializeField] private GP_Locomotion loco_Player;
        [SerializeField] private Transform[] pos_Start;

        [SerializeField] private Transform trs_Cam;
        [SerializeField] private Transform[] pos_Cam;

        [SerializeField] private Animator anim_Rabbit;
        [SerializeField] private Animator anim_Player;

        [SerializeField] private Transform[] path_Rabbit_01;
        [SerializeField] private Transform[] path_Rabbit_02;

        [SerializeField] private GameObject[] obj_Lines;
        [SerializeField] private GameObject[] obj_StepChecker;
        [SerializeField] private TrailRenderer rootFairy;

        [SerializeField] private ParticleSystem ps_RabbitStep;

        private bool isSuccess = false;

        /// <summary>
        /// Index into Phase that Func_Phase will run next; serialized so the starting phase can be
        /// seen or set in the inspector.
        /// </summary>
        [SerializeField] private int idx_Phase = 0;
        /// <summary>
        /// Order matters: Func_Phase advances by adding one, so the values 0 through 14 are run in
        /// exactly this sequence.
        /// </summary>
        private enum Phase
        {
            AliceMonologue_01,
            GoAlice_01,
            DetectRabbit_01,
            RabbitMonologue,
            RabbitMove_01,
            AliceMonologue_02,
            GoAlice_02,
            DetectRabbit_02,
            RabbitMonologue_02,
            RabbitMove_02,
            AliceMonologue_03,
            GoAlice_03,
            DetectRabbit_03,
            IntoBasement,
            LoadNext,
        }

        /// <summary>
        /// seq_Phase holds the current cut-scene tween and is killed before it is rebuilt;
        /// seq_Fairy holds the looping route-trail tween.
        /// </summary>
        private Sequence seq_Phase, seq_Fairy;

        /// <summary>
        /// Route index last passed to Set_RootFairy, kept so Set_IdleState can restart the same
        /// trail.
        /// </summary>
        private int idx_nowRoot = 0;

        private UnityAction act_Detect;
        /// <summary>
        /// Set when the scene resumes at a detection phase, so that phase runs its camera move at
        /// once instead of asking through a popup.
        /// </summary>
        private bool isCutIn = false;

        protected override void Start()
        {
            // BGM starts only after the clip list finishes loading, using the first key as the
            // looping background track.
            GP_Manager_Sound.Inn.Func_LoadAudioClips(key_Sound, () =>
            {
                GP_Manager_Sound.Inn.Set_Sound(key_Sound[0], Type_Sound.BGM, true);
            });

            GP_PopupManager.Instance.Set_Fade(true, null);

            // Player control stays locked until a GoAlice phase clears IsEvent.
            GP_ProgramManager.Instance.IsEvent = true;
            // With vSyncCount nonzero Unity ignores targetFrameRate, so the 60 only applies if
            // vSync is later turned off.
            QualitySettings.vSyncCount = 1;
            Application.targetFrameRate = 60;

            if (slider_Progress != null)
            {
                GP_StepProgress.Inn.Set_Progress((int)enStage - 2);
            }

            for (int i = 0; i < btn_LoadStage.Length; i++)
            {
                // Copy of the loop index so each click handler captures its own stage number
                // rather than the shared loop variable.
                int targetScene = i;
                // Only stages up to startStageNum are unlocked; the rest keep their inspector
                // interactable state.
                if (i <= GP_ProgramManager.Instance.startStageNum)
                {
                    btn_LoadStage[i].interactable = true;
                }
                btn_LoadStage[i].onClick.AddListener(() =>
                {
                    // Disabling the clicked button first stops repeated clicks while the fade
                    // runs.
                    btn_LoadStage[targetScene].interactable = false;
                    DOTween.KillAll(false);
                    holeFader.Set_Fade(false, () =>
                    {
                        // Scene index 2 is entered at step 2; every other stage button starts its
                        // scene from step 0.
                        if (targetScene == 2)
                            GP_ProgramManager.Instance.startStep = 2;
                        else
                            GP_ProgramManager.Instance.startStep = 0;
                        GP_ProgramManager.Instance.Set_LoadScene(GP_ProgramManager.Instance.name_Scenes[targetScene]);
                    });
                });
            }

            // Resume data is read once and cleared, so a later load of this scene without new info
            // starts fresh.
            if (GP_ProgramManager.Instance.info_Play != null)
            {
                step_Start = GP_ProgramManager.Instance.info_Play.step;
                GP_ProgramManager.Instance.info_Play = null;
            }

            // Fresh start: the first monologue runs, and its talk callback calls Set_GameStart.
            if (step_Start == Step.Start)
            {
                loco_Player.Set_StartCell(cell_StartPoint[0]);
                Func_Phase();
                return;
            }

            isCutIn = true;

            // Resume at Step2: the first step checker is already passed, so it is hidden and the
            // player is placed at the first checkpoint before DetectRabbit_01 runs.
            if (step_Start == Step.Step2)
            {
                obj_StepChecker[0].SetActive(false);

                idx_Phase = (int)Phase.DetectRabbit_01;

                loco_Player.transform.position = pos_Start[0].position;
                loco_Player.transform.eulerAngles = pos_Start[0].eulerAngles;

                loco_Player.Set_StartCell(cell_StartPoint[1]);
            }
            else if (step_Start == Step.Step3)
            {
                // Resume at Step3: the scene is rebuilt as it stands after the first rabbit run,
                // with the camera at its third pose, every checker hidden, and the rabbit at the
                // end of its first path turned 90 degrees.
                trs_Cam.position = pos_Cam[2].position;
                for (int i = 0; i < obj_StepChecker.Length; i++)
                {
                    obj_StepChecker[i].SetActive(false);
                }

                anim_Rabbit.transform.parent.position = path_Rabbit_01[path_Rabbit_01.Length - 1].position;
                anim_Rabbit.transform.parent.localEulerAngles = new Vector3(0, 90, 0);

                idx_Phase = (int)Phase.DetectRabbit_02;

                loco_Player.transform.position = pos_Start[1].position;
                loco_Player.transform.eulerAngles = pos_Start[1].eulerAngles;

                loco_Player.Set_StartCell(cell_StartPoint[2]);
            }

            // Resumed runs skip the opening dialogue and go straight to setup, with isCutIn still
            // set.
            Set_GameStart();
        }

        private void OnDestroy()
        {
            // Removes exactly the four handlers Set_GameStart adds, so the singleton does not keep
            // calling into a destroyed stage.
            GP_CharacterManager.Instance.DestinationReached -= MissionCheck;
            GP_CharacterManager.Instance.itemReached -= ItemCheck;
            GP_CharacterManager.Instance.MissionFailed -= MissionFail;
            GP_CharacterManager.Instance.StepReached -= StepSuccess;

            HintButton.onClick.RemoveAllListeners();
            RetryButton.onClick.RemoveAllListeners();
        }

        private void Set_GameStart()
        {
            // Event handlers and button listeners are attached here, after the opening dialogue on
            // a fresh start or straight away on a resume.
            IsPortConnect();

            GP_CharacterManager.Instance.DestinationReached += MissionCheck;
            GP_CharacterManager.Instance.itemReached += ItemCheck;
            GP_CharacterManager.Instance.MissionFailed += MissionFail;
            GP_CharacterManager.Instance.StepReached += StepSuccess;

            HintButton.onClick.AddListener(() =>
            {
                Hint.gameObject.SetActive(true);
            });

            // Retry asks for confirmation, then kills all tweens, stores the current stage info
            // and reloads this same scene behind a fade.
            RetryButton.onClick.AddListener(() =>
            {
                GP_PopupManager.Instance.ResultPopupShow("Desc_Restart", "Cancle", "Ok", null, () =>
                {
                    DOTween.KillAll(false);
                    Set_NowStageInfo();
                    holeFader.Set_Fade(false, () =>
                    {
                        GP_ProgramManager.Instance.Set_LoadScene("Alice_Stage_01_Forest");
                    });
                }, false);
            });
        }

        void ItemCheck()
        {
            ItemCatch();
        }

        void MissionCheck()
        {
            // The assignment sets isSuccess to true and passes that value on to MissionResult.
            MissionResult(isSuccess = true);
        }
        protected override void MissionSuccess()
        {

        }

        protected override void MissionFail()
        {

        }

        /// <summary>
        /// A step reached by the character ends a GoAlice phase, so the next Func_Phase call runs
        /// the matching DetectRabbit phase.
        /// </summary>
        protected override void StepSuccess()
        {
            base.StepSuccess();

            Func_Phase();
        }

        protected override void Func_AlreadyConnected()
        {
            // When the port is already connected, the chain continues after a one-second pause.
            StartCoroutine(Func_PhaseWait(1f));
        }

        protected override IEnumerator Func_ConnectWait()
        {
            // Waits first for the port panel to become active in the hierarchy, then for it to be
            // closed, and only then moves to the next phase.
            portController.gameObject.SetActive(true);

            while (!portController.gameObject.activeInHierarchy)
                yield return null;

            while (portController.gameObject.activeInHierarchy)
                yield return null;

            Func_Phase();
        }

        public override void Set_IdleState()
        {
            // Restarts the route trail for the walk currently in progress.
            Set_RootFairy(idx_nowRoot);
        }

        private void Func_Phase()
        {
            // Each case only schedules its work; the increment after the switch runs first, so
            // every deferred Func_Phase call lands on the following phase.
            switch (idx_Phase)
            {
                case (int)Phase.AliceMonologue_01:
                    m_Text.Set_TalkText(group_Talk[0].talks, () => Set_GameStart());
                    break;

                case (int)Phase.GoAlice_01:
                    loco_Player.Set_MoveType(Type_Move.Walk);
                    GP_ProgramManager.Instance.IsEvent = false; // 제어권 획득

                    // Passing false to IsEndStep here is done only in the first walk phase.
                    GP_ProgramManager.Instance.IsEndStep = false;
                    Set_RootFairy(0);
                    break;

                case (int)Phase.DetectRabbit_01:
                    // Records the checkpoint reached so the stored step matches the Step2 resume
                    // branch in Start.
                    step_Start = Step.Step2;

                    Func_RootFairyOff();

                    GP_ProgramManager.Instance.IsEvent = true;

                    // The detection action turns Alice left if needed, then moves the camera to
                    // its second pose over one second, hides the player model 0.2 seconds in, and
                    // advances when the tween ends.
                    act_Detect = () =>
                    {
                        StartCoroutine(Func_CharTurn(Direction.Left, Direction.Left, () =>
                        {
                            if (seq_Phase != null)
                                seq_Phase?.Kill(false);
                            seq_Phase = DOTween.Sequence();
                            seq_Phase.Insert(0, trs_Cam.DOMove(pos_Cam[1].position, 1));
                            seq_Phase.Insert(0, trs_Cam.DORotate(pos_Cam[1].eulerAngles, 1));
                            seq_Phase.InsertCallback(0.2f, () => { anim_Player.gameObject.SetActive(false); });
                            seq_Phase.OnComplete(() => { Func_Phase(); });
                        }));
                    };

                    if (isCutIn)
                    {
                        isCutIn = false;
                        act_Detect();
                    }
                    else
                    {
                        // Without a cut-in, the detection action runs only from the last callback
                        // passed to the goal popup.
                        GP_PopupManager.Instance.ConfirmPopupShow("DetectGoal", "Cancle", "Ok", null, () =>
                        {
                            act_Detect();
                        });
                    }
                    break;

                case (int)Phase.RabbitMonologue:
                    m_Text.Set_TalkText(group_Talk[1].talks, () => Func_Phase());
                    break;

                case (int)Phase.RabbitMove_01:
                    // The first run uses every waypoint of path_Rabbit_01 in order.
                    var _path = new Vector3[path_Rabbit_01.Length];
                    for (int i = 0; i < path_Rabbit_01.Length; i++)
                    {
                        _path[i] = path_Rabbit_01[i].position;
                    }

                    // Shows the player model again, since the detection cut-scene hid it.
                    anim_Player.gameObject.SetActive(true);

                    if (seq_Phase != null)
                        seq_Phase?.Kill(false);
                    seq_Phase = DOTween.Sequence();
                    seq_Phase.Insert(0, trs_Cam.DOMove(pos_Cam[2].position, 1));
                    seq_Phase.Insert(0, trs_Cam.DORotate(pos_Cam[2].eulerAngles, 1));
                    // At one second, when the camera has settled, the rabbit is faced forward and
                    // set running, with looping footstep sound and dust.
                    seq_Phase.InsertCallback(1f, () =>
                    {
                        anim_Rabbit.transform.eulerAngles = Vector3.zero;
                        anim_Rabbit.ResetControllerState();
                        anim_Rabbit.SetTrigger("Run");
                        GP_Manager_Sound.Inn.Set_Sound("04_Rabbit_walking_sound", Type_Sound.Effects, true);
                        ps_RabbitStep.Play();
                    });
                    // Starts at one second and lasts six, so the whole sequence ends at seven
                    // seconds; each waypoint reached turns the rabbit through
                    // Func_PositionChecked.
                    seq_Phase.Insert(1, anim_Rabbit.transform.parent.DOPath(_path, 6).SetEase(Ease.Linear).OnWaypointChange(Func_PositionChecked));
                    seq_Phase.OnComplete(() => { Func_Phase(); });
                    break;

                case (int)Phase.AliceMonologue_02:
                    GP_Manager_Sound.Inn.Func_StopSound("04_Rabbit_walking_sound");
                    ps_RabbitStep.Stop();
                    // Footsteps stop, and the rabbit turns back to its local rest rotation over
                    // 0.3 seconds before the dialogue starts.
                    anim_Rabbit.transform.DOLocalRotate(Vector3.zero, 0.3f)
                        .OnComplete(() =>
                        {
                            anim_Rabbit.SetTrigger("Idle");
                            m_Text.Set_TalkText(group_Talk[2].talks, () => Func_Phase());
                        });
                    break;

                case (int)Phase.GoAlice_02:
                    loco_Player.Set_MoveType(Type_Move.Run);
                    // The second and third walks use Run instead of Walk.
                    GP_ProgramManager.Instance.IsEvent = false; // 제어권 획득
                    Set_RootFairy(1);
                    break;

                case (int)Phase.DetectRabbit_02:
                    // Records the checkpoint that the Step3 resume branch in Start rebuilds.
                    step_Start = Step.Step3;

                    GP_ProgramManager.Instance.IsEvent = true;

                    Func_RootFairyOff();

                    act_Detect = () =>
                    {
                        StartCoroutine(Func_CharTurn(Direction.Left, Direction.Left, () =>
                        {
                            if (seq_Phase != null)
                                seq_Phase?.Kill(false);
                            seq_Phase = DOTween.Sequence();
                            seq_Phase.Insert(0, trs_Cam.DOMove(pos_Cam[1].position, 1));
                            seq_Phase.Insert(0, trs_Cam.DORotate(pos_Cam[1].eulerAngles, 1));
                            seq_Phase.InsertCallback(0.2f, () => { anim_Player.gameObject.SetActive(false); });
                            seq_Phase.OnComplete(() => { Func_Phase(); });
                        }));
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

                case (int)Phase.RabbitMonologue_02:
                    m_Text.Set_TalkText(group_Talk[3].talks, () => Func_Phase());
                    break;

                case (int)Phase.RabbitMove_02:
                    // The last waypoint is left out of the run path because it is the jump target
                    // used afterwards.
                    var _path1 = new Vector3[path_Rabbit_02.Length - 1];
                    for (int i = 0; i < path_Rabbit_02.Length - 1; i++)
                    {
                        _path1[i] = path_Rabbit_02[i].position;
                    }
                    anim_Player.gameObject.SetActive(true);

                    if (seq_Phase != null)
                        seq_Phase?.Kill(false);
                    seq_Phase = DOTween.Sequence();
                    seq_Phase.Insert(0, trs_Cam.DOMove(pos_Cam[3].position, 1));
                    seq_Phase.Insert(0, trs_Cam.DORotate(pos_Cam[3].eulerAngles, 1));
                    // Timeline: camera moves from 0 to 1 s, the rabbit runs from 1 to 4 s, at 4 s
                    // the dust stops and Jump is triggered, and at 4.3 s a single jump of height 6
                    // lasting 1.5 s lands it on the last waypoint, so the sequence ends at 5.8 s.
                    seq_Phase.InsertCallback(1f, () =>
                    {
                        anim_Rabbit.ResetControllerState();
                        anim_Rabbit.SetTrigger("Run");
                        GP_Manager_Sound.Inn.Set_Sound("04_Rabbit_walking_sound", Type_Sound.Effects, true);
                        ps_RabbitStep.Play();
                    });
                    seq_Phase.Insert(1, anim_Rabbit.transform.parent.DOPath(_path1, 3).SetEase(Ease.Linear).OnWaypointChange(Func_PositionChecked));
                    seq_Phase.InsertCallback(4f, () => { ps_RabbitStep.Stop(); anim_Rabbit.SetTrigger("Jump"); });
                    seq_Phase.Insert(4.3f, anim_Rabbit.transform.parent.DOJump(path_Rabbit_02[path_Rabbit_02.Length - 1].position, 6, 1, 1.5f));
                    seq_Phase.OnComplete(() => { Func_Phase(); });
                    break;

                case (int)Phase.AliceMonologue_03:
                    GP_Manager_Sound.Inn.Func_StopSound("04_Rabbit_walking_sound");
                    // The rabbit is hidden because it has jumped down into the basement.
                    anim_Rabbit.gameObject.SetActive(false);
                    m_Text.Set_TalkText(group_Talk[4].talks, () => Func_Phase());
                    break;

                case (int)Phase.GoAlice_03:
                    loco_Player.Set_MoveType(Type_Move.Run);
                    GP_ProgramManager.Instance.IsEvent = false; // 제어권 획득
                    Set_RootFairy(2);
                    break;

                case (int)Phase.DetectRabbit_03:
                    Func_RootFairyOff();

                    GP_ProgramManager.Instance.IsEvent = true;

                    // The last detection has no camera move; it just waits one second before the
                    // basement jump.
                    act_Detect = () =>
                    {
                        StartCoroutine(Func_PhaseWait(1f));
                    };

                    // Here isCutIn is not cleared, so the flag still holds if this case is reached
                    // again.
                    if (isCutIn)
                    {
                        act_Detect?.Invoke();
                    }
                    else
                    {
                        GP_PopupManager.Instance.ConfirmPopupShow("DetectGoal", "Cancle", "Ok", null, () =>
                        {
                            act_Detect();
                        });
                    }
                    break;

                case (int)Phase.IntoBasement:
                    anim_Player.SetTrigger("Jump");

                    // Alice jumps to the same final waypoint the rabbit used, with the same height
                    // 6 and 1.5-second duration.
                    anim_Player.transform.DOJump(path_Rabbit_02[path_Rabbit_02.Length - 1].position, 6, 1, 1.5f)
                        .OnComplete(() =>
                        {
                            Func_Phase();
                        });
                    break;

                case (int)Phase.LoadNext:
                    // After the fade out, all tweens are killed, the clear state for alice_1 is
                    // sent, and the basement scene loads only when that call reports back.
                    holeFader.Set_Fade(false, () =>
                    {
                        DOTween.KillAll(false);

                        GP_Manager_Network.Inn.Set_ClearState("alice_1", () =>
                        {
                            GP_ProgramManager.Instance.Set_LoadScene("Alice_Stage_02_Basement");
                        });
                    });
                    break;
            }

            idx_Phase++;
        }

        private void Set_RootFairy(int rootNum)
        {
            idx_nowRoot = rootNum;

            // Route lines are parents whose children, in sibling order, are the waypoints; the
            // fairy is first placed on the parent.
            rootFairy.transform.position = obj_Lines[rootNum].transform.position;
            rootFairy.gameObject.SetActive(true);

            if (seq_Fairy != null)
                seq_Fairy.Kill(false);
            seq_Fairy = DOTween.Sequence();

            var _path = new Vector3[obj_Lines[rootNum].transform.childCount];
            float _time = 0;
            // Duration is 0.25 seconds per unit of path length, e.g. children at (0,0,0), (4,0,0)
            // and (4,0,3) give 4 + 3 = 7 units and 1.75 s.
            for (int i = 0; i < obj_Lines[rootNum].transform.childCount; i++)
            {
                _path[i] = obj_Lines[rootNum].transform.GetChild(i).position;

                float _dis = 0f;
                if (i > 0)
                    _dis = Vector3.Distance(_path[i - 1], _path[i]);

                _time += 0.25f * _dis;
            }

            // Trail lifetime equals travel time, so the trail can stretch over the whole route
            // before fading.
            rootFairy.time = _time;
            seq_Fairy.InsertCallback(0, () =>
            {
                // Clearing at time zero of every loop removes the trail left at the route's end
                // before the fairy reappears at the start.
                rootFairy.Clear();
            });
            seq_Fairy.Insert(0, rootFairy.transform.DOPath(_path, _time).SetEase(Ease.Linear));
            // Loops forever; the appended interval adds a pause as long as the travel after each
            // run.
            seq_Fairy.SetLoops(-1).AppendInterval(_time);
        }

        public override void Func_RootFairyOff()
        {
            // Kills the looping route tween, then clears and hides the trail; each detection phase
            // calls this first.
            if (seq_Fairy != null)
                seq_Fairy.Kill(false);

            rootFairy.Clear();
            rootFairy.gameObject.SetActive(false);
        }

        private IEnumerator Func_PhaseWait(float waitTime)
        {
            yield return new WaitForSeconds(waitTime);
            Func_Phase();
        }

        private void Func_PositionChecked(int _posNum)
        {
            // idx_Phase has already been incremented when the run tween fires, so subtracting one
            // gives the phase that started it.
            if (idx_Phase - 1 == (int)Phase.RabbitMove_01)
            {
                // On reaching waypoint n the rabbit takes the rotation of waypoint n + 1, e.g.
                // reaching 0 faces it as waypoint 1 is set; the final waypoint has no next one and
                // is skipped.
                if (_posNum < path_Rabbit_01.Length - 1)
                    anim_Rabbit.transform.eulerAngles = path_Rabbit_01[_posNum + 1].eulerAngles;
            }
            else if (idx_Phase - 1 == (int)Phase.RabbitMove_02)
            {
                if (_posNum < path_Rabbit_02.Length - 1)
                    anim_Rabbit.transform.eulerAngles = path_Rabbit_02[_posNum + 1].eulerAngles;
            }
        }

        /// <summary>
        /// targetDir only decides whether to skip the turn, while dir is the rotation requested;
        /// the action runs in both cases.
        /// </summary>
        private IEnumerator Func_CharTurn(Direction dir, Direction targetDir, UnityAction act)
        {
            if (loco_Player.CurrentDirection == targetDir)
            {
                act?.Invoke();
                yield break;
            }
            // The turn task is polled once per frame until it completes, then the action runs.
            var _turnTask = GP_CharacterManager.Instance.RotateAsync(dir);
            while (!_turnTask.IsCompleted)
            {
                yield return null;
            }
            act?.Invoke();
        }
    }

    /// <summary>
    /// Wraps an object array so it can be used as an element of a serialized array, since Unity's
    /// inspector does not serialize nested arrays directly.
    /// </summary>
    [System.Serializable]
    public class StepOBJ
    {
        public GameObject[] arr_OBJ;
    }
}
