// Stand-in for UnityEngine.UI, UnityEngine.Events and UnityEngine.EventSystems (the engine is not available here):
// plain components that keep text, colour, active state and click listeners; nothing is drawn or laid out.
// UIQuery (stand-in only) lets a host read the visible texts and click a button by its label.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public abstract partial class UnityEventBase { public int GetPersistentEventCount() => 0; }
    public partial class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public int listenerCount => calls.Count;
        public void Invoke() { foreach (var c in calls.ToList()) c?.Invoke(); }
    }
    public partial class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> calls = new();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public int listenerCount => calls.Count;
        public void Invoke(T0 arg0) { foreach (var c in calls.ToList()) c?.Invoke(arg0); }
    }
    public partial class UnityEvent<T0, T1> : UnityEventBase
    {
        readonly List<UnityAction<T0, T1>> calls = new();
        public void AddListener(UnityAction<T0, T1> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 arg0, T1 arg1) { foreach (var c in calls.ToList()) c?.Invoke(arg0, arg1); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }
    public partial class BaseEventData { public EventSystem currentInputModule; public GameObject selectedObject; public BaseEventData(EventSystem eventSystem) { currentInputModule = eventSystem; } }
    public partial class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button; public Vector2 position; public int clickCount = 1; public GameObject pointerPress;
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }
    public partial interface IEventSystemHandler { }
    public partial interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public partial interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public partial interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public partial interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public partial class EventSystem : UIBehaviour
    {
        public static EventSystem current;
        public GameObject currentSelectedGameObject { get; private set; }
        public GameObject firstSelectedGameObject;
        public bool sendNavigationEvents = true;
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        /// <summary>
        /// Both overloads only store the object here, unlike Unity's EventSystem, which also sends
        /// deselect and select events to the old and new objects.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer) => currentSelectedGameObject = selected;
        protected override void OnEnable() { if (current == null) current = this; }
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public partial class Font : Object { public Font() { } public Font(string name) { this.name = name; } }
    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder, sortingLayerID;
        public bool overrideSorting, pixelPerfect;
        public float scaleFactor = 1, planeDistance = 100;
        public Camera worldCamera;
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
        public Canvas rootCanvas { get { Canvas root = this; for (var t = transform.parent; t != null; t = t.parent) if (t.GetComponent<Canvas>() is Canvas c && c) root = c; return root; } }
        /// <summary>
        /// The body is empty, unlike Unity, which forces a layout and geometry update of every
        /// canvas.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }
    public partial class CanvasGroup : Behaviour { public float alpha = 1; public bool interactable = true, blocksRaycasts = true, ignoreParentGroups; }
    public static partial class RectTransformUtility
    {
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = screenPoint;
            if (cam == null) return true;
            var ray = cam.ScreenPointToRay(screenPoint);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float d)) return false;
            worldPoint = ray.GetPoint(d); return true;
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = default;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var w)) return false;
            localPoint = rect.InverseTransformPoint(w); return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam = null) => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p) && rect.rect.Contains(p);
    }
}

namespace UnityEngine.UI
{
    public partial class UIVertex { }
    public partial class VertexHelper
    {
        public readonly List<(Vector3 position, Color32 color, Vector2 uv)> vertices = new();
        public readonly List<int> indices = new();
        public int currentVertCount => vertices.Count;
        public int currentIndexCount => indices.Count;
        public void Clear() { vertices.Clear(); indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => vertices.Add((position, color, uv0));
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
    }

