// Stand-in for the Unity engine: canvases, sprites and the UI components as plain data. A Button,
// Toggle or InputField reacts to the pointer and key calls the caller makes through EventSystems.Pointer.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public bool overrideSorting;
        public int sortingLayerID;
        public Camera worldCamera;
        public float referencePixelsPerUnit = 100f;
        /// <summary>Its pixels per unit of its rect; nothing scales the screen here.</summary>
        public float scaleFactor = 1f;
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c) top = c;
                return top;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
        public bool ignoreParentGroups;
    }

    public class Camera : Behaviour
    {
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    /// <summary>What a graphic is drawn with: only its name.</summary>
    public class Material : Object { }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    /// <summary>A texture: its size and, while readable, its pixels.</summary>
    public class Texture2D : Texture
    {
        Color[] _pixels;
        public bool isReadable { get; private set; } = true;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        /// <summary>
        /// format and mipChain are ignored here, while Unity creates the texture in the given
        /// format, with mipmaps when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public void SetPixels(Color[] colors) => _pixels = colors;
        /// <summary>
        /// Nothing is uploaded in this stub, unlike Unity, where Apply sends the set pixels to the
        /// GPU. Only makeNoLongerReadable has an effect here, and it drops the stored pixels.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (!makeNoLongerReadable) return;
            _pixels = null;
            isReadable = false;
        }
    }

    /// <summary>A picture: only its name, size and border are kept (no pixels are drawn).</summary>
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        /// <summary>
        /// extrude and meshType are ignored here, while Unity builds the sprite's mesh from them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public enum SpriteMeshType { FullRect, Tight }

}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>The canvas it is drawn on.</summary>
        public Canvas canvas => GetComponentInParent<Canvas>(true);
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
    }

    /// <summary>What draws a graphic: here only its alpha.</summary>
    public sealed class CanvasRenderer : Component
    {
        float _alpha = 1f;
        public void SetAlpha(float alpha) => _alpha = alpha;
        public float GetAlpha() => _alpha;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, disabledColor;
        /// <summary>
        /// Every state is plain white in this stub. Unity's default block makes the highlighted,
        /// pressed and disabled colors greyer, makes the disabled one half transparent, and also
        /// sets a color multiplier and a fade duration.
        /// </summary>
        public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, disabledColor = Color.white };
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite;
        public Type type;
        /// <summary>A filled image's share drawn, from 0 to 1, and how it fills.</summary>
        public float fillAmount = 1f;
        public FillMethod fillMethod = FillMethod.Radial360;
        public int fillOrigin;
        public bool fillClockwise = true;
        public bool preserveAspect;
        public float pixelsPerUnitMultiplier = 1f;
    }

    /// <summary>A texture drawn as it is.</summary>
    public class RawImage : MaskableGraphic
    {
        public Texture texture;
    }

    public class Text : MaskableGraphic
    {
        public string text = "";
    }

    /// <summary>An outline drawn around a graphic while enabled.</summary>
    public class Outline : UIBehaviour { }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Image image;
        public ColorBlock colors = ColorBlock.defaultColorBlock;

        protected bool Usable() => isActiveAndEnabled && IsInteractable();

        /// <summary>Interactable, and no canvas group above it forbids it.</summary>
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g && !g.interactable) return false;
                if (g && g.ignoreParentGroups) break;
            }
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && Usable()) onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        bool _on;
        public bool isOn
        {
            get => _on;
            set { if (_on == value) return; _on = value; onValueChanged.Invoke(value); }
        }
        public void SetIsOnWithoutNotify(bool value) => _on = value;
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && Usable()) isOn = !isOn;
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged = new SliderEvent();
        public float minValue, maxValue = 1f;
        float _value;
        public float value
        {
            get => _value;
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (v == _value) return;
                _value = v;
                onValueChanged.Invoke(v);
            }
        }
        public void SetValueWithoutNotify(float v) => _value = Mathf.Clamp(v, minValue, maxValue);
    }

    /// <summary>A scrolled view: only the content it scrolls.</summary>
    public class ScrollRect : UIBehaviour
    {
        public RectTransform content;
    }

    /// <summary>A text field: its text (setting it tells onValueChanged and its text component), and the graphics it draws with.</summary>
    public class InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public Text textComponent;
        public Graphic placeholder;
        public Color selectionColor = new Color(0.66f, 0.81f, 1f, 0.75f);
        /// <summary>Whether it has the keys; the caller sets it, as it sets Input.</summary>
        public bool isFocused { get; set; }
        string _text = "";
        public string text
        {
            get => _text;
            set
            {
                value ??= "";
                if (_text == value) return;
                _text = value;
                if (textComponent) textComponent.text = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800, 600);
        public float matchWidthOrHeight;
        public float referencePixelsPerUnit = 100f;
    }

    public class GraphicRaycaster : UIBehaviour { }
}

namespace UnityEngine
{
    /// <summary>An animation state machine: only its parameters are kept.</summary>
    public class Animator : Behaviour
    {
        readonly System.Collections.Generic.Dictionary<string, bool> _bools = new System.Collections.Generic.Dictionary<string, bool>();
        public bool GetBool(string name) => _bools.TryGetValue(name, out bool v) && v;
        /// <summary>
        /// Any name is stored here. Unity only sets a parameter its controller defines and warns on
        /// other names.
        /// </summary>
        public void SetBool(string name, bool value) => _bools[name] = value;
    }
}
