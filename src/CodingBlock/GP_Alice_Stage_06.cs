/*
 * Runs this stage as a chain of phases. Func_Phase runs the case for the current idx_Phase and
 * then increments it, so each call moves the stage on by one phase. Talk callbacks, StepSuccess,
 * fades, tween completions and the video end event all make those calls. During the chase, each
 * player step raises slider_Alice through Set_Progress, while the Func_WalkHQ coroutine moves the
 * HQ along path and raises slider_HQ. When the HQ ends a move exactly one point behind the player,
 * a heart is lost and the HQ is pushed back, or the stage reloads after the third loss. isMove is
 * shared by both sides and stretches the HQ's waits while the player is stepping.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Allavex.CodingBlock
{
    public class GP_Alice_Stage_06 : GP_StepController
    {
        #region Data

        /// <summary>
        /// Func_Phase casts idx_Phase to this enum, so the member order is the order in which the
        /// phases run. Reordering members changes which case each call reaches.
        /// </summary>
        private enum Phase
        {
            Talk_01,

            Go_Alice_01,
            Goal_01,

            Clear,

            GetUp,
            ClearPopup,
        }

        [Header("<color=green>Stage 6")]
        [SerializeField] private UnityEngine.UI.Button[] btn_LoadStage;

        /// <summary>
        /// Serialized, so the inspector value picks the first phase that Start runs. Func_Phase
        /// increments it after every case, including values that match no case.
        /// </summary>
        [SerializeField] private int idx_Phase;

        [SerializeField] private GP_Locomotion loco_Player;
        [SerializeField] private GP_Manager_TalkBox m_Text;

        [SerializeField] private Transform[] pos_Start;

        [SerializeField] private Transform trs_Cam;
        [SerializeField] private Transform[] pos_Cam;

        [SerializeField] private GameObject[] obj_Lines;

        [SerializeField] private GameObject[] obj_StepChecker;

        [SerializeField] private TrailRenderer rootFairy;
        [SerializeField] private GameObject obj_HQ;
        [SerializeField] private Transform[] trs_NextBlock;

        [SerializeField] private Animator anim_Player;
        [SerializeField] private Slider slider_Alice;
        [SerializeField] private Slider slider_HQ;
        [SerializeField] private Transform parent_Heart;
        [SerializeField] private Transform[] trs_Root;
        [SerializeField] private Transform trs_PlayerRoot;
        [SerializeField] private Transform[] path;
        [SerializeField] private CanvasGroup group_Progress;
        [SerializeField] private Animator anim_HQ;
        /// <summary>
        /// Whole-step slider_Alice values that trigger a camera move. Entry i pairs with
        /// pos_Cam[i].
        /// </summary>
        [SerializeField] private float[] aliceCamFlag;

        [SerializeField] private Image[] img_Heart;
        /// <summary>
        /// Number of hearts lost so far. After the increment it also selects the talk in
        /// group_Talk, so catches use group_Talk[1] to [3].
        /// </summary>
        private int idx_Heart = 0;

        [Header("<color=green>Clear")]
        [SerializeField] private GP_EndVideo_Alice m_Video;
        [SerializeField] private CanvasGroup group_Clear;
        [SerializeField] private CanvasGroup[] group_ClearBubble;
        [SerializeField] private Transform pos_ClearCam;
        [SerializeField] private Transform pos_ClearChar;

        [SerializeField] private Image img_WhiteBack;

        [SerializeField] private GP_ClearPopup popup_Clear;

        private bool isSuccess = false;

        private Sequence seq_Phase;
        private Sequence seq_Fairy;
        private int idx_nowRoot;

        private Coroutine coro_MoveWait;
        private Coroutine coro_HQWalk;
        private Coroutine coro_MoveSign;

        /// <summary>
        /// Set when a player step starts and cleared by Func_MoveCheck five seconds after the
        /// latest step finishes. While it is set, the HQ waits two seconds longer and
        /// Func_BubbleWait holds back the hint.
        /// </summary>
        private bool isMove;
        #endregion

        #region Default

        protected override void Start()
        {
            base.Start();
            GP_Manager_Sound.Inn.Func_LoadAudioClips(key_Sound, () =>
            {
                GP_Manager_Sound.Inn.Set_Sound(key_Sound[0], Type_Sound.BGM, true);
            });

            holeFader.Set_Fade(true);
            GP_ProgramManager.Instance.IsEvent = true;
            
            // Each player step advances slider_Alice by one over the same duration as the step's
            // movement.
            loco_Player.Set_StepAction(() => Set_Progress(true, loco_Player.Get_Duration()));

            if (slider_Progress != null)
            {
                GP_StepProgress.Inn.Set_Progress((int)enStage - 2);
            }

            for (int i = 0; i < btn_LoadStage.Length; i++)
            {
                // Copies the loop index so that each listener keeps its own scene index instead of
                // sharing the loop variable.
                int targetScene = i;
                // Enables buttons up to and including startStageNum. Other buttons keep whatever
                // interactable state they were given in the inspector.
                if(i <= GP_ProgramManager.Instance.startStageNum)
                {
                    btn_LoadStage[i].interactable = true;
                }
                btn_LoadStage[i].onClick.AddListener(() =>
                {
                    // Disabling the clicked button stops repeat clicks from starting a second load
                    // during the fade. KillAll stops every running tween, such as the fairy loop
                    // and the HQ walks, before the scene changes.
                    btn_LoadStage[targetScene].interactable = false;
                    DOTween.KillAll();
                    holeFader.Set_Fade(false, () =>
                    {
                        // Only scene index 2 is entered at step 2. Every other scene starts at
                        // step 0.
                        if (targetScene == 2)
                        {
                            GP_ProgramManager.Instance.startStep = 2;
                        }
                        else
                        {
                            GP_ProgramManager.Instance.startStep = 0;
                        }
                        GP_ProgramManager.Instance.Set_LoadScene(GP_ProgramManager.Instance.name_Scenes[targetScene]);
                    });
                });
            }

            loco_Player.Set_StartCell(cell_StartPoint[0]);
            Func_Phase();
        }

        private void OnDestroy()
        {
            // Reverses the subscriptions made in Set_GameStart. Removing a handler that was never
            // added has no effect on a C# event, so this also works if the game never started.
            GP_CharacterManager.Instance.DestinationReached -= MissionCheck;
            GP_CharacterManager.Instance.itemReached -= ItemCheck;
            GP_CharacterManager.Instance.MissionFailed -= MissionFail;
            GP_CharacterManager.Instance.StepReached -= StepSuccess;

            HintButton.onClick.RemoveAllListeners();
            RetryButton.onClick.RemoveAllListeners();
        }

        /// <summary>
        /// Runs after the first talk. A second call would add duplicate event handlers and button
        /// listeners.
        /// </summary>
        private void Set_GameStart()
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
                // On confirmation, stops all tweens, stores the stage info and reloads this
                // stage's scene after the fade.
                GP_PopupManager.Instance.ResultPopupShow("Desc_Restart", "Cancle", "Ok", null, () =>
                {
                    DOTween.KillAll();
                    Set_NowStageInfo();
                    holeFader.Set_Fade(false, () =>
                    {
                        GP_ProgramManager.Instance.Set_LoadScene("Alice_Stage_06_Escape");
                    });
                });
            });
        }

        #endregion

        #region Mission

        #region Progress

        /// <summary>
        /// Only player progress is handled; a false isAlice does nothing. The slider tweens up by
        /// one step. When that tween completes, the first aliceCamFlag equal to the new value moves
        /// the camera to the matching pos_Cam over one second. For example, with flags {4, 8} a
        /// step from 3 to 4 uses pos_Cam[0]. Func_MoveCheck is then restarted.
        /// </summary>
        public void Set_Progress(bool isAlice, float duration)
        {
            if (isAlice)
            {
                isMove = true;
                float startFl = slider_Alice.value;
                slider_Alice.DOValue(startFl + 1, duration).OnComplete(() =>
                {
                    for (int i = 0; i < aliceCamFlag.Length; i++)
                    {
                        // The completed tween leaves the slider exactly at startFl + 1, so this
                        // exact comparison only matches flags that are whole step counts.
                        if (slider_Alice.value == aliceCamFlag[i])
                        {
                            Sequence seq_CamMove = DOTween.Sequence();
                            seq_CamMove.Insert(0f, trs_Cam.DOMove(pos_Cam[i].position, 1f));
                            seq_CamMove.Insert(0f, trs_Cam.DORotate(pos_Cam[i].eulerAngles, 1f));
                            break;
                        }
                    }

                    // Restarting the check keeps a single pending reset, so isMove clears five
                    // seconds after the most recent step rather than an earlier one.
                    if (coro_MoveSign != null)
                        StopCoroutine(coro_MoveSign);

                    coro_MoveSign = StartCoroutine(Func_MoveCheck());
                });
            }
        }

        #endregion

        #region Callback

        private void ItemCheck()
        {
            ItemCatch();
        }

        private void MissionCheck()
        {
            MissionResult(isSuccess = true);
        }

        protected override void MissionSuccess()
        {

        }

        protected override void MissionFail()
        {

        }

        /// <summary>
        /// After the base handling, reaching a step moves the stage to its next phase, which during
        /// the chase is Goal_01.
        /// </summary>
        protected override void StepSuccess()
        {            
            base.StepSuccess();
            Func_Phase();
        }

        #endregion

        #region PhaseCoroutine

        protected override void Func_AlreadyConnected()
        {
            // Waits one second, then advances the phase.
            StartCoroutine(Func_PhaseWait(1f));
        }

        /// <summary>
        /// Shows the port controller and first waits until it is actually active in the hierarchy.
        /// It then waits until the controller is hidden again and only then advances the phase.
        /// </summary>
        protected override IEnumerator Func_ConnectWait()
        {
            portController.gameObject.SetActive(true);

            while(!portController.gameObject.activeInHierarchy)
            {
                yield return null;
            }

            while (portController.gameObject.activeInHierarchy)
            {
                yield return null;
            }
            Func_Phase();
        }

        #endregion

        #region Mission_Desc

        /// <summary>
        /// The increment at the end runs right after a case schedules its callbacks. Any callback
        /// that later calls Func_Phase therefore runs the following phase.
        /// </summary>
        private void Func_Phase()
        {
            switch ((Phase)idx_Phase)
            {
                case Phase.Talk_01:
                    m_Text.Set_TalkText(group_Talk[0].talks, () =>
                    {
                        Set_GameStart();
                    });
                    break;

                case Phase.Go_Alice_01:
                    Set_RootFairy();
                    Func_CheckSTBSeq();
                    loco_Player.Set_MoveType(Type_Move.Run);
                    Set_ProgressVisible(true);
                    GP_ProgramManager.Instance.IsEvent = false;
                    // The HQ's first move waits ten seconds so that the player gets a head start.
                    coro_HQWalk = StartCoroutine(Func_WalkHQ(true));
                    break;

                case Phase.Goal_01:
                    {
                        // Stopping the walker here means no late HQ move can count as a catch
                        // after the goal has been reached.
                        if (coro_HQWalk != null)
                            StopCoroutine(coro_HQWalk);

                        m_Text.Func_StopSTB();
                        if(coro_MoveSign != null)
                            StopCoroutine(coro_MoveSign);
                        Set_ProgressVisible(false);
                        m_Text.Set_TalkText(group_Talk[4].talks, ()=>
                        {
                            // After the goal talk, the fade-out completes and then the Clear phase
                            // runs.
                            holeFader.Set_Fade(false, Func_Phase);
                        });

                        GP_Manager_Sound.Inn.Set_Sound("14_Alice_video_bgm", Type_Sound.BGM, true);
                    }
                    break;

                case Phase.Clear:
                    {
                        GP_Manager_Network.Inn.Set_ClearState("alice_6");
                        loco_Player.enabled = false;

                        group_Clear.alpha = 0f;
                        group_Clear.gameObject.SetActive(true);

                        for (int i = 0; i < group_ClearBubble.Length; i++)
                        {
                            group_ClearBubble[i].alpha = 0f;
                            group_ClearBubble[i].gameObject.SetActive(true);
                            // Every bubble starts transparent, and bubbles after the first also
                            // start at zero scale so that they can grow in.
                            if(i > 0)
                            {
                                group_ClearBubble[i].transform.localScale = Vector3.zero;
                            }
                        }
                        m_Video.gameObject.SetActive(true);

                        if(seq_Phase != null)
                        {
                            seq_Phase.Kill();
                        }
                        // Timeline: the clear group fades in at 0s. The first bubble fades in at
                        // 1s and fades out from 1.5s to 2.5s. The second bubble appears at 3s. The
                        // third bubble pops in at 5s while the hole fades in. Appending 2s after
                        // the last tween, which ends at 5.3s, gives 7.3s before GetUp runs. This
                        // needs at least three bubbles.
                        seq_Phase = DOTween.Sequence();
                        seq_Phase.Insert(0f, group_Clear.DOFade(1f, 0.3f));
                        seq_Phase.Insert(1f, group_ClearBubble[0].DOFade(1f, 0.5f));
                        seq_Phase.Insert(1.5f, group_ClearBubble[0].DOFade(0f, 1f));

                        seq_Phase.Insert(3f, group_ClearBubble[1].DOFade(1f, 0.5f));
                        seq_Phase.Insert(3f, group_ClearBubble[1].transform.DOScale(Vector3.one, 0.3f));

                        seq_Phase.Insert(5f, group_ClearBubble[2].DOFade(1f, 0.3f));
                        seq_Phase.Insert(5f, group_ClearBubble[2].transform.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutBack));

                        seq_Phase.InsertCallback(5f, () =>
                        {
                            holeFader.Set_Fade(true);
                        });

                        seq_Phase.AppendInterval(2f);

                        seq_Phase.OnComplete(() =>
                        {
                            Func_Phase();
                        });

                        // The camera snaps to the clear pose at once, hidden behind the clear
                        // group that is fading in.
                        trs_Cam.position = pos_ClearCam.position;
                        trs_Cam.eulerAngles = pos_ClearCam.eulerAngles;
                        break;
                    }

                // The white image fades in over 1s, the clear group is hidden at full white, and
                // the image fades out over 2s. At 3s the end video starts, and its end event runs
                // the ClearPopup phase.
                case Phase.GetUp:
                    slider_Progress.gameObject.SetActive(false);
                    Camera.main.nearClipPlane = 0.1f;
                    img_WhiteBack.gameObject.SetActive(true);
                    img_WhiteBack.color = new Color(1f, 1f, 1f, 0f);

                    if(seq_Phase != null)
                        seq_Phase.Kill();

                    seq_Phase = DOTween.Sequence();
                    seq_Phase.Insert(0f, img_WhiteBack.DOFade(1f, 1f));
                    seq_Phase.InsertCallback(1f, () =>
                    {
                        group_Clear.gameObject.SetActive(false);
                    });
                    seq_Phase.Insert(1f, img_WhiteBack.DOFade(0f, 2f));

                    seq_Phase.OnComplete(() =>
                    {
                        img_WhiteBack.gameObject.SetActive(false);
                        m_Video.Set_EndEvent(() =>
                        {
                            Func_Phase();
                        });
                        m_Video.Set_PlayVideo();
                    });
                    break;

                case Phase.ClearPopup:
                    loco_Player.gameObject.SetActive(false);
                    GP_Manager_Sound.Inn.Set_Sound("03_Clear_popup_sound", Type_Sound.Effects);
                    // The first callback loads the first Alice stage. The second fades through the
                    // popup manager and loads the lobby.
                    popup_Clear.Set_ClearPopup(() =>
                    {
                        holeFader.Set_Fade(false, () =>
                        {
                            GP_ProgramManager.Instance.Set_LoadScene("Alice_Stage_01_Forest");
                        });
                    }, () =>
                    {
                        GP_PopupManager.Instance.Set_Fade(false, () =>
                        {
                            GP_ProgramManager.Instance.Set_LoadScene("Lobby");
                        });
                    });

                    SuccessParticle.gameObject.SetActive(true);
                    break;
            }
            idx_Phase++;
        }


        /// <summary>
        /// Turning on starts from transparent and fades in. Turning off fades out from opaque and
        /// deactivates the group only after the fade finishes.
        /// </summary>
        private void Set_ProgressVisible(bool isOn)
        {
            if (isOn)
            {
                group_Progress.alpha = 0f;
                group_Progress.gameObject.SetActive(true);

                group_Progress.DOFade(1f, 0.3f);
            }
            else
            {
                group_Progress.alpha = 1f;
                group_Progress.DOFade(0f, 0.3f).OnComplete(() =>
                {
                    group_Progress.gameObject.SetActive(false);
                });
            }
        }

        /// <summary>
        /// The first run waits 10s. Later runs wait 3s, plus 2s if the player is moving at that
        /// point. Each loop then either turns the HQ toward the next path point or, if it already
        /// faces that way, walks there over 2s and raises slider_HQ. A turn leaves the slider
        /// unchanged, so the next loop walks to the same point. For example, at 2 with path[3]
        /// facing another way, the HQ turns first and reaches 3 one loop later.
        /// </summary>
        private IEnumerator Func_WalkHQ(bool isFirst = false)
        {
            if (isFirst)
            {
                yield return Func_WaitTimer(10f);
            }
            else
            {
                yield return Func_WaitTimer(3f);
                if(isMove)
                {
                    yield return Func_WaitTimer(2f);
                }
            }

            while(true)
            {
                // At the last path point the loop keeps waiting but never moves again.
                if (slider_HQ.value < path.Length - 1)
                {
                    int nextPoint = (int)slider_HQ.value + 1;
                    Sequence sequence_Walk = DOTween.Sequence();

                    anim_HQ.SetTrigger("Walk");

                    if (anim_HQ.transform.eulerAngles == path[nextPoint].eulerAngles)
                    {
                        GP_Manager_Sound.Inn.Set_Sound("05_Alice_footstep_walking", Type_Sound.Effects, true);
                        Vector3 pos = path[nextPoint].position;
                        pos.y = anim_HQ.transform.position.y;
                        sequence_Walk.Insert(0f, anim_HQ.transform.DOMove(pos, 2f));
                        sequence_Walk.Insert(0f, slider_HQ.DOValue(nextPoint, 2f));
                    }
                    else
                    {
                        sequence_Walk.Insert(0f, anim_HQ.transform.DORotate(path[nextPoint].eulerAngles, 2f));
                    }

                    sequence_Walk.OnComplete(() =>
                    {
                        Func_HQMoveEndSeq();
                    });
                }
                // The 3s wait is longer than the 2s tween, so each move ends before the next one
                // starts.
                yield return Func_WaitTimer(3f);

                if (isMove)
                {
                    yield return Func_WaitTimer(2f);
                }
            }
        }

        /// <summary>
        /// Time only accumulates while the program is not paused, and it is checked once per frame
        /// end. A 3s wait that includes a 1s pause takes about 4s.
        /// </summary>
        private IEnumerator Func_WaitTimer(float time)
        {
            float nowTime = 0f;
            while (nowTime < time)
            {
                yield return new WaitForEndOfFrame();
                if (!GP_ProgramManager.Instance.IsPause)
                {
                    nowTime += Time.deltaTime;
                }
            }
        }

        /// <summary>
        /// Runs after every HQ walk or turn. A catch is when the HQ ends exactly one point behind
        /// the player, for example player at 5 and HQ at 4.
        /// </summary>
        private void Func_HQMoveEndSeq()
        {
            GP_Manager_Sound.Inn.Func_StopSound("05_Alice_footstep_walking");
            anim_HQ.SetTrigger("Idle");
            if (slider_Alice.value - 1f == slider_HQ.value)
            {
                // Fades the heart at the current index, then increments the count that is used to
                // choose the talk below.
                img_Heart[idx_Heart++].DOFade(0f, 0.3f);
                StopCoroutine(coro_HQWalk);
                group_Progress.DOFade(0f, 0.3f);
                if (idx_Heart < 3)
                {
                    m_Text.Set_TalkText(group_Talk[idx_Heart].talks, ()=>
                    {
                        group_Progress.DOFade(1f, 0.3f);
                        GP_Manager_Sound.Inn.Set_Sound("13_letting_go_HeartQueen's_hand", Type_Sound.Effects);
                        Sequence sequence_Walk = DOTween.Sequence();

                        // All three moves start together over 0.3s. The slider drops by three over
                        // 0.9s, clamped at 0, so an HQ at 4 goes back to 1. Clamping keeps the
                        // path indexes valid near the start, for example at 1 every back point is
                        // 0.
                        for (int i = 1; i < 4; i++)
                        {
                            int backPoint = Mathf.Max((int)slider_HQ.value - i, 0);


                            Vector3 pos = path[backPoint].position;
                            pos.y = anim_HQ.transform.position.y;
                            sequence_Walk.Insert(0f, anim_HQ.transform.DOMove(pos, 0.3f));
                            sequence_Walk.Insert(0f, anim_HQ.transform.DORotate(path[backPoint].eulerAngles, 0.3f));
                        }

                        sequence_Walk.Insert(0f, slider_HQ.DOValue(Mathf.Max((int)slider_HQ.value - 3, 0), 0.9f));

                        sequence_Walk.OnComplete(() =>
                        {
                            // Restarts without the first-run flag, so the HQ resumes after the
                            // shorter wait.
                            coro_HQWalk = StartCoroutine(Func_WalkHQ());
                        });
                    });
                }
                else
                {
                    // The third catch plays its talk and then reloads this stage.
                    m_Text.Set_TalkText(group_Talk[idx_Heart].talks, ()=>
                    {
                        holeFader.Set_Fade(false, () =>
                        {
                            GP_ProgramManager.Instance.Set_LoadScene("Alice_Stage_06_Escape");
                        });
                    });
                }
            }

        }
        #endregion

        #region Desc_Overrides

        /// <summary>
        /// Builds the hint path from the player's current progress to the last block, raised 1.2
        /// units. This needs slider_Alice below the length of trs_NextBlock, or the list is empty.
        /// </summary>
        private void Set_RootFairy()
        {
            List<Transform> list_Trs = new List<Transform>();
            for (int i = (int)slider_Alice.value; i < trs_NextBlock.Length; i++)
            {
                list_Trs.Add(trs_NextBlock[i]);
            }

            rootFairy.transform.position = list_Trs[0].transform.position;
            rootFairy.gameObject.SetActive(true);

            if (seq_Fairy != null)
                seq_Fairy.Kill();

            seq_Fairy = DOTween.Sequence();

            Vector3[] _path = new Vector3[list_Trs.Count];

            float duration = 0f;
            for (int i = 0; i < list_Trs.Count; i++)
            {
                _path[i] = list_Trs[i].position;
                _path[i].y += 1.2f;
                float dis = 0f;
                if(i > 0)
                {
                    dis = Vector3.Distance(_path[i - 1], _path[i]);
                }
                // Duration is 0.25s per unit of path length, so points 4 units apart over 12 units
                // give 3s. It is capped at 6s.
                duration += 0.25f * dis;
            }

            duration = Mathf.Clamp(duration, 0f, 6f);

            // The trail lasts as long as one pass, so the whole path stays drawn when the fairy
            // reaches the end.
            rootFairy.time = duration;

            seq_Fairy.InsertCallback(0f, () =>
            {
                rootFairy.Clear();
            });
            seq_Fairy.Insert(0f, rootFairy.transform.DOPath(_path, duration, PathType.Linear, PathMode.Full3D).SetEase(Ease.Linear));
            // Each loop clears the trail, flies the path and then waits for one more duration
            // before repeating, without end until it is killed.
            seq_Fairy.SetLoops(-1).AppendInterval(duration);
        }

        public override void Func_RootFairyOff()
        {
            if (seq_Fairy != null)
                seq_Fairy.Kill();

            rootFairy.Clear();
            rootFairy.gameObject.SetActive(false);
        }

        /// <summary>
        /// Restarts the ten-second hint timer and hides the current small talk.
        /// </summary>
        public override void Func_Walk()
        {
            if (coro_MoveWait != null)
                StopCoroutine(coro_MoveWait);

            coro_MoveWait = StartCoroutine(Func_BubbleWait());
            m_Text.Func_StopSTB();
        }

        #endregion

        #region Coroutine

        /// <summary>
        /// After five seconds of scaled time the player counts as idle and the hint bubble is
        /// refreshed. Unlike Func_WaitTimer, this wait ignores IsPause.
        /// </summary>
        private IEnumerator Func_MoveCheck()
        {
            yield return new WaitForSeconds(5f);
            isMove = false;
            Func_CheckSTBSeq();
        }

        private void Func_CheckSTBSeq()
        {
            // A gap of more than three points uses group_SmallTalk[0], and anything else uses [1].
            // For example, player 7 and HQ 3 is a gap of 4, which uses [0].
            if(slider_Alice.value - slider_HQ.value > 3)
            {
                m_Text.Set_SmallBoxItem(group_SmallTalk[0].talks);
                m_Text.Set_SmallTalkBubble();
            }
            else
            {
                m_Text.Set_SmallBoxItem(group_SmallTalk[1].talks);
                m_Text.Set_SmallTalkBubble();
            }
        }

        /// <summary>
        /// Waits at least ten seconds and then until the player stops. It then re-shows the bubble
        /// and rebuilds the fairy path from the player's new progress.
        /// </summary>
        private IEnumerator Func_BubbleWait()
        {
            yield return new WaitForSeconds(10f);
            while(isMove)
            {
                yield return null;
            }
            m_Text.Set_SmallTalkBubble();
            Set_RootFairy();
        }

        private IEnumerator Func_PhaseWait(float waitTime)
        {
            yield return new WaitForSeconds(waitTime);
            Func_Phase();
        }

        #endregion
        #endregion
    }

}
