// Plain stand-in for the engine's UI system (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events):
// graphics build their vertex lists, controls keep their state and raise their events. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in listeners.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }

    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        private void Awake() { current = this; }
        /// <summary>
        /// Does nothing here; Unity's EventSystem records the object as selected and sends deselect
        /// and select events.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) { }
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        /// <summary>Host: what the last OnPopulateMesh built.</summary>
        public readonly List<Vector2> Positions = new List<Vector2>();
        public readonly List<Color> Colors = new List<Color>();
        public readonly List<int> Indices = new List<int>();

        public int currentVertCount { get { return Positions.Count; } }

        public void Clear() { Positions.Clear(); Colors.Clear(); Indices.Clear(); }
        /// <summary>
        /// The uv is dropped here; Unity's VertexHelper keeps it with the position and colour.
        /// </summary>
        public void AddVert(Vector2 position, Color color, Vector2 uv) { Positions.Add(position); Colors.Add(color); }
        public void AddTriangle(int idx0, int idx1, int idx2) { Indices.Add(idx0); Indices.Add(idx1); Indices.Add(idx2); }
    }

    public abstract class Graphic : Behaviour
    {
        internal bool Dirty = true;

        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
        /// <summary>Host: the mesh built at the end of the last frame that found the vertices dirty.</summary>
        public VertexHelper Mesh { get; private set; }

        public void SetVerticesDirty() { Dirty = true; }
        protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }

        internal void Rebuild()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            Mesh = vh;
            Dirty = false;
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Text : MaskableGraphic
    {
        public Font font { get; set; }
        public string text { get; set; } = "";
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Mask : Behaviour
    {
        public bool showMaskGraphic { get; set; }
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : Behaviour { }

    public struct ColorBlock
    {
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color disabledColor { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None }
        public Mode mode { get; set; }
    }

    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public UnityEvent onClick { get; } = new UnityEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            // eventData is not read, so callers pass null; Unity's Button first returns unless the
            // click came from the left button.
            if (isActiveAndEnabled && interactable) onClick.Invoke();
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, IntegerNumber }
        public enum LineType { SingleLine }

        private string value = "";

        public UnityEvent<string> onValueChanged { get; } = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit { get; } = new UnityEvent<string>();
        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public LineType lineType { get; set; }
        public bool isFocused { get; private set; }

        public string text
        {
            get { return value; }
            set
            {
                // Only the length limit applies here; Unity's InputField also drops characters its
                // content type rejects, such as letters in an IntegerNumber field.
                string next = Limit(value);
                if (next == this.value) return;
                this.value = next;
                onValueChanged.Invoke(next);
            }
        }

        public void SetTextWithoutNotify(string input) { value = Limit(input); }

        /// <summary>Host: focus, as a click into an enabled field gives it.</summary>
        public void ActivateInputField() { if (isActiveAndEnabled && interactable) isFocused = true; }

        /// <summary>Host: the edit ends.</summary>
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(value);
        }

        private string Limit(string input)
        {
            input = input ?? "";
            return characterLimit > 0 && input.Length > characterLimit ? input.Substring(0, characterLimit) : input;
        }
    }

    public class ScrollRect : Behaviour
    {
        public enum MovementType { Clamped }

        public bool horizontal { get; set; }
        public bool vertical { get; set; }
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; }
        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public UnityEvent<Vector2> onValueChanged { get; } = new UnityEvent<Vector2>();

        /// <summary>
        /// Empty because nothing moves by inertia here; Unity's ScrollRect sets its velocity to
        /// zero.
        /// </summary>
        public void StopMovement() { }

        /// <summary>1 is the top (content at 0), 0 the bottom (content moved up by its overhang).</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                float overhang = Overhang();
                return overhang <= 0f ? 1f : 1f - content.anchoredPosition.y / overhang;
            }
            set
            {
                value = Mathf.Clamp01(value);
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - value) * Math.Max(0f, Overhang()));
                // Raised at once and on every set; Unity's ScrollRect raises it from LateUpdate,
                // and only once the content has moved.
                onValueChanged.Invoke(new Vector2(0f, value));
            }
        }

        private float Overhang() { return content.rect.height - viewport.rect.height; }
    }
}
