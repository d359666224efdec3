// Stand-in for Unity's UI (UnityEngine.UI and UnityEngine.EventSystems), which can't be had here:
// the members that the plug-in calls, as plain state that nothing draws. The host plays the event
// system's part: it sets the selected object and calls the drag handlers.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color;
        public bool raycastTarget = true;
    }

    public sealed class Image : Graphic
    {
    }

    public sealed class InputField : MonoBehaviour
    {
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem
    {
        public static EventSystem current;

        // The UI object that has the focus, such as a text field being typed in.
        public GameObject currentSelectedGameObject;
    }

    public sealed class PointerEventData
    {
        public enum InputButton
        {
            Left,
            Right,
            Middle
        }

        public InputButton button;
        public Vector2 position;
        public Camera pressEventCamera;
    }

    public interface IBeginDragHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }
}
