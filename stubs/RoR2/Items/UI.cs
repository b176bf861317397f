// Stand-in for the game's UI (RoR2.UI; the game is not available here): the run HUD with its main container, buttons,
// per-user event systems, tooltips, the objective panel, position indicators, and the lobby's character-select screen
// with its ready button. Nothing is drawn: these are plain UI object trees that the plug-in attaches to.
// Stand-in only: CharacterSelectController.Open (the lobby) and HUD.Create / HUD.DestroyAll (a run's HUD).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace RoR2
{
    public partial class GenericObjectiveProvider : MonoBehaviour
    {
        public static readonly List<GenericObjectiveProvider> instancesList = new();
        public string objectiveToken;
        public bool markCompletedOnRetired = true;
        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);
    }

    // The application's root object (kept across scenes; made on first use).
    public partial class RoR2Application : MonoBehaviour
    {
        static RoR2Application current;
        public static RoR2Application instance
        {
            get
            {
                // A missing instance is created here on first read and kept across scenes, unlike
                // the game, whose RoR2Application object is set up by the game itself rather than
                // by reading this property.
                if (!current) { var go = new GameObject("Application", typeof(RoR2Application)); DontDestroyOnLoad(go); current = go.GetComponent<RoR2Application>(); }
                return current;
            }
        }
    }

    public partial class CameraRigController : MonoBehaviour
    {
        public Camera uiCam;
        public LocalUser localUserViewer;
    }

    // The lobby's networked state: the selected game mode (stand-in: its run starts when the host is ready).
    public partial class PreGameController : NetworkBehaviour
    {
        public static PreGameController instance;
        public GameModeIndex gameModeIndex;
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
        public void StartRun()
        {
            if (!NetworkServer.active) return;
            var mode = GameModeCatalog.GetGameModePrefabComponent(gameModeIndex);
            int players = NetworkUser.readOnlyInstancesList.Count(u => u && u.isParticipating);
            foreach (var select in UnityEngine.Object.FindObjectsOfType<CharacterSelectController>()) Destroy(select.transform.root.gameObject);
            NetworkServer.Destroy(gameObject);
            instance = null;
            StubGame.StartRun(mode.gameObject, Math.Max(1, players));
        }
    }
}

namespace RoR2.UI
{
    public partial class MPEventSystem : MonoBehaviour
    {
        public LocalUser localUser;
        public GameObject currentSelectedGameObject;
        public TooltipController currentTooltip;
    }

    public partial class MPEventSystemLocator : MonoBehaviour
    {
        /// <summary>
        /// Every locator in this stub returns the first local user's event system, so with several
        /// local users they all share one; the game's locator resolves the event system of the user
        /// its own UI belongs to.
        /// </summary>
        public MPEventSystem eventSystem => LocalUserManager.GetFirstLocalUser()?.eventSystem;
    }

    public partial class MPButton : Button { public bool allowAllEventSystems; }
    public partial class CursorOpener : MonoBehaviour { }

    public partial struct TooltipContent
    {
        public string titleToken, bodyToken, overrideTitleText, overrideBodyText;
        public Color titleColor, bodyColor;
        public string GetTitleText() => overrideTitleText ?? Language.GetString(titleToken);
        public string GetBodyText() => overrideBodyText ?? Language.GetString(bodyToken);
    }
    public partial class TooltipProvider : MonoBehaviour
    {
        public TooltipContent content;
        public void SetContent(TooltipContent tooltipContent) => content = tooltipContent;
    }
    public partial class TooltipController : MonoBehaviour { public RectTransform tooltipCenterTransform; }

    public partial class PositionIndicator : MonoBehaviour
    {
        public Transform targetTransform;
        public GameObject insideViewObject, outsideViewObject;
        public bool shouldRotateOutsideViewObject;
    }

    public partial class UICamera : MonoBehaviour
    {
        public static event Action<UICamera> onUICameraPreCull;
        public Camera camera;
        public CameraRigController cameraRigController;
        // Stand-in only: the frame's pre-cull moment (nothing is rendered; a host or test may call it).
        public void PreCull() => onUICameraPreCull?.Invoke(this);
    }

    // Lists the current objective lines from the enabled objective providers and shows them in its text.
    public partial class ObjectivePanelController : MonoBehaviour
    {
        public readonly List<string> objectiveLines = new();
        void Update()
        {
            objectiveLines.Clear();
            objectiveLines.AddRange(GenericObjectiveProvider.instancesList.Where(p => p && p.isActiveAndEnabled && !string.IsNullOrEmpty(p.objectiveToken)).Select(p => Language.GetString(p.objectiveToken)));
            var text = GetComponent<TextMeshProUGUI>();
            if (text) text.text = objectiveLines.Count > 0 ? "OBJECTIVE: " + string.Join(" / ", objectiveLines) : "";
        }
    }

    public partial class HUD : MonoBehaviour
    {
        static readonly List<HUD> list = new();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = list.AsReadOnly();
        public GameObject mainContainer, mainUIPanel;
        public LocalUser localUserViewer;
        public CameraRigController cameraRigController;
        public ObjectivePanelController objectivePanelController;
        public TextMeshProUGUI moneyText;
        void OnEnable() => list.Add(this);
        void Update() { var master = localUserViewer?.cachedMaster; if (moneyText) moneyText.text = "$" + (master ? master.money : 0); }
        void OnDisable() => list.Remove(this);

