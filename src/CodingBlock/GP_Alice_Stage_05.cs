/*
 * Runs a scripted puzzle stage as a linear phase machine. Func_Phase switches on idx_Phase, runs
 * that phase's dialogue, animation, camera tween or hand-off of control to the player, then
 * increments idx_Phase so the next call runs the following phase. Phases advance from completion
 * callbacks (talk end, tween end, NPC move counts, timed coroutines) or from the character
 * manager's StepReached event through StepSuccess. Start either begins at the first phase or, for
 * a later step, replays the object toggles and soldier warps of the skipped steps, poses camera
 * and player, and jumps idx_Phase forward with isCutIn set so StepSuccess is ignored until that
 * first phase clears the flag.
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
    /// <summary>
    /// Inspector-wired stage controller. The index-based arrays must be long enough for the fixed
    /// indices used below: pos_Cam up to 4, pos_Start up to 3, obj_Lines and group_Talk up to 3 and
    /// 4, pos_Flamingo up to 2, and list_StageOBJ / list_NPCMoves up to 2.
    /// </summary>
    public class GP_Alice_Stage_05 : GP_StepController
    {
        [Header("<color=green>Stage 5")]
        [SerializeField] Button[] btn_LoadStage;
        [SerializeField] GP_Locomotion loco_Player;
        [SerializeField] GP_Manager_TalkBox m_Text;
        [SerializeField] Transform[] pos_Start;

        [SerializeField] Transform trs_Cam;
        [SerializeField] Transform[] pos_Cam;
        [SerializeField] GameObject[] obj_Lines;
        [SerializeField] GameObject[] obj_StepChecker;
        [SerializeField] TrailRenderer rootFairy;

        /// <summary>
        /// One entry per step: objects switched on and off when that step is cleared, applied by
        /// Set_StepOBJ and replayed for every skipped step in Start.
        /// </summary>
        [SerializeField] List<List_StageOBJControl> list_StageOBJ;
        /// <summary>
        /// One soldier group per step, moved in Goal_01, Goal_02 and Goal_03 in that order and
        /// warped by Set_SkipSoldierPos when a step is skipped.
        /// </summary>
        [SerializeField] List<List_NPCMove> list_NPCMoves;
        [SerializeField] GameObject obj_HQ;
        /// <summary>
        /// Blocks lowered and scaled one after another in the EndStep timeline.
        /// </summary>
        [SerializeField] Transform[] trs_NextBlock;
        [SerializeField] Transform pos_PlayerEnd;

        [SerializeField] Animator anim_Player;
        [SerializeField] Animator anim_HeartQueen;
        [SerializeField] Animator anim_Hedghog;
        [SerializeField] Animator anim_Flamingo;

        [SerializeField] GP_NPCMover hedgehog;
        [SerializeField] Transform trs_Flamingo;
        [SerializeField] Transform[] pos_Flamingo;
        /// <summary>
        /// Pivot that carries the flamingo; rotating it 180 degrees moves the flamingo along an arc
        /// before Talk_04 snaps it into place.
        /// </summary>
        [SerializeField] Transform trs_FlamingoAxis;

        [SerializeField] Animator anim_Soldier_L;
        [SerializeField] Animator anim_Soldier_R;

        /// <summary>
        /// Member order is the script order, because idx_Phase is cast to Phase and incremented by
        /// one per call; inserting or reordering members changes which case every later call runs,
        /// and Start jumps straight to Goal_01, Go_Flamingo and Talk_05.
        /// </summary>
        enum Phase
        {
            Talk_01,            //대화
            Go_Alice_01,        //앨리스 경로
            Goal_01,            //앨리스 오른쪽으로 이동

            Talk_02,            //대화
            ReadyHeartQ,        //하트 퀸 등장
            Go_Hedgehog,        //고슴도치 경로
            Talk_03,            //대화

            Go_Alice_02,        //앨리스 경로
            Save_Hedgehog,      //고슴도치 구하기
            Goal_02,            //앨리스 왼쪽으로 이동

            Go_Flamingo,        //플라밍고 경로
            Talk_04,            //대화

            Go_Alice_03,        //앨리스 경로
            Save_Flamingo,      //플라밍고 구하기
            Goal_03,            //앨리스 앞으로 이동

            Talk_05,            //대화
            Go_Alice_04,        //앨리스 경로
            Goal_04,            //앨리스 앞으로 이동

            EndStep,            //무대막 작동
        }

        //성공 확인용
        bool isSuccess;

        //단계 진행용
        int idx_Phase;
        /// <summary>
        /// Shared timeline for camera moves and staging; most phases kill it before building a new
        /// one, so a later phase cancels any tween still running from an earlier one.
        /// </summary>
        Sequence seq_Phase;

        //운명의 실 이미터
        Sequence seq_Fairy;
        //운명의 실 루트
        int idx_nowRoot;

        //Npc 이동 확인용
        int idx_NPCMove;

        //대기시간
        Coroutine coro_MoveWait;

        //중간단계 건너뛰기 확인용
        bool isCutIn;

        protected override void Start()
        {
            // Base setup runs first, before sound, fade and event flags are set here.
            base.Start();
            //사운드 불러오기
            GP_Manager_Sound.Inn.Func_LoadAudioClips(key_Sound, delegate
            {
                // BGM is started only from the load callback, once the clips for key_Sound are
                // available.
                GP_Manager_Sound.Inn.Set_Sound(key_Sound[0], Type_Sound.BGM, true);
            });
            //시작 페이드
            holeFader.Set_Fade(true);
            //이벤트 시 조작키 비 활성화
            GP_ProgramManager.Instance.IsEvent = true;
            //스테이지 진행도
            if (slider_Progress != null)
                GP_StepProgress.Inn.Set_Progress((int)enStage - 2);

            //스테이지 버튼
            for (int i = 0; i < btn_LoadStage.Length; i++)
            {
                // The for-loop variable is one variable shared across iterations, so without this
                // copy every listener would capture its final value, btn_LoadStage.Length, and
                // index out of range.
                int targetScene = i;
                // Buttons up to and including startStageNum are unlocked; the rest keep whatever
                // interactable state they already had.
                if (i <= GP_ProgramManager.Instance.startStageNum)
                    btn_LoadStage[i].interactable = true;

                btn_LoadStage[i].onClick.AddListener(() =>
                {
                    //for 버튼 중복 클릭 방지
                    btn_LoadStage[targetScene].interactable = false;
                    //Dotween 메모리 누수 방지
                    DOTween.KillAll();
                    //끊기는 버벅임 갱신
                    holeFader.Set_Fade(false, () =>
                    {
                        // Only scene index 2 starts at step 2; every other selection starts at
                        // step 0.
                        if (targetScene == 2)
                            GP_ProgramManager.Instance.startStep = 2;
                        else
                            GP_ProgramManager.Instance.startStep = 0;

                        // The scene loads only after the fade-out finishes, and DOTween.KillAll
                        // above runs first so no tween keeps targeting objects from the scene
                        // being left.
                        GP_ProgramManager.Instance.Set_LoadScene(GP_ProgramManager.Instance.name_Scenes[targetScene]);
                    });
                });
            }

            //singleScene일 시 처리
            if (GP_ProgramManager.Instance.info_Play != null)
            {
                // A pending play request overrides the serialized start step and is then cleared,
                // so it is used for this load only.
                step_Start = GP_ProgramManager.Instance.info_Play.step;
                
                GP_ProgramManager.Instance.info_Play = null;
            }

            // A first-step start leaves idx_Phase at zero and runs Talk_01 immediately; event
            // subscriptions then wait until that dialogue ends.
            if (step_Start == Step.Step1)
            {
                //시작 위치
                loco_Player.Set_StartCell(cell_StartPoint[0]);

                //시작시
                Func_Phase();
            }
            else
            {
                // Blocks StepSuccess and changes how the first resumed phase behaves until that
                // phase resets the flag.
                isCutIn = true;

                // Replays, in order, the on/off object lists of every step before the start step,
                // so the scene looks as though those steps were played.
                for (int i = 0; i < (int)step_Start; i++)
                {
                    for (int j = 0; j < list_StageOBJ[i].list_OnTarget.Count; j++)
                    {
                        list_StageOBJ[i].list_OnTarget[j].SetActive(true);
                    }

                    for (int j = 0; j < list_StageOBJ[i].list_OffTarget.Count; j++)
                    {
                        list_StageOBJ[i].list_OffTarget[j].SetActive(false);
                    }
                }

                // Moves the soldiers of the skipped steps straight to their end positions instead
                // of walking them.
                Set_SkipSoldierPos((int)step_Start);

                //중간부터 시작시
                if (step_Start == Step.Step2)
                {
                    //카메라 위치
                    trs_Cam.position = pos_Cam[0].position;
                    trs_Cam.eulerAngles = pos_Cam[0].eulerAngles;

                    // With isCutIn set, Goal_01 takes its else branch: it clears the flag, waits
                    // one second and then runs Talk_02, so a Step2 start resumes at the Heart
                    // Queen dialogue.
                    idx_Phase = (int)Phase.Goal_01;

                    //시작 위치 및 회전 값
                    loco_Player.transform.position = pos_Start[1].position;
                    loco_Player.transform.eulerAngles = pos_Start[1].eulerAngles;
                    // Sets the locomotion facing without a turn so it matches the rotation just
                    // applied.
                    loco_Player.SetDirectionInstant(Direction.Left);
                }
                else if (step_Start == Step.Step3)
                {
                    //대칭 성 비활성화
                    obj_HQ.gameObject.SetActive(false);

                    //카메라 위치
                    trs_Cam.position = pos_Cam[1].position;
                    trs_Cam.eulerAngles = pos_Cam[1].eulerAngles;

                    // Go_Flamingo clears isCutIn itself and then plays the flamingo arc.
                    idx_Phase = (int)Phase.Go_Flamingo;

                    //시작 위치 및 회전 값
                    loco_Player.transform.position = pos_Start[2].position;
                    loco_Player.transform.eulerAngles = pos_Start[2].eulerAngles;
                    loco_Player.SetDirectionInstant(Direction.Right);
                }
                else if (step_Start == Step.step4)
                {
                    //대칭 성 비활성화
                    obj_HQ.gameObject.SetActive(false);

                    //카메라 위치
                    trs_Cam.position = pos_Cam[2].position;
                    trs_Cam.eulerAngles = pos_Cam[2].eulerAngles;

                    // Talk_05 skips its Set_StepOBJ(2) call when isCutIn is set, clears the flag
                    // and plays the dialogue.
                    idx_Phase = (int)Phase.Talk_05;

                    //시작 위치 및 회전 값
                    loco_Player.transform.position = pos_Start[3].position;
                    loco_Player.transform.eulerAngles = pos_Start[3].eulerAngles;
                    loco_Player.SetDirectionInstant(Direction.Back);
                }

                // Skip starts subscribe right away; the first Func_Phase call then comes from the
                // port-connection path, because Func_AlreadyConnected and Func_ConnectWait below
                // both end in Func_Phase.
                Set_GameStart();
            }
        }

        /// <summary>
        /// Warps the soldiers of the first num groups to their destinations; a num larger than the
        /// list stops at the last group.
        /// </summary>
        void Set_SkipSoldierPos(int num)
        {
            for (int i = 0; i < num; i++)
            {
                if (i >= list_NPCMoves.Count)
                    break;

                for (int j = 0; j < list_NPCMoves[i].moveNPC.Count; j++)
                {
                    list_NPCMoves[i].moveNPC[j].Set_PosWarp();
                }
            }
        }

        /// <summary>
        /// Removes the four handlers that Set_GameStart added, so the manager's events no longer
        /// call into this destroyed component; removing a handler that was never added does
        /// nothing, so this also holds if the stage is left during the first dialogue.
        /// </summary>
        private void OnDestroy()
        {
            GP_CharacterManager.Instance.DestinationReached -= MissionCheck;
            GP_CharacterManager.Instance.itemReached -= ItemCheck;
            GP_CharacterManager.Instance.MissionFailed -= MissionFail;
            GP_CharacterManager.Instance.StepReached -= StepSuccess;

            HintButton.onClick.RemoveAllListeners();
            RetryButton.onClick.RemoveAllListeners();
        }

        //==========Function==========
        void Set_GameStart()
        {
            //포트 연결
            IsPortConnect();

            // These subscriptions are what drive gameplay phases: StepReached calls StepSuccess,
            // which advances Func_Phase.
            GP_CharacterManager.Instance.DestinationReached += MissionCheck;
            GP_CharacterManager.Instance.itemReached += ItemCheck;
            GP_CharacterManager.Instance.MissionFailed += MissionFail;
            GP_CharacterManager.Instance.StepReached += StepSuccess;

            //힌트
            HintButton.onClick.AddListener(delegate
            {
                Hint.gameObject.SetActive(true);
            });

            //다시시작
            RetryButton.onClick.AddListener(delegate
            {
                // On confirmation it kills all tweens, stores restart information, fades out and
                // reloads this stage's scene by name.
                GP_PopupManager.Instance.ResultPopupShow("Desc_Restart", "Cancle", "Ok", null, () =>
                {
                    DOTween.KillAll();
                    //다시시작 수치
                    Set_NowStageInfo();
                    //끊김갱신
                    holeFader.Set_Fade(false, () =>
                    {
                        GP_ProgramManager.Instance.Set_LoadScene("Alice_Stage_05_Cricket");
                    });
                }, false);
            });
        }

        void ItemCheck()
        {
            // Forwards the item event to the base class handler.
            ItemCatch();
        }

        void MissionCheck()
        {
            // The assignment sets isSuccess to true and passes that same value to MissionResult.
            MissionResult(isSuccess = true);
        }

        /// <summary>
        /// Empty overrides replace the base behaviour, so nothing happens here on mission success
        /// or failure.
        /// </summary>
        protected override void MissionSuccess()
        {

        }

        protected override void MissionFail()
        {

        }

        /// <summary>
        /// While a skip start is still settling, step events are dropped; otherwise the base
        /// handler runs first and then the next phase starts.
        /// </summary>
        protected override void StepSuccess()
        {
            if (isCutIn)
                return;

            base.StepSuccess();
            Func_Phase();
        }

        protected override void Func_AlreadyConnected()
        {
            // The port is already connected, so the next phase starts after a one-second pause.
            StartCoroutine(Func_PhaseWait(1.0f));
        }

        /// <summary>
        /// Shows the port dialog, then waits until it is really active in the hierarchy (it stays
        /// inactive if a parent is), and then until it is closed, before starting the next phase.
        /// </summary>
        protected override IEnumerator Func_ConnectWait()
        {
            portController.gameObject.SetActive(true);
            while (!portController.gameObject.activeInHierarchy)
                yield return null;
            while (portController.gameObject.activeInHierarchy)
                yield return null;

            Func_Phase();
        }

        /// <summary>
        /// The increment comes after the switch, so each completion callback passed in a case must
        /// fire later, not during this call; a callback that ran synchronously would re-enter with
        /// the same idx_Phase. After EndStep no case matches, and further calls only increment.
        /// </summary>
        void Func_Phase()
        {
            //실행시키는 순서대로 노드 번호를 정의한다.
            switch ((Phase)idx_Phase)
            {
                //1. 대화
                case Phase.Talk_01:
                    // Spear-crossing sound and blocking clips play together, so the soldiers bar
                    // the path while the first dialogue runs.
                    GP_Manager_Sound.Inn.Set_Sound("10_Spear_crossing_sound", Type_Sound.Effects, false);

                    anim_Soldier_L.Play("CardSoldier_Ani_BlockLeft");
                    anim_Soldier_R.Play("CardSoldier_Ani_BlockRight");


                    //대화 호출
                    m_Text.Set_TalkText(group_Talk[0].talks, () =>
                    {
                        // Subscriptions and buttons are enabled only after the first dialogue, so
                        // step events cannot arrive during it.
                        Set_GameStart();
                    }, Type_TalkEmotion.Default);
                    break;

                //2. 앨리스 경로
                case Phase.Go_Alice_01:
                    // Opens the soldiers' blockade while the player gets control.
                    StartCoroutine(Func_BlockingOff());

                    //플레이어 조작 가능
                    GP_ProgramManager.Instance.IsEvent = false;
                    //첫번째 탐색기 루트
                    Set_RootFairy(0);

                    //말풍선
                    m_Text.Set_SmallBoxItem(group_SmallTalk[0].talks);
                    // Shows the hint bubble; Func_Walk hides it and brings it back after ten idle
                    // seconds.
                    m_Text.Set_SmallTalkBubble();
                    break;

                //3. 앨리스 오른쪽으로 이동
                case Phase.Goal_01:
                    //마지막 스텝으로
                    step_Start = Step.Step2;

                    // During normal play the soldiers walk and the camera pans; after a skip start
                    // the flag is cleared and the phase moves on after one second.
                    if (!isCutIn)
                    {
                        //말풍선 끄기
                        m_Text.Func_StopSTB();
                        //이벤트
                        GP_ProgramManager.Instance.IsEvent = true;

                        //병정들 이동
                        for (int i = 0; i < list_NPCMoves[0].moveNPC.Count; i++)
                        {
                            // Each finished soldier increments idx_NPCMove, and
                            // Func_CheckMoveComplete advances the phase once all have reported;
                            // with three soldiers it waits for the third callback.
                            list_NPCMoves[0].moveNPC[i].Set_Move(()=> { Func_MoveComplete(); });
                        }
                        //병정들 이동 완료 체크
                        StartCoroutine(Func_CheckMoveComplete(list_NPCMoves[0].moveNPC.Count));

                        //장애물 활성화 및 비활성화
                        Set_StepOBJ(0);

                        //앨리스 우측 보기 회전
                        StartCoroutine(Func_CharTurn(Direction.Right, null));

                        //카메라
                        if (seq_Phase != null) seq_Phase.Kill();
                        // Camera moves and rotates to pos_Cam[0] over one second, both tweens
                        // starting at time zero.
                        seq_Phase = DOTween.Sequence();
                        seq_Phase.Insert(0,
                            trs_Cam.DOMove(pos_Cam[0].position, 1.0f)
                            );
                        seq_Phase.Insert(0,
                            trs_Cam.DORotate(pos_Cam[0].eulerAngles, 1.0f)
                            );
                    }
                    else
                    {
                        isCutIn = false;

                        StartCoroutine(Func_WaitPhase(1.0f));
                    }
                    break;

                //4. 대화
                case Phase.Talk_02:
                    //대화 호출
                    m_Text.Set_TalkText(group_Talk[1].talks, () =>
                    {
                        // When the dialogue ends, ReadyHeartQ runs.
                        Func_Phase();
                    }, Type_TalkEmotion.Default);

                    //곧 등장필요
                    hedgehog.gameObject.SetActive(true);
                    break;

                //5. 하트 퀸 등장 및 정중앙 회전
                case Phase.ReadyHeartQ:
                    anim_HeartQueen.SetTrigger("Walk");
                    anim_Hedghog.Play("Hagehog_Ani_IdleToRoll(Run)");
                    // The queen turns to -90 degrees on the local Y axis over one second, and only
                    // then does the hedgehog phase start.
                    anim_HeartQueen.transform.DOLocalRotate(new Vector3(0, -90, 0), 1.0f).OnComplete(() =>
                    {
                        Func_Phase();
                    });
                    break;

                //6. 고슴도치 경로,애니메이션 및 사운드
                case Phase.Go_Hedgehog:
                    if (seq_Phase != null) seq_Phase.Kill();
                    seq_Phase = DOTween.Sequence();
                    // Timeline: swing trigger at 0 s, swing sound at 3.5 s, hedgehog move at 4 s;
                    // its move callback starts Talk_03.
                    seq_Phase.InsertCallback(0, () =>
                    {
                        anim_HeartQueen.SetTrigger("Swing");
                    });
                    seq_Phase.InsertCallback(3.5f, () =>
                    {
                        GP_Manager_Sound.Inn.Set_Sound("11_HeartQueen_swinging_with_Flamingo", Type_Sound.Effects, false);
                    });

                    seq_Phase.InsertCallback(4.0f, () =>
                    {
                        hedgehog.Set_Move(() =>
                        {
                            Func_Phase();
                        });
                    });
                    break;

                //7. 대화
                case Phase.Talk_03:
                    //하트퀸 등장이 끝나고 나서 회전
                    hedgehog.transform.DOLocalRotate(Vector3.zero, 0.5f);
                    // The queen is hidden here; skip starts at Step3 or later hide it in Start to
                    // match.
                    obj_HQ.SetActive(false);
                    m_Text.Set_TalkText(group_Talk[2].talks, () =>
                    {
                        Func_Phase();
                    }, Type_TalkEmotion.Default);
                    break;

                //8. 앨리스 경로
                case Phase.Go_Alice_02:
                    //플레이어 조작 가능
                    GP_ProgramManager.Instance.IsEvent = false;
                    //두번째 탐색기 루트
                    Set_RootFairy(1);

                    //말풍선
                    m_Text.Set_SmallBoxItem(group_SmallTalk[1].talks);
                    m_Text.Set_SmallTalkBubble();
                    break;

                //9. 고슴도치 구하기
                case Phase.Save_Hedgehog:
                    //마지막 스텝으로
                    step_Start = Step.Step3;

                    //말풍선 끄기
                    m_Text.Func_StopSTB();
                    //이벤트
                    GP_ProgramManager.Instance.IsEvent = true;

                    //고슴도치 구하기
                    loco_Player.Set_ItemGet(hedgehog.transform, 238.96f, () =>
                    {
                        Func_Phase();
                    });
                    break;

                //10. 앨리스 왼쪽으로 이동
                case Phase.Goal_02:
                    // The rescued hedgehog is removed before the soldier group 1 walk and the
                    // camera pan to pos_Cam[1].
                    hedgehog.gameObject.SetActive(false);

                    //병정들 이동
                    for (int i = 0; i < list_NPCMoves[1].moveNPC.Count; i++)
                    {
                        list_NPCMoves[1].moveNPC[i].Set_Move(() => { Func_MoveComplete(); });
                    }
                    //병정들 이동 완료 체크
                    StartCoroutine(Func_CheckMoveComplete(list_NPCMoves[1].moveNPC.Count));

                    //장애물 활성화 및 비활성화
                    Set_StepOBJ(1);

                    //카메라
                    if (seq_Phase != null) seq_Phase.Kill();
                    seq_Phase = DOTween.Sequence();
                    seq_Phase.Insert(0,
                        trs_Cam.DOMove(pos_Cam[1].position, 1.0f)
                        );
                    seq_Phase.Insert(0,
                        trs_Cam.DORotate(pos_Cam[1].eulerAngles, 1.0f)
                        );
                    break;

                //11. 플라밍고 경로 및 회전
                case Phase.Go_Flamingo:
                    // A Step3 skip start enters here, so the flag is cleared and step events are
                    // accepted again.
                    if(isCutIn)
                    {
                        isCutIn = false;
                    }

                    trs_Flamingo.gameObject.SetActive(true);

                    //move겸 회전
                    if (seq_Phase != null) seq_Phase.Kill();
                    // The old timeline is killed but not rebuilt; the flamingo's arc is a separate
                    // seven-second tween whose completion starts Talk_04.
                    trs_FlamingoAxis.DOLocalRotate(new Vector3(0f, 180f, 0f), 7f).OnComplete(() =>
                    {
                        Func_Phase();
                    });
                    break;

                //12. 대화
                case Phase.Talk_04:
                    //제자리 돌리기
                    trs_Flamingo.position = pos_Flamingo[0].position;
                    trs_Flamingo.eulerAngles = pos_Flamingo[0].eulerAngles;

                    m_Text.Set_TalkText(group_Talk[3].talks, () =>
                    {
                        Func_Phase();
                    }, Type_TalkEmotion.Default);

                    anim_Flamingo.ResetTrigger("Walk");

                    //위치 변경
                    seq_Phase = DOTween.Sequence();
                    seq_Phase.Insert(0,
                        trs_Flamingo.DOMove(pos_Flamingo[1].position, 3.0f).SetEase(Ease.Linear)
                        );
                    seq_Phase.InsertCallback(3, () =>
                    {
                        anim_Flamingo.SetTrigger("Landing");
                    });
                    seq_Phase.Insert(3,
                        trs_Flamingo.DOMove(pos_Flamingo[2].position, 1f)
                        );
                    break;

                //13. 앨리스 경로
                case Phase.Go_Alice_03:
                    //플레이어 조작 가능
                    GP_ProgramManager.Instance.IsEvent = false;
                    //세번째 탐색기 루트
                    Set_RootFairy(2);

                    //말풍선
                    m_Text.Set_SmallBoxItem(group_SmallTalk[2].talks);
                    m_Text.Set_SmallTalkBubble();
                    break;

                //14. 플라밍고 구하기
                case Phase.Save_Flamingo:
                    //마지막 스텝으로
                    step_Start = Step.step4;

                    //말풍선 끄기
                    m_Text.Func_StopSTB();
                    //이벤트
                    GP_ProgramManager.Instance.IsEvent = true;

                    //플라밍고 구하기
                    loco_Player.Set_ItemGet(trs_Flamingo.transform, 137.211f, () =>
                    {
                        Func_Phase();
                    });
                    break;

                //16. 앨리스 앞으로 이동
                case Phase.Goal_03:
                    // Same pattern as Goal_02 with soldier group 2, but without a camera pan and
                    // with a right turn started in parallel.
                    trs_Flamingo.gameObject.SetActive(false);

                    //병정들 이동
                    for (int i = 0; i < list_NPCMoves[2].moveNPC.Count; i++)
                    {
                        list_NPCMoves[2].moveNPC[i].Set_Move(() => { Func_MoveComplete(); });
                    }
                    //병정들 이동 완료 체크
                    StartCoroutine(Func_CheckMoveComplete(list_NPCMoves[2].moveNPC.Count));
                    StartCoroutine(Func_CharTurn(Direction.Right, null));
                    break;

                //17. 대화
                case Phase.Talk_05:
                    // Normal play applies the third step's object toggles here; a step4 skip start
                    // instead clears the flag.
                    if (!isCutIn)
                    {
                        //장애물 활성화 및 비활성화
                        Set_StepOBJ(2);
                    }
                    else
                    {
                        isCutIn = false;
                    }

                    // Dialogue end starts Go_Alice_04 while the camera zooms to pos_Cam[3].
                    m_Text.Set_TalkText(group_Talk[4].talks, () =>
                    {
                        Func_Phase();
                    }, Type_TalkEmotion.Default);

                    //카메라 줌 in
                    if (seq_Phase != null) seq_Phase.Kill();
                    seq_Phase = DOTween.Sequence();
                    seq_Phase.Insert(0,
                        trs_Cam.DOMove(pos_Cam[3].position, 1.0f)
                        );
                    seq_Phase.Insert(0,
                        trs_Cam.DORotate(pos_Cam[3].eulerAngles, 1.0f)
                        );
                    break;

                //18. 앨리스 경로
                case Phase.Go_Alice_04:
                    //뛰어 질러가까
                    loco_Player.Set_MoveType(Type_Move.Run);

                    //플레이어 조작 가능
                    GP_ProgramManager.Instance.IsEvent = false;

                    //네번째 탐색기 루트
                    Set_RootFairy(3);
                    // No hint bubble is set for this last path.
                    break;

                //19. 앨리스 앞으로 이동 성공
                case Phase.Goal_04:
                    //이벤트
                    GP_ProgramManager.Instance.IsEvent = true;
                    // After the final step event, player input is locked and EndStep starts one
                    // second later.
                    StartCoroutine(Func_WaitPhase(1.0f));
                    break;

                //21. 무대 이동시키기
                case Phase.EndStep:
                    if (seq_Phase != null) seq_Phase.Kill();
                    seq_Phase = DOTween.Sequence();

                    seq_Phase.Insert(0,
                        trs_Cam.DOMove(pos_Cam[4].position, 1.0f)
                        );
                    seq_Phase.Insert(0,
                        trs_Cam.DORotate(pos_Cam[4].eulerAngles, 1.0f)
                        );

                    // Blocks start 0.25 s apart; with four blocks they start at 0, 0.25, 0.5 and
                    // 0.75 s and lastTime is 1.0 s, the moment after the last block starts and
                    // while it is still moving.
                    float interval = 0.25f;
                    float lastTime = trs_NextBlock.Length * interval;

                    for (int i = 0; i < trs_NextBlock.Length; i++)
                    {
                        int idx = i;
                        float start = idx * interval;
                        seq_Phase.Insert(start,
                            trs_NextBlock[idx].DOLocalMoveY(-1, 0.5f).OnComplete(() =>
                            {
                                // Detaches every child except the last, looping backwards because
                                // SetParent(null) removes the child and shifts the later indices;
                                // with one child or none the loop does nothing.
                                for (int j = trs_NextBlock[idx].childCount - 2; j >= 0; j--)
                                {
                                    trs_NextBlock[idx].GetChild(j).SetParent(null);
                                }
                            })
                            );
                        seq_Phase.Insert(start,
                            trs_NextBlock[idx].DOScale(Vector3.one, 0.5f)
                            );
                    }

                    //달리기
                    seq_Phase.InsertCallback(lastTime, () => { anim_Player.SetTrigger("Run"); });
                    // From lastTime the player runs to pos_PlayerEnd over 3 s, and the fade starts
                    // 1.5 s in; with four blocks that is at 2.5 s, and the sequence ends at 4.0 s.
                    seq_Phase.Insert(lastTime,
                        loco_Player.transform.DOMove(pos_PlayerEnd.position, 3.0f)
                        );

                    //검은 화면 이동
                    seq_Phase.InsertCallback(
                        lastTime+1.5f, () => { holeFader.Set_Fade(false); }
                        );

                    seq_Phase.OnComplete(() =>
                    {
                        // 클리어 정보 전달
                        GP_Manager_Network.Inn.Set_ClearState("alice_5", () => 
                        {
                            GP_ProgramManager.Instance.Set_LoadScene("Alice_Stage_06_Escape");
                        });
                    });
                    break;

            }
            // Advances to the next phase for the next call; this runs even for cases that schedule
            // their own continuation.
            idx_Phase++;
        }

        /// <summary>
        /// Plays the rewind clips and drives the BTL/BTR floats from 0.2 down to 0 by frame time,
        /// so the blockade opens over about 0.2 s; the clamp and the final assignment make the last
        /// value exactly zero.
        /// </summary>
        IEnumerator Func_BlockingOff()
        {
            float motionT = 0.2f;
            anim_Soldier_L.SetFloat("BTL", motionT);
            anim_Soldier_R.SetFloat("BTR", motionT);

            anim_Soldier_L.Play("CardSoldier_Ani_BlockLeft_Rew");
            anim_Soldier_R.Play("CardSoldier_Ani_BlockRight_Rew");

            while (motionT > 0.0f)
            {
                anim_Soldier_L.SetFloat("BTL", motionT);
                anim_Soldier_R.SetFloat("BTR", motionT);
                yield return null;
                motionT -= Time.deltaTime;
                if (motionT < 0.0f)
                    motionT = 0.0f;
            }
            anim_Soldier_L.SetFloat("BTL", motionT);
            anim_Soldier_R.SetFloat("BTR", motionT);
        }

        /// <summary>
        /// Runs the next phase after time seconds; it is used for the Goal_01 skip branch and
        /// before EndStep.
        /// </summary>
        IEnumerator Func_WaitPhase(float time)
        {
            yield return new WaitForSeconds(time);
            Func_Phase();
        }


        //====== Npc이동 체크 ======
        void Func_MoveComplete()
        {
            // Counts one finished NPC move for Func_CheckMoveComplete.
            idx_NPCMove++;
        }

        /// <summary>
        /// Polls once per frame until count moves have reported, then runs the next phase; a count
        /// of zero advances on the first call.
        /// </summary>
        IEnumerator Func_CheckMoveComplete(int count)
        {
            idx_NPCMove = 0;

            while (idx_NPCMove < count)
            {
                yield return null;
            }

            Func_Phase();
        }

        /// <summary>
        /// A coroutine cannot await the rotation Task, so it polls IsCompleted each frame; a
        /// faulted or cancelled task also counts as completed, so act still runs.
        /// </summary>
        IEnumerator Func_CharTurn(Direction dir, UnityAction act)
        {
            //우측 보기 회전
            Task _turnTask = GP_CharacterManager.Instance.RotateAsync(dir);
            while (!_turnTask.IsCompleted)
            {
                yield return null;
            }

            act?.Invoke();
        }

        //운명의 실
        void Set_RootFairy(int rootNum)
        {
            idx_nowRoot = rootNum;

            //활성화 시 첫번째 child위치에 set
            rootFairy.transform.position = obj_Lines[rootNum].transform.position;
            rootFairy.gameObject.SetActive(true);

            //Dotween path 만들기
            if (seq_Fairy != null) seq_Fairy.Kill();
            seq_Fairy = DOTween.Sequence();

            //Dotween path에 들어갈 Vector3형 배열
            Vector3[] pos = new Vector3[obj_Lines[rootNum].transform.childCount];

            //시간을 위한 변수
            float _timeSum = 0.0f;

            for (int i = 0; i < obj_Lines[rootNum].transform.childCount; i++)
            {
                //dotween path용 건축
                pos[i] = obj_Lines[rootNum].transform.GetChild(i).position;

                //거리차이 계산
                float _dis = 0.0f;
                if (i > 0)
                {
                    _dis = Vector3.Distance(pos[i-1], pos[i]);
                }
                //시간 총합
                _timeSum += 0.25f * _dis;
            }

            // The trail's lifetime equals the travel time, so the trail covers the whole route at
            // the end of each run.
            rootFairy.time = _timeSum;

            seq_Fairy.InsertCallback(0, () =>
            {
                // Each loop starts by clearing the trail, so the jump back to the first point does
                // not draw a streak.
                rootFairy.Clear();
            });

            seq_Fairy.Insert(0,
                rootFairy.transform.DOPath(pos, _timeSum).SetEase(Ease.Linear)
                );

            //무한 반복
            seq_Fairy.SetLoops(-1, LoopType.Restart).AppendInterval(_timeSum);
        }

        //==========Call function==========

        public override void Func_RootFairyOff()
        {
            // Stops the looping path and hides the trail, clearing it first so old points do not
            // show when it is re-enabled.
            if (seq_Fairy != null) seq_Fairy.Kill();

            rootFairy.Clear();
            rootFairy.gameObject.SetActive(false);
        }

        //장애물 활성
        public void Set_StepOBJ(int num)
        {
            // Applies one step's toggles: on-targets first, then off-targets, so an object listed
            // in both ends up inactive.
            for (int i = 0; i < list_StageOBJ[num].list_OnTarget.Count; i++)
            {
                list_StageOBJ[num].list_OnTarget[i].SetActive(true);
            }

            for (int i = 0; i < list_StageOBJ[num].list_OffTarget.Count; i++)
            {
                list_StageOBJ[num].list_OffTarget[i].SetActive(false);
            }
        }

        //===== 소형 말풍선 =====

        public override void Func_Walk()
        {
            // Each walk restarts the ten-second idle timer and hides the bubble, so the bubble
            // returns only after ten seconds without walking.
            if (coro_MoveWait != null)
                StopCoroutine(coro_MoveWait);
            coro_MoveWait = StartCoroutine(Func_BubbleWait());

            m_Text.Func_StopSTB();
        }

        IEnumerator Func_BubbleWait()
        {
            yield return new WaitForSeconds(10f);

            // The bubble is not shown again if a scripted event has taken control in the meantime.
            if(!GP_ProgramManager.Instance.IsEvent)
            {
                m_Text.Set_SmallTalkBubble();
            }
        }

        /// <summary>
        /// Same wait-then-advance as Func_WaitPhase; it is used by Func_AlreadyConnected.
        /// </summary>
        IEnumerator Func_PhaseWait(float waitTime)
        {
            yield return new WaitForSeconds(waitTime);
            Func_Phase();
        }
    }

    /// <summary>
    /// Serializable so that both lists can be edited per step in the Inspector.
    /// </summary>
    [System.Serializable]
    public class List_StageOBJControl
    {
        //Step Clear시 활성화
        public List<GameObject> list_OnTarget;
        //Step Clear시 비활성화
        public List<GameObject> list_OffTarget;
    }

    /// <summary>
    /// Serializable wrapper holding one step's soldiers, since Unity cannot serialize nested lists
    /// directly.
    /// </summary>
    [System.Serializable]
    public class List_NPCMove
    {
        //병정
        public List<GP_NPCMover> moveNPC;
    }
}
