// Stand-in for the Unity engine: the UI module (graphics, texts, images, buttons, canvas scaler, raycaster).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public class MaskableGraphic : Graphic { }

    public class Text : MaskableGraphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        public Sprite sprite;
        public Type type;
        public FillMethod fillMethod = FillMethod.Radial360;
        public float fillAmount = 1f;
        public bool preserveAspect;
    }

    public class Selectable : UIBehaviour
    {
        public Graphic targetGraphic;
    }

    /// <summary>The host clicks a button by calling OnPointerClick with a left-button event.</summary>
    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            // Only enabled and activeInHierarchy are checked here. Unity's Button also requires
            // the button to be interactable, including any CanvasGroup above it, before onClick
            // runs.
            if (enabled && gameObject.activeInHierarchy) onClick.Invoke();
        }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        public ScaleMode uiScaleMode;
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
        public Vector2 referenceResolution = new Vector2(800f, 600f);

        /// <summary>Canvas scale for a screen: with ScaleWithScreenSize and MatchWidthOrHeight, the
        /// width and height ratios to the reference resolution blended in log space by the match weight.</summary>
        internal float ScaleFor(int screenWidth, int screenHeight)
        {
            // Expand, Shrink and the other scale modes give 1 in this stub. Unity scales Expand by
            // the smaller and Shrink by the larger of the width and height ratios.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize || screenMatchMode != ScreenMatchMode.MatchWidthOrHeight) return 1f;
            double logW = Math.Log(screenWidth / referenceResolution.x, 2);
            double logH = Math.Log(screenHeight / referenceResolution.y, 2);
            return (float)Math.Pow(2, logW + (logH - logW) * matchWidthOrHeight);
        }
    }

    public class GraphicRaycaster : UIBehaviour { }
}
