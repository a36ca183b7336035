/*
 * Runs the fourth Alice stage as a phase machine: each call to Func_Phase performs the step stored
 * in idx_Phase and then advances the index. Dialogue completions, camera tweens, port connection
 * and the character manager's step events each call back into Func_Phase to move on. Start either
 * plays the opening from the first phase or, when resuming at Step2, places the player, camera and
 * soldier at the portrait checkpoint before starting play. While the player programs a move,
 * looping trail "fairies" trace the route. A failed soldier check rewinds to the second walk, and
 * the final phase walks off, reports the clear and loads the next scene.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.Events;

namespace Allavex.CodingBlock
{
    public class GP_Alice_Stage_04 : GP_StepController
    {
        [Header("<color=green>Stage 4")]
        [SerializeField] private Button[] btn_LoadStage;
        [SerializeField] private Image img_LightFade;
        [SerializeField] private GP_Locomotion loco_Player;
        [SerializeField] private Transform[] pos_Start;
        [SerializeField] private Transform trs_Cam;
        [SerializeField] private Transform[] pos_Cam;
        [SerializeField] private GameObject[] obj_Lines;
        [SerializeField] private GameObject[] obj_StepChecker;
        [SerializeField] private TrailRenderer rootFairy; 
        [SerializeField] private GP_Manager_TalkBox m_Text;

        [SerializeField] private Transform trs_Paint;

        [SerializeField] private GP_Trap[] traps;

        [SerializeField] private Transform trs_Soldier;
        [SerializeField] private Transform[] pos_Soldier;
        [SerializeField] private GP_TalkBubble_Small failTalkBubble;
        [SerializeField] private Animator anim_Player;
        [SerializeField] private Transform pos_Endpoint;

        /// <summary>
        /// Not read in this class; the trail offset uses primBlockSize instead.
        /// </summary>
        [SerializeField] private float nowBlockSize = 2f;
        private bool isSuccess;
        /// <summary>
        /// Pool of trail copies, one per route segment; it grows when a longer route needs more and
        /// is never shrunk.
        /// </summary>
        private List<TrailRenderer> trails = new List<TrailRenderer>();
        private int primBlockSize = 2;

        private int idx_Phase;
        private Sequence seq_Phase;
        private Sequence seq_Fairy;
        private int idx_nowRoot;

        [SerializeField] private GameObject obj_Hint_ENG;
        protected override void Start()
        {
            // The base Start has to run before the stage reads inherited fields such as key_Sound,
            // step_Start and the talk groups.
            base.Start();
            //사운드 정보 로드
            GP_Manager_Sound.Inn.Func_LoadAudioClips(key_Sound, () =>
            {
                //첫 로드시 bgm 페이지에서 흐르는 걸로 시작
                GP_Manager_Sound.Inn.Set_Sound(key_Sound[0], Type_Sound.BGM, true);
            });

            // Stays true through the opening dialogue; the GoAlice phases clear it once the player
            // may act.
            GP_ProgramManager.Instance.IsEvent = true;
            failTalkBubble.Set_TalkListClear();
            failTalkBubble.Set_Descripts("B_Talk2_0");

            if (slider_Progress != null)
            {
                // The progress index is the stage enum value minus 2.
                GP_StepProgress.Inn.Set_Progress((int)enStage - 2);
            }

            for (int i = 0; i < btn_LoadStage.Length; i++)
            {
                // Copied so each listener keeps its own button index instead of the loop
                // variable's final value.
                int targetScene = i;
                // Only stages up to the highest unlocked number become clickable.
                if (i <= GP_ProgramManager.Instance.startStageNum)
                {
                    btn_LoadStage[i].interactable = true;
                }
                //씬 로드 버튼
                btn_LoadStage[i].onClick.AddListener(() =>
                {
                    // Disabled at once so a second click can't start another load.
                    btn_LoadStage[targetScene].interactable = false;

                    //DOTween AllKill
                    DOTween.KillAll();

                    holeFader.Set_Fade(false, () =>
                    {
                        if (targetScene == 2)
                        {
                            // Stage button 2 starts its scene at step 2; every other button starts
                            // at step 0.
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

            // Resume info is used once and then set to null, so a later Start begins from the
            // default step.
            if(GP_ProgramManager.Instance.info_Play != null)
            {
                step_Start = GP_ProgramManager.Instance.info_Play.step;
                GP_ProgramManager.Instance.info_Play = null;
            }

            if(step_Start == Step.Step1)
            {
                // The Step1 path returns before Set_GameStart; the Talk_02 phase calls it after
                // the opening dialogue instead.
                loco_Player.Set_StartCell(cell_StartPoint[0]);
                Func_Phase();
                return;
            }
            else if(step_Start == Step.Step2)
            {
                //초상화 완성 전 체크 시점으로 이동
                trs_Paint.gameObject.SetActive(false);
                // Jumps the phase index past the first walk and the portrait pickup, so the first
                // Func_Phase after the port connects plays Talk_03.
                idx_Phase = (int)Phase.Talk_03;
                obj_StepChecker[0].SetActive(false);
                loco_Player.transform.position = pos_Start[0].position;
                loco_Player.transform.eulerAngles = pos_Start[0].eulerAngles;
                loco_Player.SetDirectionInstant(Direction.Left);
                trs_Cam.position = pos_Cam[1].position;
                trs_Cam.eulerAngles = pos_Cam[1].eulerAngles;
                trs_Soldier.position = pos_Soldier[0].position;
            }
            Set_GameStart();
        }

        private void Set_GameStart()
        {
            // Connecting the port leads to Func_AlreadyConnected or Func_ConnectWait, and both
            // call Func_Phase.
            IsPortConnect();

            // Each call adds another set of handlers, so this method should run only once per
            // scene; OnDestroy removes them.
            GP_CharacterManager.Instance.DestinationReached += MissionCheck;
            GP_CharacterManager.Instance.itemReached += ItemCatch;
            GP_CharacterManager.Instance.MissionFailed += MissionFail;
            GP_CharacterManager.Instance.StepReached += StepSuccess;

            HintButton.onClick.AddListener(() =>
            {
                // Language 0 shows the default hint; any other value shows the English hint
                // object.
                if(PlayerPrefs.GetInt("Language") == 0)
                {
                    Hint.gameObject.SetActive(true);
                    return;
                }
                obj_Hint_ENG.gameObject.SetActive(true);
            });

            RetryButton.onClick.AddListener(() =>
            {
                GP_PopupManager.Instance.ResultPopupShow("Desc_Restart", "Cancle", "Ok", null, () =>
                {
                    DOTween.KillAll();
                    // Stage info is stored before the reload, which uses this stage's own scene
                    // name.
                    Set_NowStageInfo();
                    holeFader.Set_Fade(false, () =>
                    {
                        GP_ProgramManager.Instance.Set_LoadScene("Alice_Stage_04_Rose");
                    });
                });
            });
        }

        protected override void ItemCatch()
        {
            base.ItemCatch();
        }
        private void MissionCheck()
        {
            // Sets isSuccess to true and passes that value to the base result handler.
            base.MissionResult(isSuccess = true);
        }

        /// <summary>
        /// The empty body means the base success handling does not run for this stage.
        /// </summary>
        protected override void MissionSuccess()
        {
            
        }

        /// <summary>
        /// The empty body means the base failure handling does not run; failure here is handled by
        /// the DetectSoldier phase.
        /// </summary>
        protected override void MissionFail()
        {
            
        }

        /// <summary>
        /// A reached step ends a GoAlice phase, so moving to the next phase starts the matching
        /// check (DetectPaint or DetectSoldier).
        /// </summary>
        protected override void StepSuccess()
        {
            base.StepSuccess();
            Func_Phase();
        }

        protected override void Func_AlreadyConnected()
        {
            // When the port is already connected, the next phase starts after a 1 second delay.
            StartCoroutine(Func_PhaseWait(1));
        }

        protected override IEnumerator Func_ConnectWait()
        {
            //포트 본체 등장
            portController.gameObject.SetActive(true);

            // First waits until the port object is really active, then waits for it to deactivate,
            // which marks a finished connection.
            while (!portController.gameObject.activeInHierarchy)
            {
                yield return null;
            }

            //포트 본체 연결 완료 대기
            while (portController.gameObject.activeInHierarchy)
            {
                yield return null;
            }

            Func_Phase();
        }

        /// <summary>
        /// The order of these values is the order of play, because idx_Phase is an int that is cast
        /// to this enum and incremented.
        /// </summary>
        private enum Phase
        {
            Talk_01,
            Talk_02,
            GoAlice_01,

            DetectPaint,

            Turn_01,
            Talk_03,
            GoAlice_02,

            DetectSoldier,
            Talk_04,

            GoEnd

        }


        private void Func_Phase()
        {
            // Set only when a phase should run the next one right away, without waiting for a
            // callback.
            bool isSkip = false;
            switch ((Phase)idx_Phase)
            {
                case Phase.Talk_01:
                    img_LightFade.gameObject.SetActive(true);
                    Sequence _seq = DOTween.Sequence();
                    // Flashes to white over 0.5 s, then fades out over 3 s; the image is hidden
                    // when the fade ends.
                    _seq.Insert(0, img_LightFade.DOColor(Color.white, .5f));
                    _seq.Insert(.5f, img_LightFade.DOFade(0, 3f));
                    _seq.OnComplete(() =>
                    {
                        img_LightFade.gameObject.SetActive(false);
                    });

                    //대사 출력
                    //내 대사일 경우 : Type_TalkEmotion.Default
                    m_Text.Set_TalkText(group_Talk[0].talks, () =>
                    {
                        Func_Phase();
                    }, Type_TalkEmotion.Default);
                    break;

                case Phase.Talk_02:
                    //대사 출력
                    //내 대사일 경우 : Type_TalkEmotion.Default
                    m_Text.Set_TalkText(group_Talk[1].talks, () =>
                    {
                        Set_GameStart();
                    }, Type_TalkEmotion.Default);
                    break;

                case Phase.GoAlice_01:

                    GP_ProgramManager.Instance.IsEvent = false;
                    m_Text.Set_SmallBoxItem(group_SmallTalk[0].talks);
                    m_Text.Set_SmallTalkBubble();
                    Set_RootFairy(0);
                    break;

                case Phase.DetectPaint:
                    // From here on, a restart resumes at the portrait checkpoint.
                    step_Start = Step.Step2;
                    GP_ProgramManager.Instance.IsEvent = true;
                    seq_Phase?.Kill();
                    seq_Phase = DOTween.Sequence();
                    seq_Phase.Insert(0, trs_Cam.DOMove(pos_Cam[2].position, 1f));
                    seq_Phase.Insert(0, trs_Cam.DORotate(pos_Cam[2].eulerAngles, 1f));
                    seq_Phase.OnComplete(() =>
                    {
                        // After the camera arrives, the player picks up the painting with a -90
                        // value; the next phase starts when the pickup finishes.
                        loco_Player.Set_ItemGet(trs_Paint, -90f, () =>
                        {
                            Func_Phase();
                        });
                    });
                    // The soldier is moved at once, during the camera move.
                    trs_Soldier.position = pos_Soldier[0].position;

                    break;

                case Phase.Turn_01:
                    seq_Phase?.Kill();
                    // The turn is skipped if the player already faces Back; otherwise it turns
                    // Left. The camera returns to its play view before the next phase.
                    StartCoroutine(Func_CharTurn(Direction.Left, Direction.Back, () =>
                    {
                        seq_Phase = DOTween.Sequence();
                        seq_Phase.Insert(0, trs_Cam.DOMove(pos_Cam[1].position, 1f));
                        seq_Phase.Insert(0, trs_Cam.DORotate(pos_Cam[1].eulerAngles, 1f));
                        seq_Phase.OnComplete(() =>
                        {
                            Func_Phase();
                        });
                    }));
                    break;

                case Phase.Talk_03:
                    //대사 출력
                    //내 대사일 경우 : Type_TalkEmotion.Default
                    m_Text.Set_TalkText(group_Talk[2].talks, () =>
                    {
                        Func_Phase();
                    }, Type_TalkEmotion.Default);
                    break;

                case Phase.GoAlice_02:

                    GP_ProgramManager.Instance.IsEvent = false;
                    // Unlike GoAlice_01, no small talk bubble is shown right away; Func_BubbleWait
                    // shows it after idle time.
                    m_Text.Set_SmallBoxItem(group_SmallTalk[1].talks);
                    Set_RootFairy(1);
                    break;

                case Phase.DetectSoldier:
                    GP_ProgramManager.Instance.IsEvent = true;
                    bool _isTrapAllPaint = true;
                    // Every trap must report that it worked. With an empty trap array the check
                    // passes.
                    for(int i = 0; i < traps.Length; i++)
                    {
                        if (!traps[i].Get_IsWorked())
                        {
                            _isTrapAllPaint = false;
                            break;
                        }
                    }

                    if (_isTrapAllPaint)
                    {
                        //모든 함정이 작동했다면 넘어감
                        isSkip = true;
                    }
                    else
                    {
                        //제대로 실행되지 않았다면 실패 연출로 넘어감
                        failTalkBubble.Set_Text(() => 
                        {
                            // Func_Fail runs after the fail bubble's text finishes and rewinds the
                            // phase index itself.
                            Func_Fail();
                        });
                    }

                    break;

                case Phase.Talk_04:
                    //대사 출력
                    //내 대사일 경우 : Type_TalkEmotion.Default
                    m_Text.Set_TalkText(group_Talk[3].talks, () =>
                    {
                        Func_Phase();
                    }, Type_TalkEmotion.Default);
                    break;

                case Phase.GoEnd:
                    // The fade starts 1 s into the 6 s walk. The next scene loads only after the
                    // clear state is sent for "alice_4".
                    anim_Player.SetTrigger("Walk");
                    Sequence _endSeq = DOTween.Sequence();
                    _endSeq.Insert(0, loco_Player.transform.DOMove(pos_Endpoint.position, 6f));
                    _endSeq.InsertCallback(1f, () =>
                    {
                        holeFader.Set_Fade(false, () =>
                        {
                            GP_Manager_Network.Inn.Set_ClearState("alice_4", () =>
                            {
                                GP_ProgramManager.Instance.Set_LoadScene("Alice_Stage_05_Cricket");
                            });
                        });
                    });
                    break;
            }

            // The increment runs before any async callback fires, so callbacks always start the
            // following phase. The skip path runs it right away.
            idx_Phase++;
            if (isSkip)
            {
                Func_Phase();
            }
        }


        private void Func_Fail()
        {
            GP_ProgramManager.Instance.IsEvent = true;
            holeFader.Set_Fade(false, () =>
            {
                // While the screen is faded with false (the same call used before scene loads),
                // the index is reset to GoAlice_02 and the player is moved to the second start
                // cell. After the fade with true, that walk phase replays.
                idx_Phase = (int)Phase.GoAlice_02;
                loco_Player.transform.position = cell_StartPoint[1].position;
                holeFader.Set_Fade(true, () =>
                {
                    GP_ProgramManager.Instance.IsEvent = false;
                    Func_Phase();
                });
            });
        }


        private IEnumerator Func_CharTurn(Direction dir, Direction targetDir, UnityAction act)
        {
            // When the player already faces targetDir, the action runs at once with no rotation;
            // otherwise it rotates toward dir and polls the task each frame.
            if(loco_Player.CurrentDirection == targetDir)
            {
                act?.Invoke();
                yield break;
            }

            var _turnTask = GP_CharacterManager.Instance.RotateAsync(dir);

            //회전 완료까지 대기
            while (!_turnTask.IsCompleted)
            {
                yield return null;
            }

            act?.Invoke();
        }


        private void Set_RootFairy(int rootNum)
        {
            // A route with N waypoint children has N-1 segments, and each segment needs one trail.
            if(trails.Count < obj_Lines[rootNum].transform.childCount - 1)
            {
                //필요한 갯수만큼 미리 생성
                var tempCount = obj_Lines[rootNum].transform.childCount - 1 - trails.Count;

                for(int i = 0; i < tempCount; i++)
                {
                    // Copies are created with no parent and stay inactive until placed.
                    var tempFairy = Instantiate(rootFairy.gameObject, null).GetComponent<TrailRenderer>();
                    trails.Add(tempFairy);
                    tempFairy.gameObject.SetActive(false);
                }
            }

            idx_nowRoot = rootNum;
            for (int i = 0; i < obj_Lines[rootNum].transform.childCount - 1; i++)
            {
                trails[i].transform.position = obj_Lines[rootNum].transform.GetChild(i).position;

                // The direction points backward from the next waypoint to this one. Negating half
                // the trail's x scale shifts the start forward along the segment. For example, x
                // scale 1 with primBlockSize 2 gives 0.5 units toward the next point, with y
                // unchanged.
                Vector3 tempDir = (trails[i].transform.position - obj_Lines[rootNum].transform.GetChild(i + 1).position).normalized;
                float tempValue = -(trails[i].transform.localScale.x / primBlockSize);
                trails[i].transform.position = obj_Lines[rootNum].transform.GetChild(i).position + new Vector3(tempDir.x * tempValue, 0, tempDir.z * tempValue);

                trails[i].gameObject.SetActive(true);
            }

            //TrailRenderer
            seq_Fairy?.Kill();
            seq_Fairy = DOTween.Sequence();
            // Each trail moves along its own segment at 0.25 s per unit of distance, starting when
            // the previous segment's time ends. For example, segments of 4 and 2 units run from 0
            // to 1 s and from 1 to 1.5 s.
            var _posArray = new Vector3[obj_Lines[rootNum].transform.childCount];
            float _movingtime = 0;
            for (int i = 0; i < obj_Lines[rootNum].transform.childCount; i++)
            {
                _posArray[i] = obj_Lines[rootNum].transform.GetChild(i).position;

                if (i > 0)
                {
                    var tempIdx = i - 1;
                    var tempDis = Vector3.Distance(_posArray[tempIdx], _posArray[i]);

                    var tempTime = .25f * tempDis;

                    var tempMove = tempTime + _movingtime;

                    // Clear callbacks at time 0 erase old trail lines at the start of every loop.
                    seq_Fairy.InsertCallback(0, () =>
                    {
                        trails[tempIdx].Clear();
                    });

                    seq_Fairy.Insert(_movingtime, trails[tempIdx].transform.DOMove(_posArray[tempIdx + 1], tempTime).SetEase(Ease.Linear));
                    _movingtime = tempMove;
                }
            }
            // Loops forever until killed. The appended interval equals the travel time, so the 1.5
            // s example loops every 3 s with an idle half.
            seq_Fairy.SetLoops(-1).AppendInterval(_movingtime);
        }

        public override void Func_RootFairyOff()
        {
            // Stops the loop and hides every pooled trail, including ones beyond the current
            // route's length.
            seq_Fairy?.Kill();
            for (int i = 0; i < trails.Count; i++)
            {
                trails[i].Clear();
                trails[i].gameObject.SetActive(false);
            }
        }

        protected override IEnumerator Func_CheckPayload()
        {
            yield return base.Func_CheckPayload();

            //페이로드 02번 발동인지 확인
            if(string.Compare("02",payloadNum) == 0)
            {
                //state 스킬 발동
                trap.Func_TrapWork();
                trap = null;
            }
        }

        private Coroutine coro_MoveWait;
        public override void Func_Walk()
        {
            m_Text.Func_StopSTB();
            // Restarting the coroutine makes the bubble wait count from the latest walk.
            if (coro_MoveWait != null)
            {
                StopCoroutine(coro_MoveWait);
            }
            coro_MoveWait = StartCoroutine(Func_BubbleWait());
        }

        private IEnumerator Func_BubbleWait()
        {
            yield return new WaitForSeconds(10);
            // After 10 s the bubble is shown only if no event is running.
            if (!GP_ProgramManager.Instance.IsEvent)
            {
                m_Text.Set_SmallTalkBubble();
            }
        }

        private IEnumerator Func_PhaseWait(float waitTime)
        {
            yield return new WaitForSeconds(waitTime);
            Func_Phase();
        }
        private void OnDestroy()
        {
            // Removing the handlers stops the manager from calling into this destroyed component.
            // Removing a handler that was never added has no effect.
            GP_CharacterManager.Instance.DestinationReached -= MissionCheck;
            GP_CharacterManager.Instance.itemReached -= ItemCatch;
            GP_CharacterManager.Instance.MissionFailed -= MissionFail;
            GP_CharacterManager.Instance.StepReached -= StepSuccess;

            HintButton.onClick.RemoveAllListeners();
            RetryButton.onClick.RemoveAllListeners();


        }
    }
}
