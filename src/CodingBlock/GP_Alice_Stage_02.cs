/*
 * Runs one stage as a fixed chain of phases that each drive the next: monologues, fades, a growth
 * or shrink after an item pickup, camera moves, and a looping trail guide that shows the player
 * the route. Func_Phase reads idx_Phase, starts the work for that phase, then increments the
 * index. Talk, fade, tween and coroutine callbacks later call Func_Phase again, so each phase
 * begins when the previous one's asynchronous work ends. Start picks the entry phase from the
 * requested step and may place the player mid-stage. Set_GameStart subscribes to character events
 * and wires the hint and retry buttons, and OnDestroy removes those subscriptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DG.Tweening;

namespace Allavex.CodingBlock
{
    public class GP_Alice_Stage_02 : GP_StepController
    {
        /// <summary>
        /// Func_Phase casts idx_Phase to this enum, so the declaration order is the order in which
        /// the phases run.
        /// </summary>
        enum Phase
        {
            AliceMonologue_01,
            FadeIn,
            AliceMonologue_02,
            GoAlice_01,
            DetectCake,
            AliceMonologue_03,
            GoAlice_02,
            FindExit,
            AliceMonologue_04,
            GoAlice_03,
            DetectJuice,
            ExitHole
        }

        [Header("<color=green>Stage 02")]
        [SerializeField] Button[] btn_LoadStage;
        [SerializeField] GP_Manager_TalkBox m_Text;
        [SerializeField] GP_Locomotion loco_Player;
        [SerializeField] Transform[] pos_Start;
        [SerializeField] Transform trs_Cam;
        [SerializeField] Transform[] pos_Cam;
        [SerializeField] GameObject[] obj_Lines;
        [SerializeField] GameObject[] obj_StepChecker;
        [SerializeField] List<StepOBJ> obj_Steps;
        [SerializeField] Transform trs_Cake;
        [SerializeField] Animator anim_Player;
        [SerializeField] GP_BlockGroup[] group_Blocks;
        [SerializeField] Transform trs_Juice;
        [SerializeField] Transform pos_Exit;
        [SerializeField] Transform cell_EndPoint;
        [SerializeField] TrailRenderer rootFairy;
        [SerializeField] ParticleSystem[] ps_AliceSteps;
        /// <summary>
        /// Current world size of one grid block. It is 2 at the start and becomes 3 after the
        /// growth, and it scales the offsets and speed of the route trails.
        /// </summary>
        [SerializeField] private float nowBlockSize = 2;
        /// <summary>
        /// Set when the stage starts at a later step, so the first route phase after a mid-stage
        /// start skips its normal setup once and then clears the flag.
        /// </summary>
        private bool isMiddleStart;
        private bool isSuccess;
        /// <summary>
        /// Index of the next phase Func_Phase will run; it is advanced only at the end of
        /// Func_Phase.
        /// </summary>
        [SerializeField] int idx_Phase;
        Sequence seq_Phase;
        Sequence seq_Fairy;
        /// <summary>
        /// Pool of trail copies made from rootFairy, one per route segment. Set_RootFairy grows it
        /// as needed and nothing in this class shrinks it.
        /// </summary>
        List<TrailRenderer> trails = new List<TrailRenderer>();
        /// <summary>
        /// Reference block size. nowBlockSize divided by this value gives the trail offset, and its
        /// inverse scales trail speed.
        /// </summary>
        private int primBlockSize = 2;
        /// <summary>
        /// Route shown last by Set_RootFairy, replayed by Set_IdleState.
        /// </summary>
        int idx_nowRoot;

        protected override void Start()
        {
            base.Start();

            GP_Manager_Sound.Inn.Func_LoadAudioClips(key_Sound, () =>
            {
                GP_Manager_Sound.Inn.Set_Sound(key_Sound[0], Type_Sound.BGM, true);
            });

            GP_ProgramManager.Instance.IsEvent = true;

            // A stored startStep of 2 maps to Step3. A saved play info, when present, overrides
            // this and is then cleared so it applies only once.
            if (GP_ProgramManager.Instance.startStep == 2)
            {
                step_Start = Step.Step3;
            }

            if (slider_Progress != null)
            {
                // Progress is shown as the stage number minus 2, the same formula used when the
                // stage changes to Stage3 later.
                GP_StepProgress.Inn.Set_Progress((int)enStage - 2);
            }
            if (GP_ProgramManager.Instance.info_Play != null)
            {
                step_Start = GP_ProgramManager.Instance.info_Play.step;
                GP_ProgramManager.Instance.info_Play = null;
            }

            for (int i = 0; i < btn_LoadStage.Length; i++)
            {
                // A per-iteration copy, so each listener keeps its own button index instead of the
                // loop variable's final value.
                int _idxScene = i;

                // Buttons up to and including startStageNum become clickable; the rest keep their
                // current state.
                if (_idxScene <= GP_ProgramManager.Instance.startStageNum)
                {
                    btn_LoadStage[_idxScene].interactable = true;
                }
                btn_LoadStage[i].onClick.AddListener(() =>
                {
                    btn_LoadStage[_idxScene].interactable = false;

                    // All tweens are killed before the fade and scene load, so running phase,
                    // camera and trail sequences do not fire callbacks during the transition.
                    DOTween.KillAll();
                    holeFader.Set_Fade(false, () =>
                    {
                        if (_idxScene == 2)
                        {
                            GP_ProgramManager.Instance.startStep = 2;
                        }
                        else
                        {
                            GP_ProgramManager.Instance.startStep = 0;
                        }
                        GP_ProgramManager.Instance.Set_LoadScene(GP_ProgramManager.Instance.name_Scenes[_idxScene]);
                    });
                });
            }

            // Step1 begins the phase chain from the first monologue; Set_GameStart then runs only
            // after AliceMonologue_02 ends.
            if (step_Start == Step.Step1)
            {
                Func_Phase();
                loco_Player.Set_StartCell(cell_StartPoint[0]);
            }
            else
            {
                isMiddleStart = true;

                // Step2 enters at GoAlice_01 with the player at the first start pose. The first
                // step checker is hidden, and the phase chain resumes through the port-connection
                // callbacks.
                if (step_Start == Step.Step2)
                {
                    obj_StepChecker[0].SetActive(false);
                    idx_Phase = (int)Phase.GoAlice_01;
                    loco_Player.transform.position = pos_Start[0].position;
                    loco_Player.transform.eulerAngles = pos_Start[0].eulerAngles;
                    loco_Player.Set_StartCell(cell_StartPoint[1]);
                }
                else if (step_Start == Step.Step3)
                {
                    // Step3 reproduces the state after the cake growth without animation: giant
                    // footsteps, enlarged player (scale 9), trail scale 3, and camera at its
                    // second pose. Set_BlockSize is started with false so resizing the blocks does
                    // not advance a phase.
                    loco_Player.Func_MoveSoundChange("07_Alice_footstep_giant", Type_Move.Walk);

                    trs_Cake.gameObject.SetActive(false);
                    trs_Cam.position = pos_Cam[1].position;
                    loco_Player.Set_StepParticle(ps_AliceSteps[1]);

                    for (int i = 0; i < obj_StepChecker.Length; i++)
                    {
                        obj_StepChecker[i].SetActive(false);
                    }
                    idx_Phase = (int)Phase.GoAlice_02;
                    loco_Player.transform.position = pos_Start[1].position;
                    loco_Player.transform.eulerAngles = pos_Start[1].eulerAngles;
                    loco_Player.SetDirectionInstant(Direction.Right);
                    nowBlockSize = 3;
                    rootFairy.transform.localScale = Vector3.one * 3f;
                    Set_RootFairySize(3f);
                    anim_Player.transform.localScale = Vector3.one * 9f;
                    StartCoroutine(Set_BlockSize(true, false));
                    loco_Player.Set_ScaleFactor(3f);
                    loco_Player.Set_StartCell(cell_StartPoint[2]);
                }
                Set_GameStart();
            }
        }

        void OnDestroy()
        {
            // Removes exactly the four handlers Set_GameStart adds. Set_GameStart runs once per
            // path through Start, so these subscriptions are not duplicated.
            GP_CharacterManager.Instance.DestinationReached -= MissionCheck;
            GP_CharacterManager.Instance.itemReached -= ItemCheck;
            GP_CharacterManager.Instance.MissionFailed -= MissionFail;
            GP_CharacterManager.Instance.StepReached -= StepSuccess;

            HintButton.onClick.RemoveAllListeners();
            RetryButton.onClick.RemoveAllListeners();
        }

        void Set_GameStart()
        {
            // IsPortConnect leads to either Func_AlreadyConnected or Func_ConnectWait, and both
            // continue the phase chain.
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
                // On confirmation, the current stage info is saved and this same scene is reloaded
                // behind a fade.
                GP_PopupManager.Instance.ResultPopupShow("Desc_Restart", "Cancle", "Ok", null, () =>
                    {
                        DOTween.KillAll();
                        Set_NowStageInfo();
                        holeFader.Set_Fade(false, () =>
                        {
                            GP_ProgramManager.Instance.Set_LoadScene("Alice_Stage_02_Basement");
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
            // Assigns isSuccess and passes the assigned value, true, in the same expression.
            MissionResult(isSuccess = true);
        }

        /// <summary>
        /// Left empty here so the base mission handling has no extra effect in this stage.
        /// </summary>
        protected override void MissionSuccess()
        {
        }

        protected override void MissionFail()
        {
        }

        protected override void StepSuccess()
        {
            // The base step handling runs first, then the next phase in the chain starts.
            base.StepSuccess();
            Func_Phase();
        }

        protected override void Func_AlreadyConnected()
        {
            // One second after an already-connected port is detected, the next phase runs.
            StartCoroutine(Func_PhaseWait(1));
        }

        protected override IEnumerator Func_ConnectWait()
        {
            // The wait continues until the port controller has become active and then inactive
            // again, which marks the end of the connection UI, before the phase advances.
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

        public override void Set_IdleState()
        {
            // Replays the route trails for the route shown last, using the current block size.
            Set_RootFairy(idx_nowRoot);
        }

        void Func_Phase()
        {
            var _nextPhase = (Phase)idx_Phase;
            switch (_nextPhase)
            {
                case Phase.AliceMonologue_01:
                    // The screen is forced to black so the opening monologue plays before the
                    // fade-in phase reveals the scene.
                    holeFader.Set_Black();
                    m_Text.Set_TalkText(group_Talk[0].talks, () =>
                    {
                        Func_Phase();
                    }, Type_TalkEmotion.Default);
                    break;
                case Phase.FadeIn:
                    holeFader.Set_Fade(true, () =>
                    {
                        Func_Phase();
                    });
                    break;
                case Phase.AliceMonologue_02:
                    m_Text.Set_TalkText(group_Talk[1].talks, () =>
                    {
                        // Instead of advancing, this ends the intro and hands control to the
                        // player through Set_GameStart.
                        Set_GameStart();
                    }, Type_TalkEmotion.Default);
                    break;
                case Phase.GoAlice_01:
                    if (!isMiddleStart)
                    {
                        GP_ProgramManager.Instance.IsEvent = false;
                        Set_RootFairy(0);
                    }
                    else
                    {
                        // On a Step2 start, input stays blocked and the phase after this one runs
                        // one second later, without showing a route.
                        GP_ProgramManager.Instance.IsEvent = true;
                        isMiddleStart = false;
                        StartCoroutine(Func_PhaseWait(1));
                    }
                    break;
                case Phase.DetectCake:
                    // From here on, a retry or stage info reflects Step2.
                    step_Start = Step.Step2;
                    Func_RootFairyOff();
                    GP_ProgramManager.Instance.IsEvent = true;
                    loco_Player.Set_ItemGet(trs_Cake, -45, () =>
                    {
                        trs_Cake.gameObject.SetActive(false);
                        if (seq_Phase is not null)
                        {
                            seq_Phase.Kill();
                        }
                        GP_Manager_Sound.Inn.Set_Sound("08_Grows_up", Type_Sound.Effects, false);
                        seq_Phase = DOTween.Sequence();
                        // Growth happens in three 0.2 s steps, scaling the player to 5, 7 and then
                        // 9. The talk starts at time 0 and advances one phase when it ends. When
                        // the growth ends, the blocks are resized and that coroutine advances
                        // another phase.
                        seq_Phase.Insert(0, anim_Player.transform.DOScale(Vector3.one * 5f, 0.2f).SetEase(Ease.OutSine));
                        seq_Phase.Insert(0.2f, anim_Player.transform.DOScale(Vector3.one * 7f, 0.2f).SetEase(Ease.OutSine));
                        seq_Phase.Insert(0.4f, anim_Player.transform.DOScale(Vector3.one * 9f, 0.2f).SetEase(Ease.OutSine));
                        seq_Phase.InsertCallback(0, () =>
                        {
                            m_Text.Set_TalkText(group_Talk[2].talks, () =>
                            {
                                Func_Phase();
                            }, Type_TalkEmotion.Default);
                        });
                        seq_Phase.OnComplete(() =>
                        {
                            StartCoroutine(Set_BlockSize(true));
                        });
                        // After growth the block size is 3, so the trails shift 3/2 = 1.5 units
                        // ahead of each waypoint and move at 2/3 of their duration per unit.
                        nowBlockSize = 3;
                        rootFairy.transform.localScale = Vector3.one * 3f;
                        Set_RootFairySize(3f);
                    });
                    break;
                case Phase.AliceMonologue_03:
                    loco_Player.Func_MoveSoundChange("07_Alice_footstep_giant", Type_Move.Walk);
                    // Only turns the character; the next phase is started by the block-resize
                    // coroutine started in DetectCake.
                    StartCoroutine(Func_CharTurn(Direction.Left));
                    break;
                case Phase.GoAlice_02:
                    loco_Player.Set_StepParticle(ps_AliceSteps[1]);
                    // On a normal run the camera moves to its first pose over one second, and
                    // input is released only when that move finishes. A Step3 start skips this
                    // because Start already placed the camera.
                    if (!isMiddleStart)
                    {
                        if (seq_Phase is not null)
                        {
                            seq_Phase.Kill();
                        }
                        seq_Phase = DOTween.Sequence();
                        seq_Phase.Insert(0, trs_Cam.DOMove(pos_Cam[0].position, 1f));
                        seq_Phase.Insert(0, trs_Cam.DORotate(pos_Cam[0].eulerAngles, 1f));
                        seq_Phase.OnComplete(() =>
                        {
                            GP_ProgramManager.Instance.IsEvent = false;
                        });
                        Set_RootFairy(1);
                    }
                    loco_Player.Set_ScaleFactor(3f);
                    for (int i = 0; i < obj_Steps[0].arr_OBJ.Length; i++)
                    {
                        obj_Steps[0].arr_OBJ[i].SetActive(true);
                    }
                    break;
                case Phase.FindExit:
                    // Reaching the exit unlocks the second stage button. The clear state is sent
                    // only when startStep is below 2.
                    btn_LoadStage[1].interactable = true;
                    if (GP_ProgramManager.Instance.startStep < 2)
                    {
                        GP_Manager_Network.Inn.Set_ClearState("alice_2", null);
                    }
                    step_Start = Step.Step3;
                    GP_ProgramManager.Instance.IsEvent = true;
                    Func_RootFairyOff();
                    // A Step3 start already faces right, so it turns right; a normal run turns
                    // left.
                    if (isMiddleStart)
                    {
                        isMiddleStart = false;
                        StartCoroutine(Func_CharTurn(Direction.Right));
                    }
                    else
                    {
                        StartCoroutine(Func_CharTurn(Direction.Left));
                    }
                    if (seq_Phase is not null)
                    {
                        seq_Phase.Kill();
                    }
                    seq_Phase = DOTween.Sequence();
                    seq_Phase.Insert(0, trs_Cam.DOMove(pos_Cam[1].position, 1f));
                    seq_Phase.Insert(0, trs_Cam.DORotate(pos_Cam[1].eulerAngles, 1f));
                    // The camera moves to its second pose over one second, and then the next
                    // monologue starts.
                    seq_Phase.OnComplete(() =>
                    {
                        Func_Phase();
                    });
                    break;
                case Phase.AliceMonologue_04:
                    enStage = Stage.Stage3;
                    GP_StepProgress.Inn.Set_Progress((int)enStage - 2);
                    m_Text.Set_TalkText(group_Talk[3].talks, () =>
                    {
                        Func_Phase();
                    }, Type_TalkEmotion.Default);
                    break;
                case Phase.GoAlice_03:
                    // Hands control back to the player with the third route shown.
                    GP_ProgramManager.Instance.IsEvent = false;
                    Set_RootFairy(2);
                    break;
                case Phase.DetectJuice:
                    loco_Player.Set_StepParticle(ps_AliceSteps[0]);
                    GP_ProgramManager.Instance.IsEvent = true;
                    Func_RootFairyOff();
                    loco_Player.Set_ItemGet(trs_Juice, 0, () =>
                    {
                        trs_Juice.gameObject.SetActive(false);
                        if (seq_Phase is not null)
                        {
                            seq_Phase.Kill();
                        }
                        GP_Manager_Sound.Inn.Set_Sound("09_Grows_down", Type_Sound.Effects, false);
                        seq_Phase = DOTween.Sequence();
                        // The player shrinks from 9 to 3 over 0.5 s. The blocks are then scaled
                        // down, and that coroutine advances to ExitHole.
                        seq_Phase.Insert(0, anim_Player.transform.DOScale(Vector3.one * 3f, 0.5f).SetEase(Ease.InOutQuad));
                        seq_Phase.OnComplete(() =>
                        {
                            StartCoroutine(Set_BlockSize(false));
                        });
                    });
                    break;
                case Phase.ExitHole:
                    ps_AliceSteps[0].Play();
                    anim_Player.Play("Walk");
                    // The walk to the exit and the fade-out run in parallel. When the fade ends,
                    // the clear state is sent, and only its callback loads the next scene.
                    loco_Player.transform.DOMove(pos_Exit.position, 3f);
                    holeFader.Set_Fade(false, () =>
                    {
                        ps_AliceSteps[0].Stop();
                        GP_Manager_Network.Inn.Set_ClearState("alice_3", () =>
                        {
                            GP_ProgramManager.Instance.Set_LoadScene("Alice_Stage_04_Rose");
                        });
                    });
                    break;
            }
            // The increment runs after the switch. Every path above defers its next Func_Phase
            // call to a callback or coroutine, so those later calls see the advanced index.
            idx_Phase++;
        }

        IEnumerator Func_CharTurn(Direction dir, UnityAction act = null)
        {
            Task _turnTask = GP_CharacterManager.Instance.RotateAsync(dir);
            // Polls the rotation task once per frame until it completes, then runs the optional
            // action.
            while (!_turnTask.IsCompleted)
            {
                yield return null;
            }
            act?.Invoke();
        }

        IEnumerator Set_BlockSize(bool isUp, bool _isNextPhase = true)
        {
            // Each group is rescaled 0.15 s after the previous one, followed by a 1.5 s pause. For
            // example, 4 groups take 0.6 + 1.5 = 2.1 s before the optional next phase runs.
            for(int i = 0; i < group_Blocks.Length; i++)
            {
                group_Blocks[i].Set_Scale(isUp);
                yield return new WaitForSeconds(0.15f);
            }
            yield return new WaitForSeconds(1.5f);

            if (_isNextPhase)
            {
                Func_Phase();
            }
        }

        void Set_RootFairySize(float tarSize)
        {
            for (int i = 0; i < trails.Count; i++)
            {
                trails[i].transform.localScale = new Vector3(tarSize, tarSize, tarSize);
            }
        }

        void Set_RootFairy(int rootNum)
        {
            // A route with N waypoint children has N-1 segments, each needing one trail. The pool
            // is topped up to that count, and new trails start hidden.
            if (trails.Count < obj_Lines[rootNum].transform.childCount - 1)
            {
                var _addCount = obj_Lines[rootNum].transform.childCount - 1 - trails.Count;
                for (int i = 0; i < _addCount; i++)
                {
                    var _tempFairy = Instantiate(rootFairy.gameObject).GetComponent<TrailRenderer>();
                    trails.Add(_tempFairy);
                    _tempFairy.gameObject.SetActive(false);
                }
            }

            idx_nowRoot = rootNum;

            for (int i = 0; i < obj_Lines[rootNum].transform.childCount - 1; i++)
            {
                // The trail is first placed on its waypoint so that _dir points back from the next
                // waypoint toward this one.
                trails[i].transform.position = obj_Lines[rootNum].transform.GetChild(i).position;
                var _dir = (trails[i].transform.position - obj_Lines[rootNum].transform.GetChild(i + 1).position).normalized;
                // A negative offset along that backward direction moves the trail forward on the
                // XZ plane. It moves 2/2 = 1 unit at block size 2 and 3/2 = 1.5 units at size 3.
                var _offset = -(nowBlockSize / primBlockSize);
                trails[i].transform.position = obj_Lines[rootNum].transform.GetChild(i).position + new Vector3(_dir.x * _offset, 0, _dir.z * _offset);
                trails[i].gameObject.SetActive(true);
            }

            if (seq_Fairy is not null)
            {
                seq_Fairy.Kill();
            }
            seq_Fairy = DOTween.Sequence();
            var _tempPos = new Vector3[obj_Lines[rootNum].transform.childCount];
            float _tempTime = 0;
            // The int divided by the float gives a float ratio, for example 2/3 at block size 3.
            float _ratio = primBlockSize / nowBlockSize;
            for (int i = 0; i < obj_Lines[rootNum].transform.childCount; i++)
            {
                _tempPos[i] = obj_Lines[rootNum].transform.GetChild(i).position;
                if (i > 0)
                {
                    int _tempIdx = i - 1;
                    var _distance = Vector3.Distance(_tempPos[_tempIdx], _tempPos[i]);
                    // Each segment takes 0.25 s per unit of distance times the ratio, and each
                    // segment starts when the previous one ends. For example, distances 2 and 4 at
                    // size 2 give 0.5 s and 1 s, starting at 0 and 0.5 s.
                    var _moveTime = 0.25f * _distance * _ratio;
                    var _endTime = _moveTime + _tempTime;
                    // At the start of every loop, each trail's history is cleared so it does not
                    // draw a line back from its last endpoint.
                    seq_Fairy.InsertCallback(0, () =>
                    {
                        trails[_tempIdx].Clear();
                    });
                    seq_Fairy.Insert(_tempTime, trails[_tempIdx].transform.DOMove(_tempPos[_tempIdx + 1], _moveTime).SetEase(Ease.Linear));
                    _tempTime = _endTime;
                }
            }
            // Loops forever. The appended interval equals the total travel time, so each loop is
            // twice as long, with the trails holding at their endpoints during the second half.
            seq_Fairy.SetLoops(-1).AppendInterval(_tempTime);
        }

        public override void Func_RootFairyOff()
        {
            // Stops the looping route and clears and hides every pooled trail. The pool stays
            // intact for the next Set_RootFairy call.
            if (seq_Fairy is not null)
            {
                seq_Fairy.Kill();
            }

            for (int i = 0; i < trails.Count; i++)
            {
                trails[i].Clear();
                trails[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Delays the next phase by waitTime seconds on this MonoBehaviour's coroutine.
        /// </summary>
        IEnumerator Func_PhaseWait(float waitTime)
        {
            yield return new WaitForSeconds(waitTime);
            Func_Phase();
        }
    }
}
