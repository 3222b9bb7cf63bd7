// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events): images,
// a button whose click the event system raises when the left mouse button is pressed over it,
// the selected object, and a layout rebuild that stacks the active children top-down.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public sealed class UnityAction
    {
        private System.Action _action;
        public void Invoke() => _action();
        public static implicit operator UnityAction(System.Action action) => new UnityAction { _action = action };
    }

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() { foreach (UnityAction call in _listeners.ToArray()) call.Invoke(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public sealed class EventSystem : UIBehaviour
    {
        public EventSystem() => current = this;
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        /// <summary>
        /// onClick fires in the frame the left button goes down, for every button under the
        /// pointer, ignoring raycastTarget, while Unity clicks on release, on the topmost target.
        /// </summary>
        private void Update()
        {
            Mouse mouse = Mouse.current;
            if (!mouse.leftButton.wasPressedThisFrame) return;
            foreach (Button button in Resources.FindObjectsOfTypeAll<Button>())
                if (button.isActiveAndEnabled && button.interactable && RectTransformUtility.RectangleContainsScreenPoint(
                        (RectTransform)button.transform, mouse.position.ReadValue(), null))
                    button.onClick.Invoke();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : EventSystems.UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Selectable : EventSystems.UIBehaviour
    {
        public enum Transition { None, ColorTint }
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;
    }

    public sealed class Button : Selectable
    {
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
        public sealed class ButtonClickedEvent : UnityEvent { }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Children are stacked by sizeDelta.y with no regard to layout groups, padding or spacing,
        /// while Unity rebuilds through the layout components.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            float y = 0f;
            for (int i = 0; i < layoutRoot.childCount; i++)
            {
                var child = (RectTransform)layoutRoot.GetChild(i);
                if (!child.gameObject.activeSelf) continue;
                child.anchoredPosition = new Vector2(child.anchoredPosition.x, -y);
                y += child.sizeDelta.y;
            }
        }
    }
}