    public abstract partial class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public VertexHelper mesh { get; private set; }
        protected override void OnEnable() => SetAllDirty();
        public virtual void SetAllDirty() => SetVerticesDirty();
        /// <summary>
        /// The mesh is rebuilt at once on each call, unlike Unity, which only marks the graphic for
        /// a rebuild at the next canvas update.
        /// </summary>
        public virtual void SetVerticesDirty() { mesh ??= new VertexHelper(); OnPopulateMesh(mesh); }
        public virtual void SetMaterialDirty() { }
        public virtual void SetLayoutDirty() { }
        protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
        /// <summary>
        /// This stub sets color at once and ignores duration, unlike Unity, which tweens the
        /// CanvasRenderer colour over time and leaves the color field as it is.
        /// </summary>
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => color = targetColor;
        /// <summary>
        /// This stub writes the alpha into color at once, unlike Unity, which tweens the
        /// CanvasRenderer alpha over duration.
        /// </summary>
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => color.a = alpha;
    }
    public abstract partial class MaskableGraphic : Graphic { public bool maskable = true; }
    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite, overrideSprite;
        public Type type;
        public FillMethod fillMethod;
        public float fillAmount = 1;
        public int fillOrigin;
        public bool preserveAspect, fillCenter = true;
    }
    public partial class RawImage : MaskableGraphic { public Texture texture; public Rect uvRect = new(0, 0, 1, 1); }
    public partial class Text : MaskableGraphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool supportRichText = true, resizeTextForBestFit;
    }
    public partial class Mask : UIBehaviour { public bool showMaskGraphic = true; }
    public partial class RectMask2D : UIBehaviour { }
    public abstract partial class BaseMeshEffect : UIBehaviour { }
    public partial class Shadow : BaseMeshEffect { public Color effectColor = new(0, 0, 0, .5f); public Vector2 effectDistance = new(1, -1); public bool useGraphicAlpha = true; }
    public partial class Outline : Shadow { }
    public partial class GraphicRaycaster : UIBehaviour { public bool ignoreReversedGraphics = true; }

    public partial struct ColorBlock { public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor; public float colorMultiplier, fadeDuration; public static ColorBlock defaultColorBlock => new() { normalColor = Color.white, highlightedColor = new(.96f, .96f, .96f), pressedColor = new(.78f, .78f, .78f), selectedColor = new(.96f, .96f, .96f), disabledColor = new(.78f, .78f, .78f, .5f), colorMultiplier = 1, fadeDuration = .1f }; }
    public partial class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable = true;
        public Graphic targetGraphic;
        public Transition transition = Transition.ColorTint;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent) { var g = t.GetComponent<CanvasGroup>(); if (g && g.enabled && !g.interactable) return false; if (g && g.ignoreParentGroups) break; }
            return true;
        }
        public virtual void Select() { if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject); }
    }
    public partial class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public partial class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new();
        // Stand-in: a click only counts on an active, enabled, interactable button, as on the real one.
        public virtual bool Press() { if (!IsActive() || !IsInteractable()) return false; onClick.Invoke(); return true; }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData == null || eventData.button == PointerEventData.InputButton.Left) Press(); }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }
    public partial class Toggle : Selectable, IPointerClickHandler
    {
        public partial class ToggleEvent : UnityEvent<bool> { }
        bool on;
        public ToggleEvent onValueChanged = new();
        public bool isOn { get => on; set { if (on == value) return; on = value; onValueChanged.Invoke(value); } }
        public void SetIsOnWithoutNotify(bool value) => on = value;
        /// <summary>
        /// This stub flips the toggle for any pointer button, unlike Unity's Toggle, which reacts
        /// only to the left button.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) { if (IsActive() && IsInteractable()) isOn = !isOn; }
    }

    // Stand-in only: what a player would see and click. A text is visible when its component is enabled, its object
    // is live and active in the hierarchy, and no CanvasGroup above it has alpha 0. Clicking by label finds a visible
    // Button (or subclass) whose own texts (children, rich-text tags removed) match the label, exactly first
    // (case-insensitive), else by containment, and presses it.
    public static partial class UIQuery
    {
        static readonly Regex Tags = new("<[^>]*>");
        public static string Plain(string s) => Tags.Replace(s ?? "", "").Trim();
        static bool Shown(Component c)
        {
            if (!c || !c.gameObject.alive || !c.gameObject.activeInHierarchy || c is Behaviour b && !b.enabled) return false;
            for (var t = c.transform; t != null; t = t.parent) { var g = t.GetComponent<CanvasGroup>(); if (g && g.enabled && g.alpha <= 0) return false; if (g && g.ignoreParentGroups) break; }
            return true;
        }
        static string TextOf(Component c) => c is TMPro.TMP_Text t ? t.text : c is Text x ? x.text : null;
        static IEnumerable<Component> TextComponents(GameObject root) => root.GetComponentsInChildren<Component>().Where(c => c is TMPro.TMP_Text || c is Text);
        public static IEnumerable<Component> VisibleTextComponents() => GameObject.objects.Where(g => g.alive && g.activeInHierarchy).SelectMany(g => g.components).Where(c => (c is TMPro.TMP_Text || c is Text) && Shown(c) && !string.IsNullOrWhiteSpace(TextOf(c))).ToList();
        public static List<string> VisibleTexts() => VisibleTextComponents().Select(c => Plain(TextOf(c))).ToList();
        public static string LabelOf(Selectable s) => string.Join(" ", TextComponents(s.gameObject).Where(Shown).Select(c => Plain(TextOf(c))).Where(t => t.Length > 0));
        public static List<Button> VisibleButtons() => GameObject.objects.Where(g => g.alive && g.activeInHierarchy).SelectMany(g => g.components.OfType<Button>()).Where(b => Shown(b)).ToList();
        public static Button FindButton(string label)
        {
            var all = VisibleButtons().Select(b => (b, l: LabelOf(b))).ToList();
            return all.FirstOrDefault(x => string.Equals(x.l, label, StringComparison.OrdinalIgnoreCase)).b
                ?? all.FirstOrDefault(x => x.l.Contains(label, StringComparison.OrdinalIgnoreCase)).b;
        }
        public static bool Click(string label) { var b = FindButton(label); return b && b.Press(); }
        public static bool Type(string fieldName, string text)
        {
            var f = GameObject.objects.Where(g => g.alive && g.activeInHierarchy).SelectMany(g => g.components.OfType<TMPro.TMP_InputField>()).FirstOrDefault(i => Shown(i) && (i.name == fieldName || fieldName == null));
            if (!f) return false; f.Submit(text); return true;
        }
    }
}
