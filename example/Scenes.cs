/*
 * Builds in code the object trees that the game's scenes hold and fills their serialized fields by
 * name through Engine.SetField. Obj, Comp, Set, Text, Button and Box are the small builders the
 * rest use; Managers builds the kept managers and popup templates once, Lobby and Step1 build a
 * scene's own objects, and Floor, Character, Put and PortPanel lay out a stage on a grid of one
 * unit per cell. Objects whose components need their fields are mostly created inactive, wired,
 * then activated, so the components' Awake and OnEnable, which Unity runs on activation, find the
 * fields already set.
 */
using System.Collections.Generic;
using System.Linq;
using Allavex;
using Allavex.CodingBlock;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CodingBlock.Example
{
    /// <summary>
    /// The objects that the game's scenes hold, wired as the scenes would wire them (the scenes are not written).
    /// </summary>
    public static class Scenes
    {
        #region Scene building
        /// <summary>
        /// An inactive object is deactivated before it is parented, and SetParent with
        /// worldPositionStays false keeps the identity local transform, so the child sits at its
        /// parent's origin until a local position is set.
        /// </summary>
        public static GameObject Obj(string name, Transform parent = null, bool active = true)
        {
            var go = new GameObject(name);
            if (!active) go.SetActive(false);
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        public static T Comp<T>(string name, Transform parent = null) where T : Component => Obj(name, parent).AddComponent<T>();

        /// <summary>
        /// Assigns each named field in the given order through Engine.SetField and returns the
        /// target for chaining; callers cast values such as (TMP_Text) and (LayerMask) to the
        /// declared field types.
        /// </summary>
        public static T Set<T>(T target, params (string field, object value)[] fields)
        {
            foreach (var f in fields)
            {
                Engine.SetField(target, f.field, f.value);
            }
            return target;
        }

        public static TMP_Text Text(Transform parent, string name, string key = "")
        {
            // Built inactive so GP_TextSetter_TMP is enabled only after its key and target text
            // are set.
            var go = Obj(name, parent, false);
            var txt = go.AddComponent<TextMeshProUGUI>();
            Set(go.AddComponent<GP_TextSetter_TMP>(), ("key", key), ("targetTXT", (TMP_Text)txt));
            go.SetActive(true);
            return txt;
        }

        public static Button Button(Transform parent, string name)
        {
            var go = Obj(name, parent);
            var btn = go.AddComponent<Button>();
            btn.targetGraphic = go.AddComponent<Image>();
            return btn;
        }
        #endregion

        #region Lobby: the managers it keeps, the version check and the login
        /// <summary>
        /// Handles to the kept managers; Managers creates it with new T(), so a subclass with extra
        /// fields can be asked for instead.
        /// </summary>
        public class Persistent
        {
            public GP_ProgramManager Program;
            public GP_PopupManager Popup;
            public GP_Manager_SceneText Text;
            public GP_Manager_Sound Sound;
            public GP_Manager_Setting Setting;
            public GP_Manager_Network Network;
            public GP_AICreditNetwork Credit;
            public Transform View;
        }

        /// <summary>A scene's own Main Camera (not kept: each scene holds one).</summary>
        public static Camera MainCamera()
        {
            var camGo = Obj("Main Camera");
            camGo.tag = "MainCamera";
            return camGo.AddComponent<Camera>();
        }

        /// <summary>The managers that the Lobby scene keeps (the text table, network and credit under the
        /// program manager, the popups and settings under the popup canvas), with the popup templates.</summary>
        public static T Managers<T>() where T : Persistent, new()
        {
            var p = new T();
            // Inactive until the text, network and credit managers are attached under it, so none
            // of its components starts before its children are in place.
            var pm = Obj("ProgramManager", null, false);
            p.Program = pm.AddComponent<GP_ProgramManager>();
            p.Text = Comp<GP_Manager_SceneText>("SceneText", pm.transform);
            p.Network = Comp<GP_Manager_Network>("Network", pm.transform);
            p.Credit = Comp<GP_AICreditNetwork>("Credit", pm.transform);
            pm.SetActive(true);
            // The sound manager stands at the root, outside both the program manager and the
            // canvas.
            p.Sound = Comp<GP_Manager_Sound>("Sound");

            var canvas = Obj("Canvas", null, false);
            canvas.AddComponent<Canvas>();
            p.View = Obj("View", canvas.transform).transform;
            // The templates parent stays inactive, so the result and port popups built under it
            // are not shown; only copies of them, which Program's Watch tells by (Clone), appear
            // as popups.
            var templates = Obj("Templates", canvas.transform, false).transform;

            var result = Obj("ResultPopup", templates);
            // The result popup gets its texts as TMP_Text, while the port popup below gets the
            // GP_TextSetter_TMP on each text object for the same roles.
            var rp = Set(result.AddComponent<GP_ResultPopup>(), ("desText", Text(result.transform, "Des")),
                ("leftButtonText", Text(result.transform, "LeftText")), ("rightButtonText", Text(result.transform, "RightText")),
                ("leftButton", Button(result.transform, "Left")), ("rightButton", Button(result.transform, "Right")));

            var port = Obj("PortPopup", templates);
            var pp = Set(port.AddComponent<GP_PortConnectPopup>(), ("desText", Text(port.transform, "Des").GetComponent<GP_TextSetter_TMP>()),
                ("buttonText", Text(port.transform, "ButtonText").GetComponent<GP_TextSetter_TMP>()),
                ("button", Button(port.transform, "Button")));

            var netBack = Obj("NetworkBack", canvas.transform, false).AddComponent<CanvasGroup>();
            netBack.alpha = 0f;
            p.Popup = Set(canvas.AddComponent<GP_PopupManager>(), ("viewTransform", p.View), ("resultPopup", rp),
                ("portConnectPopup", pp), ("group_NetworkBack", netBack),
                ("img_Fade", Obj("Fade", canvas.transform, false).AddComponent<Image>()));

            var setting = Obj("Setting", canvas.transform, false).AddComponent<CanvasGroup>();
            var dd = Comp<TMP_Dropdown>("Language", canvas.transform);
            // Four language options, in this order, so a dropdown index selects one of them; the
            // template is an inactive RectTransform child.
            dd.options.AddRange(new[] { "한국어", "English", "中文", "日本語" }.Select(s => new TMP_Dropdown.OptionData(s)));
            dd.template = Obj("Template", dd.transform, false).AddComponent<RectTransform>();
            // btn_Close is an array holding one button; it, the volume slider and the version text
            // sit under the inactive setting group.
            p.Setting = Set(Comp<GP_Manager_Setting>("SettingManager", canvas.transform), ("group_Setting", setting),
                ("btn_Close", new[] { Button(setting.transform, "Close") }),
                ("slider_Vol", Comp<Slider>("Volume", setting.transform)), ("dd_Lan", dd),
                ("btn_AutoUpdate", Button(setting.transform, "AutoSave")),
                ("rt_AutoSHandle", Obj("Handle", setting.transform).AddComponent<RectTransform>()),
                ("txt_Version", (TMP_Text)Comp<TextMeshProUGUI>("Version", setting.transform)));

            canvas.SetActive(true);
            return p;
        }

        public class LobbyScene
        {
            public GP_Manager_Lobby Lobby;
            public TMP_InputField Id, Pw;
            public CanvasGroup Login, Select, Tuto;
            /// <summary>
            /// Keyed by the name without the btn_ prefix, e.g. Buttons["Login"] is the lobby's
            /// btn_Login.
            /// </summary>
            public readonly Dictionary<string, Button> Buttons = new Dictionary<string, Button>();
        }

        /// <summary>The lobby's own objects (its camera among them); with a version check it starts the lobby itself, as
        /// the scene does.</summary>
        public static LobbyScene Lobby(bool withVersionCheck)
        {
            var l = new LobbyScene();
            MainCamera();
            var canvas = Comp<Canvas>("LobbyCanvas").transform;
            ((RectTransform)canvas).sizeDelta = new Vector2(1920, 1080);
            l.Login = Comp<CanvasGroup>("Login", canvas);
            l.Select = Comp<CanvasGroup>("SelectContent", canvas);
            l.Tuto = Comp<CanvasGroup>("TutoSelect", canvas);
            // Only the login group is visible at first; the select and tutorial groups start
            // inactive.
            l.Select.gameObject.SetActive(false);
            l.Tuto.gameObject.SetActive(false);
            l.Id = Comp<TMP_InputField>("ID", l.Login.transform);
            l.Pw = Comp<TMP_InputField>("PW", l.Login.transform);
            // The lobby manager's object stays inactive until every field and the optional version
            // check are set, and is activated at the end.
            var go = Obj("Lobby", null, false);
            l.Lobby = go.AddComponent<GP_Manager_Lobby>();
            // Each name gives a button under the canvas and sets the matching field, e.g. ViewPW
            // sets btn_ViewPW.
            foreach (var name in new[] { "Login", "ViewPW", "SignUp", "FindID", "FindPW", "Quit", "LogOut", "Tutorial", "ReturnLobby", "Tuto1", "Tuto2" })
            {
                l.Buttons[name] = Button(canvas, name);
                Engine.SetField(l.Lobby, "btn_" + name, l.Buttons[name]);
            }
            var view = new[] { new Sprite(), new Sprite() };
            l.Buttons["ViewPW"].image.sprite = view[0];
            Set(l.Lobby, ("key_Sound", new[] { "BGM_Lobby" }), ("ipf_ID", l.Id), ("ipf_PW", l.Pw),
                ("tog_RemID", Comp<Toggle>("RemID", canvas)), ("tog_RemPW", Comp<Toggle>("RemPW", canvas)),
                ("spr_ViewPW", view), ("group_LoginPopup", l.Login),
                ("rt_Background", Comp<RectTransform>("Background", canvas)), ("rt_LoginCanv", (RectTransform)canvas),
                ("group_SelectContent", l.Select), ("group_TutoSelect", l.Tuto));
            if (withVersionCheck)
            {
                // The version check is a child of the lobby object and gets the lobby manager as
                // manager_Login, so activating the lobby object starts both.
                Set(Obj("VersionCheck", go.transform).AddComponent<Check_Version>(), ("programName", "codingblock"),
                    ("aPI_Version", "1"), ("manager_Login", l.Lobby));
            }
            go.SetActive(true);
            return l;
        }
        #endregion

        #region Stage: a grid floor, the character on it, the port panel
        public static BoxCollider Box(GameObject go, Vector3 center, Vector3 size, bool trigger = false)
        {
            var box = go.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
            box.isTrigger = trigger;
            return box;
        }

        /// <summary>Ground blocks (one cell = 1 unit, top at y -0.5, Ground layer, each under the block that
        /// GP_BlockSinker lowers) on width x depth cells, less the holes.</summary>
        public static Dictionary<(int x, int z), Transform> Floor(int width, int depth, params (int x, int z)[] holes)
        {
            var blocks = new Dictionary<(int, int), Transform>();
            var floor = Obj("Blocks").transform;
            for (int x = 0; x < width; x++)
            {
                for (int z = 0; z < depth; z++)
                {
                    // Holes are matched by value, so Floor(2, 2, (1, 0)) builds three blocks, at
                    // (0,0), (0,1) and (1,1).
                    if (System.Array.IndexOf(holes, (x, z)) >= 0) continue;
                    var block = Obj($"Block_{x}_{z}", floor).transform;
                    // The block sits at y -1 and its Ground child holds a unit box about the
                    // block's origin, spanning y -1.5 to -0.5.
                    block.localPosition = new Vector3(x, -1f, z);
                    var ground = Obj("Ground", block);
                    ground.layer = LayerMask.NameToLayer("Ground");
                    Box(ground, Vector3.zero, Vector3.one);
                    blocks[(x, z)] = block;
                }
            }
            return blocks;
        }

        /// <summary>The character on (0,0) facing Front: GP_Locomotion, GP_CharacterManager, the three sensors, a Rigidbody,
        /// a body collider, a forward checker one cell ahead looking down, a sinker trigger, an Animator model, a step
        /// particle. Returned inactive, to be started with SetActive(true).</summary>
        public static GP_Locomotion Character()
        {
            // All parts are added while the object is inactive, so no component starts until the
            // caller activates it.
            var go = Obj("Character", null, false);
            var t = go.transform;
            go.AddComponent<Rigidbody>();
            Box(go, new Vector3(0f, 0.5f, 0f), new Vector3(0.8f, 1f, 0.8f));
            var anim = Comp<Animator>("Model", Obj("ModelRoot", t).transform);
            var checker = Obj("ForwardChecker", t).transform;
            // Two units up and one cell ahead; the 90° turn about x points its forward axis
            // straight down, at the cell in front.
            checker.localPosition = new Vector3(0f, 2f, 1f);
            checker.localEulerAngles = new Vector3(90f, 0f, 0f);
            var head = Obj("HeadTop", t).transform;
            head.localPosition = new Vector3(0f, 1.2f, 0f);
            var sinkGo = Obj("Sinker", t);
            // The sinker trigger is 0.5 across, centred 0.75 below the feet, so it spans y -1 to
            // -0.5, the upper half of the ground block under the character.
            Box(sinkGo, new Vector3(0f, -0.75f, 0f), new Vector3(0.5f, 0.5f, 0.5f), true);
            var sinker = Set(sinkGo.AddComponent<GP_BlockSinker>(), ("targetScaler", anim.transform));
            // Every layer mask is built from layer names; the same Obstacle mask also goes to the
            // front sensor.
            var loco = Set(go.AddComponent<GP_Locomotion>(), ("trs_ForwardChecker", checker),
                ("obstacleMask", (LayerMask)LayerMask.GetMask("Obstacle")), ("anim", anim),
                ("ps_Step", Comp<ParticleSystem>("StepFx", t)), ("sinker", sinker),
                ("destinationMask", (LayerMask)LayerMask.GetMask("Destination")), ("itemMask", (LayerMask)LayerMask.GetMask("Item")),
                ("StepMask", (LayerMask)LayerMask.GetMask("Step")), ("trs_HeadTop", head),
                ("trs_ItemPos", Obj("ItemPos", t, false).transform));
            go.AddComponent<GP_CharacterManager>();
            Set(go.AddComponent<GP_SensorFront>(), ("obstacleMask", (LayerMask)LayerMask.GetMask("Obstacle")));
            Set(go.AddComponent<GP_SensorFloor>(), ("trapMask", (LayerMask)LayerMask.GetMask("Trap")), ("debugLog", false));
            Set(go.AddComponent<GP_SensorLight>(), ("shadeMask", (LayerMask)LayerMask.GetMask("Shade")));
            return loco;
        }

        /// <summary>Puts a box on a cell: Obstacle (solid), Destination/Item/Step (triggers), Trap (a plate on the
        /// ground), Shade (a roof).</summary>
        public static GameObject Put(string layer, int x, int z)
        {
            var go = Obj(layer);
            go.layer = LayerMask.NameToLayer(layer);
            go.transform.position = new Vector3(x, 0f, z);
            // A trap box runs y -0.5 to -0.4, a thin plate on the ground top; a shade box runs y
            // 2.5 to 3.5, above the character's head at 1.2.
            if (layer == "Trap") Box(go, new Vector3(0f, -0.45f, 0f), new Vector3(0.9f, 0.1f, 0.9f));
            else if (layer == "Shade") Box(go, new Vector3(0f, 3f, 0f), Vector3.one);
            else Box(go, new Vector3(0f, 0.5f, 0f), layer == "Obstacle" ? Vector3.one : new Vector3(0.9f, 0.9f, 0.9f), layer != "Obstacle");
            return go;
        }

        /// <summary>The port panel (GP_PortController) with its dropdown and buttons.</summary>
        public static GP_PortController PortPanel(bool active)
        {
            // Inactive while its fields are wired; the caller chooses whether it shows. Its Ports
            // dropdown is the one Program fills with the device's port.
            var panel = Obj("PortPanel", null, false);
            var port = Set(panel.AddComponent<GP_PortController>(), ("portDropdown", Comp<TMP_Dropdown>("Ports", panel.transform)),
                ("closeButton", Button(panel.transform, "Close")), ("refreshButton", Button(panel.transform, "Refresh")),
                ("tutorialButton", Button(panel.transform, "Tutorial")), ("btn_Confirm", Button(panel.transform, "Confirm")));
            panel.SetActive(active);
            return port;
        }

        /// <summary>"3D_Step1": GP_Step1 on a 1 x 4 floor, the goal on the last cell, the port panel open.</summary>
        public static void Step1()
        {
            MainCamera();
            // Cells (0,0) to (0,3) with the goal on (0,3); the character starts on (0,0), three
            // cells short of it.
            Floor(1, 4);
            Put("Destination", 0, 3);
            // The hint starts inactive; its Close, Next and Prev buttons and page parent are wired
            // before GP_Step1 receives it.
            var hint = Obj("Hint", null, false);
            Set(hint.AddComponent<GP_Hint>(), ("closeButton", Button(hint.transform, "Close")),
                ("parent_HintIMG", Obj("Pages", hint.transform).transform),
                ("btn_Next", Button(hint.transform, "Next")), ("btn_Prev", Button(hint.transform, "Prev")));
            var stage = Obj("StepController", null, false);
            Set(stage.AddComponent<GP_Step1>(), ("RetryButton", Button(null, "Retry")), ("HintButton", Button(null, "HintButton")),
                ("Hint", hint.GetComponent<GP_Hint>()), ("SuccessParticle", Obj("Success", null, false)),
                ("CatchParticle", Comp<ParticleSystem>("Catch")), ("portController", PortPanel(true)));
            // The character is activated before the stage controller, so its components have
            // started by the time GP_Step1's do.
            Character().gameObject.SetActive(true);
            stage.SetActive(true);
        }
        #endregion
    }
}