        static GameObject Child(Transform parent, string name, params Type[] types)
        {
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(types).ToArray());
            go.transform.SetParent(parent, false);
            go.layer = 5;
            return go;
        }
        // Stand-in only: the HUD of one local user for a run, with the run's info panel (made for every local user when a
        // run starts, removed when it ends; see ItemsContent).
        public static HUD Create(LocalUser viewer)
        {
            if (list.FirstOrDefault(h => h && h.localUserViewer == viewer) is HUD existing) return existing;
            var rig = new GameObject("Main Camera(Clone)", typeof(CameraRigController));
            var cameraRig = rig.GetComponent<CameraRigController>(); cameraRig.localUserViewer = viewer;
            var uiCameraObject = new GameObject("UICamera", typeof(Camera), typeof(UICamera));
            uiCameraObject.transform.SetParent(rig.transform, false);
            var uiCamera = uiCameraObject.GetComponent<UICamera>(); uiCamera.camera = cameraRig.uiCam = uiCameraObject.GetComponent<Camera>(); uiCamera.cameraRigController = cameraRig;
            var root = new GameObject("HUDSimple(Clone)", typeof(RectTransform), typeof(Canvas));
            root.layer = 5; DontDestroyOnLoad(root); DontDestroyOnLoad(rig);
            var main = Child(root.transform, "MainContainer");
            var panel = Child(main.transform, "MainUIArea");
            var money = Child(panel.transform, "MoneyText", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            money.text = "$0";
            var objectives = Child(panel.transform, "ObjectivePanel", typeof(TextMeshProUGUI), typeof(ObjectivePanelController));
            if (Run.instance && Run.instance.uiPrefab) UnityEngine.Object.Instantiate(Run.instance.uiPrefab, panel.transform, false);
            var hud = root.AddComponent<HUD>();
            hud.mainContainer = main; hud.mainUIPanel = panel; hud.localUserViewer = viewer; hud.cameraRigController = cameraRig;
            hud.objectivePanelController = objectives.GetComponent<ObjectivePanelController>(); hud.moneyText = money;
            return hud;
        }
        public static void DestroyAll()
        {
            foreach (var hud in list.ToArray()) { if (hud.cameraRigController) Destroy(hud.cameraRigController.gameObject); Destroy(hud.gameObject); }
        }
    }

    // The survivor-selection screen: a canvas with the ready (and unready) button of the first local user.
    public partial class CharacterSelectController : MonoBehaviour
    {
        public MPButton readyButton, unreadyButton;

        static MPButton Button(Transform parent, string name, string label, Vector2 position)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(MPButton));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(1f, 0f);
            rect.anchoredPosition = position; rect.sizeDelta = new Vector2(300f, 60f);
            var button = go.GetComponent<MPButton>(); button.targetGraphic = go.GetComponent<Image>();
            var text = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            text.transform.SetParent(go.transform, false);
            text.GetComponent<TextMeshProUGUI>().text = label;
            return button;
        }
        // Stand-in only: opens the lobby for a game mode with `players` users (the first is the local user, made from
        // `profileName` when no local user exists), starting the host first if needed; the ready button starts the run.
        public static CharacterSelectController Open(GameModeIndex gameModeIndex, int players = 1, string profileName = "Player")
        {
            if (!NetworkServer.active) RoR2.Networking.NetworkManagerSystem.StartHost();
            var local = LocalUserManager.GetFirstLocalUser() ?? LocalUserManager.AddUser(profileName);
            if (!local.currentNetworkUser) NetworkUser.Create(profileName, local);
            for (int i = NetworkUser.readOnlyInstancesList.Count; i < players; i++) NetworkUser.Create("Player " + (i + 1));
            if (!PreGameController.instance)
            {
                var lobby = new GameObject("PreGameController", typeof(NetworkIdentity), typeof(PreGameController));
                lobby.GetComponent<PreGameController>().gameModeIndex = gameModeIndex;
                NetworkServer.Spawn(lobby);
            }
            var root = new GameObject("CharacterSelectUI", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster), typeof(MPEventSystemLocator), typeof(CharacterSelectController));
            root.layer = 5;
            var title = new GameObject("SurvivorName", typeof(RectTransform), typeof(TextMeshProUGUI));
            title.transform.SetParent(root.transform, false);
            title.GetComponent<TextMeshProUGUI>().text = "Choose your survivor";
            var select = root.GetComponent<CharacterSelectController>();
            select.readyButton = Button(root.transform, "ReadyButton", "READY", new Vector2(-40f, 120f));
            select.unreadyButton = Button(root.transform, "UnreadyButton", "NOT READY", new Vector2(-40f, 120f));
            select.unreadyButton.gameObject.SetActive(false);
            select.readyButton.onClick.AddListener(() => { if (PreGameController.instance) PreGameController.instance.StartRun(); });
            foreach (var t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = root.layer;
            return select;
        }
    }
}
