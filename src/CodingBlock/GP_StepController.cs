/*
 * Base component for a stage scene, reachable through the static Inn lookup. It relays Unity's
 * Update and FixedUpdate to delegates that other objects register. It checks the serial port to
 * choose between waiting for a connection and continuing at once. After a delay it shows a mission
 * success or failure popup and routes that popup's buttons to retry, the next scene or the lobby.
 * Subclasses fill in the virtual hooks for port connection, phases and walking, and a coroutine
 * waits up to ten seconds for a payload and keeps its first dash-separated field.
 */
using System.Collections;
using System.IO.Ports;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Allavex.CodingBlock
{
    public class GP_StepController : MonoBehaviour
    {
        /// <summary>
        /// Cached result of the Inn lookup.
        /// </summary>
        private static GP_StepController instance;

        #region 인스펙터 도구모음

        [Header("<color=green> 사운드 목록")]
        [SerializeField]
        protected string[] key_Sound;

        [Header("<color=green> 스토리")]
        public TalkGroup[] group_Talk;
        public TalkGroup[] group_SmallTalk;

        [Header("<color=green> Step")]
        public Stage enStage;
        public Step step_Start;
        public Slider slider_Progress;
        [SerializeField]
        protected bool isMoveContents = true;   // 캣의 이동시 콘텐츠 적용여부 판단(4-1,2,3 연출)

        [Header("<color=green> UI 버튼")]
        public Button RetryButton;
        public Button HintButton,
        MissionButton;
        [Header("<color=green> 힌트 팝업")]
        public GP_Hint Hint;

        [Header("<color=green> 미션 결과")]
        public GameObject SuccessParticle;

        [Header("<color=green> 생선 획득")]
        public ParticleSystem CatchParticle;

        [Header("<color=green> 공용 UI")]
        public GP_HoleFade holeFader;   //홀 페이드

        [SerializeField]
        protected GP_PortController portController;

        [SerializeField]
        protected Transform[] cell_StartPoint;  //첫 시작 셀

        #endregion

        #region 인게임 관리 변수 모음

        #region 포트 READ 후 인게임 정보 습득 변수
        private Coroutine coro_Payload;
        private string payload;
        protected string payloadNum;
        #endregion

        #region 인게임 정보
        public GP_Trap trap;
        #endregion

        #endregion

        #region 싱글톤(다른 곳에서 현재 step 참조를 위해 필요)
        public static GP_StepController Inn
        {
            get
            {
                if (instance == null)
                {
                    // The first access searches the loaded scenes and caches the result. If no
                    // controller exists, or the cached one was destroyed, the search runs again on
                    // the next access and may return null.
                    instance = FindAnyObjectByType<GP_StepController>();
                }
                return instance;
            }
        }
        #endregion

        public bool IsMoveContents => isMoveContents;

        private UnityAction act_Update, act_FixedUpdate;

        #region 공용 게임 관리 함수
        protected virtual void Start()
        {
            GP_PopupManager.Instance.Set_FadeOff();
        }

        private void Update()
        {
            act_Update?.Invoke();
        }

        private void FixedUpdate()
        {
            act_FixedUpdate?.Invoke();
        }

        public void Set_UpdateEvent(UnityAction act)
        {
            // Removing before adding keeps a delegate registered at most once, so registering the
            // same reference twice does not make it run twice per frame. To remove it later, a
            // caller must keep that same reference, as GP_GroupFish_01 does with its stored field.
            act_Update -= act;
            act_Update += act;
        }
        public void Func_RemoveUpdate(UnityAction act)
        {
            act_Update -= act;
        }
        public void Set_FixedUpdateEvent(UnityAction act)
        {
            act_FixedUpdate -= act;
            act_FixedUpdate += act;
        }
        public void Func_RemoveFixedUpdate(UnityAction act)
        {
            act_FixedUpdate -= act;
        }

        protected void IsPortConnect()
        {
            SerialPort port = GP_ProgramManager.Instance.SerialPort;
            // A missing or closed port starts the connect-wait coroutine; an open port goes
            // straight to Func_AlreadyConnected.
            if (port == null || !port.IsOpen)
            {
                StartCoroutine(Func_ConnectWait());
            }
            else
            {
                Func_AlreadyConnected();
            }
        }

        protected virtual void ItemCatch()
        {
            // 생선 이펙트 출력
            CatchParticle.Play();
        }
        
        //인게임 마무리 결과값 판단
        protected virtual async void MissionResult(bool isSuccess)
        {
            // The roughly one-second delay happens before the result is chosen. Because the method
            // is async void, nothing awaits it, and the caller continues at once.
            await Task.Delay(1000);
            if (isSuccess)
                MissionSuccess();
            else
                MissionFail();
        }
        protected virtual void MissionSuccess()
        {
            Debug.Log("미션 성공");
            // The success particle turns on before the popup opens. In the popup, retry replays
            // the active scene and the other button advances to the next scene.
            SuccessParticle.SetActive(true);

            GP_PopupManager.Instance.ResultPopupShow("미션 성공!",
                                                        "다시하기",
                                                        "다음으로",
                                                        GoToRetry,
                                                        GoToNext,
                                                        false);
        }
        protected virtual void MissionFail()
        {
            Debug.Log("미션 실패");

            GP_PopupManager.Instance.ResultPopupShow("미션 실패!",
                                                        "다시하기",
                                                        "메인으로",
                                                        GoToRetry,
                                                        GoToMain,
                                                        false);
        }

        protected virtual void StepSuccess()
        {
            GP_ProgramManager.Instance.IsEndStep = true;
        }
        //인게임 버튼 결과값 판단
        private void GoToRetry()
        {
            GP_ProgramManager.Instance.Set_LoadScene(SceneManager.GetActiveScene().name);
        }
        private void GoToNext()
        {
            string[] _names = GP_ProgramManager.Instance.name_Scenes;
            // The next scene is the entry after the active one in name_Scenes: with names A, B, C
            // and B active, index 1 becomes 2 and C loads. An active scene missing from the list
            // gives -1 + 1 = 0, and the last scene gives the array length; both cases load Lobby.
            int _next = System.Array.IndexOf(_names, SceneManager.GetActiveScene().name) + 1;
            GP_ProgramManager.Instance.Set_LoadScene(_next > 0 && _next < _names.Length ? _names[_next] : "Lobby");
        }

        private void GoToMain()
        {
            GP_ProgramManager.Instance.Set_LoadScene("Lobby");
        }
        #endregion

        #region 포트 연결 관련 공용 함수
        public virtual void Func_SignCheck(byte sign)
        {

        }
        /// <summary>
        /// 포트가 이미 연결 돼있을 때
        /// </summary>
        protected virtual void Func_AlreadyConnected()
        {

        }
        /// <summary>
        /// 포트 활성화 애니메이션 대기
        /// </summary>
        protected virtual IEnumerator Func_ConnectWait()
        {
            yield return null;
        }

        #endregion

        #region 각 단계별 포트 로직 시퀀스
        public virtual void Set_IdleState()
        {

        }

        /// <summary>
        /// 루트페어리 끄기
        /// </summary>
        public virtual void Func_RootFairyOff()
        {

        }
        #endregion

        public void Func_PayloadReady()
        {
            if (coro_Payload != null)
            {
                StopCoroutine(coro_Payload);
            }
            // Restarting the coroutine keeps only one payload wait running. StartCoroutine runs up
            // to the first yield immediately, so payload is cleared right here, and a value must
            // arrive through Set_PayloadValue after this call.
            coro_Payload = StartCoroutine(Func_CheckPayload());
        }
        public void Set_PayloadValue(string payload)
        {
            this.payload = payload;
        }

        /// <summary>
        /// 포트로부터 페이로드가 입력됐는지 체크하는 코루틴
        /// </summary>
        protected virtual IEnumerator Func_CheckPayload()
        {
            payload = "";

            float waitTime = 0f;
            while (string.IsNullOrEmpty(payload))
            {
                yield return null;
                // The timeout uses scaled frame time. Once it passes 10 seconds, the coroutine
                // ends without changing payloadNum.
                waitTime += Time.deltaTime;

                if (waitTime > 10f)
                    yield break;
            }
            // Only the text before the first dash is kept: "12-3" gives "12", and a payload with
            // no dash is kept whole.
            string[] dataArray = payload.Split('-');
            payloadNum = dataArray[0];
        }


        public virtual void Func_Walk()
        {

        }

        public void Set_NowStageInfo()
        {
            // Records the active scene name, together with this stage's enStage and step_Start, on
            // the program manager.
            GP_ProgramManager.Instance.info_Play = new Info_PlayStage
            {
                name_Scene = SceneManager.GetActiveScene().name,
                stage = this.enStage,
                step = this.step_Start,
            };
        }
    }
}
