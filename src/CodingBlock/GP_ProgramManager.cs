/*
 * Persistent singleton holding session flags and settings that other components read, such as
 * IsEndStep, IsEvent and moveDelper in GP_PacketManager. It owns the serial packet manager and
 * closes its port on destroy. Scene loads pass through an intermediate "Middle" scene, with
 * registered callbacks invoked before each load and after each active-scene change.
 */
using System.IO.Ports;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Video;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Allavex.CodingBlock
{
    /// <summary>
    /// Plain data holder for the stage, step and scene name to play.
    /// </summary>
    public class Info_PlayStage
    {
        public Stage stage;
        public Step step;
        public string name_Scene;
    }
    public class GP_ProgramManager : MonoBehaviour
    {
        private GP_PacketManager packetManager;
        public static GP_ProgramManager Instance { get; private set; }
        public SerialPort SerialPort;
        public User user;
        public string nowContents = "";

        public Info_PlayStage info_Play;

        /// <summary>
        /// IsEvent and IsEndStep make GP_PacketManager.RecvPacket drop incoming frames; an incoming
        /// CT_EndStep frame clears IsEndStep.
        /// </summary>
        public bool IsStartStep = false;
        public bool IsEvent = false;
        public bool IsEndStep = false;
        public bool IsWaitSignal = false;
        public bool isMute = false;

        public bool IsPause = false;

        public int PacketTimeoutSec = 10;
        public string name_BeforeScene = "";

        /// <summary>
        /// Multiplier for reply delays in GP_PacketManager; 0.5 halves them.
        /// </summary>
        [SerializeField] public float moveDelper = 0.5f;

        // Debug
        public int startStageNum = 1;
        public int startStep = 0;

        public string[] name_Scenes;


        private UnityAction act_SceneReloaded;
        private UnityAction act_SceneReloading;

        public bool IsAutoSave = true;

        private string name_AfterScene;
        private void Awake()
        {
            // 싱글톤 초기화
            if (Instance == null)
            {
                Instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else if (Instance != this)
            {
                // Destroy is deferred, so a duplicate still subscribes below, and its OnDestroy
                // then removes that subscription.
                Destroy(gameObject);
            }

            SceneManager.activeSceneChanged += Func_ActiveSceneChanged;
        }

        private void Start()
        {
            GP_Manager_Setting.Inn.Func_Start();
            Application.targetFrameRate = 60;
        }
        private void Func_ActiveSceneChanged(Scene arg0, Scene arg1)
        {
            if (act_SceneReloaded != null)
            {
                Func_ActionChecker(act_SceneReloaded, out act_SceneReloaded);
            }

            act_SceneReloaded?.Invoke();
        }

        /// <summary>
        /// Each call builds a new GP_PacketManager and starts its read coroutine on this object, so
        /// reading stops if this object is destroyed.
        /// </summary>
        public void SetSerialPort(SerialPort serialPort)
        {
            SerialPort = serialPort;
            packetManager = new GP_PacketManager(serialPort);
            StartCoroutine(packetManager.SerialReadRoutine()); 
        }

        void OnDestroy()
        {
            SceneManager.activeSceneChanged -= Func_ActiveSceneChanged;
            packetManager?.CloseSerialPort();
        }

        /// <summary>
        /// Walks the invocation list from the end, removes any null entries and returns the result
        /// through _checked.
        /// </summary>
        private void Func_ActionChecker(UnityAction _target, out UnityAction _checked)
        {
            var _act = _target?.GetInvocationList();
            if (_act != null)
            {
                for (int i = _act.Length - 1; i >= 0; i--)
                {
                    if (_act[i] == null)
                    {
                        _target -= (UnityAction)_act[i];
                    }
                }
            }
            _checked = _target;
        }



        /// <summary>
        /// Loads in two phases. A given name is stored and "Middle" loads first; a later call with
        /// null or empty loads the stored name and clears it. For example, Set_LoadScene("Stage1")
        /// loads Middle, then Set_LoadScene(null) loads Stage1.
        /// </summary>
        public void Set_LoadScene(string sceneName)
        {
            if (act_SceneReloading != null)
            {
                Func_ActionChecker(act_SceneReloading, out act_SceneReloading);
            }
            act_SceneReloading?.Invoke();

            if (string.IsNullOrEmpty(sceneName))
            {
                var _name = name_AfterScene;
                name_AfterScene = "";
                SceneManager.LoadScene(_name);
            }
            else
            {
                name_AfterScene = sceneName;
                SceneManager.LoadScene("Middle");
            }
        }

        /// <summary>
        /// Removing before adding keeps the same delegate from being registered twice.
        /// Registrations persist across scene changes, since nothing clears them.
        /// </summary>
        public void Set_SceneChangedAct(UnityAction act)
        {
            act_SceneReloaded -= act;
            act_SceneReloaded += act;
        }

        public void Set_SceneChangingAct(UnityAction act)
        {
            act_SceneReloading -= act;
            act_SceneReloading += act;
        }
    }
}
