// Stand-in for the Unity engine: UnityEvent and the pointer events. Unity's input module is not
// rebuilt; `Pointer` (this stand-in's own) hands an event to the handlers as the module would:
// enter/exit on the object, click/down/up/scroll to the nearest object up the tree that handles it.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal abstract void Clear();
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void RemoveListener(UnityAction call) => _calls.Remove(call);
        internal override void Clear() => _calls.Clear();
        public void Invoke()
        {
            foreach (UnityAction a in _calls.ToArray())
                try { a(); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _calls.Remove(call);
        internal override void Clear() => _calls.Clear();
        public void Invoke(T0 arg)
        {
            foreach (UnityAction<T0> a in _calls.ToArray())
                try { a(arg); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    /// <summary>The scene's event system; the stand-in keeps none, so current stays null. It holds the selected object.</summary>
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }

    public class PointerEventData
    {
        public PointerEventData() { }
        /// <summary>
        /// The event system passed in is ignored here, while Unity's constructor keeps it on the
        /// event data.
        /// </summary>
        public PointerEventData(EventSystem eventSystem) { }
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
        public Vector2 position;
        public GameObject pointerEnter;
        public GameObject pointerPress;
        public GameObject pointerDrag;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }

    /// <summary>Sends an event to the handlers of one object.</summary>
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, PointerEventData eventData);
        public static readonly EventFunction<IPointerEnterHandler> pointerEnterHandler = (h, e) => h.OnPointerEnter(e);
        public static readonly EventFunction<IPointerExitHandler> pointerExitHandler = (h, e) => h.OnPointerExit(e);
        public static readonly EventFunction<IPointerDownHandler> pointerDownHandler = (h, e) => h.OnPointerDown(e);
        public static readonly EventFunction<IPointerUpHandler> pointerUpHandler = (h, e) => h.OnPointerUp(e);
        public static readonly EventFunction<IPointerClickHandler> pointerClickHandler = (h, e) => h.OnPointerClick(e);
        public static readonly EventFunction<IBeginDragHandler> beginDragHandler = (h, e) => h.OnBeginDrag(e);
        public static readonly EventFunction<IDragHandler> dragHandler = (h, e) => h.OnDrag(e);
        public static readonly EventFunction<IEndDragHandler> endDragHandler = (h, e) => h.OnEndDrag(e);
        public static readonly EventFunction<IDropHandler> dropHandler = (h, e) => h.OnDrop(e);

        /// <summary>True when the object had a handler.</summary>
        public static bool Execute<T>(GameObject target, PointerEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            // Handlers are taken from every component of the target with no check that the object
            // is active or the component enabled, and a handler's exception propagates to the
            // caller. Unity's ExecuteEvents skips inactive or disabled handlers, returns false for
            // an inactive target, and logs each handler's exception instead.
            T[] handlers = target.GetComponents<T>();
            foreach (T h in handlers) functor(h, eventData);
            return handlers.Length > 0;
        }
    }

    /// <summary>Hands a pointer event to the handlers, as Unity's input module would.</summary>
    public static class Pointer
    {
        static GameObject _over;

        static PointerEventData Data(GameObject target, PointerEventData.InputButton button) =>
            new PointerEventData { button = button, position = Input.mousePosition, pointerEnter = _over, pointerPress = target };

        static T Handler<T>(GameObject target) where T : class
        {
            for (Transform t = target.transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.GetComponent<T>() != null) return t.GetComponent<T>();
            return null;
        }

        /// <summary>The pointer moves onto an object (and off the one it was on).</summary>
        public static void Enter(GameObject target)
        {
            if (_over == target) return;
            // Exit and enter run up the whole old and new parent chains, so an ancestor shared by
            // both gets exit and then enter again. Unity's input module leaves the common
            // ancestors out.
            Exit();
            _over = target;
            if (target) Input.mousePosition = Centre(target);
            for (Transform t = target ? target.transform : null; t != null; t = t.parent)
                foreach (var h in t.GetComponents<IPointerEnterHandler>()) h.OnPointerEnter(Data(target, 0));
        }

        public static void Exit()
        {
            GameObject was = _over;
            _over = null;
            if (!was) return;
            for (Transform t = was.transform; t != null; t = t.parent)
                foreach (var h in t.GetComponents<IPointerExitHandler>()) h.OnPointerExit(Data(was, 0));
        }

        /// <summary>A press and release of a mouse button on an object (the pointer moves onto it first).</summary>
        public static void Click(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            Enter(target);
            Handler<IPointerDownHandler>(target)?.OnPointerDown(Data(target, button));
            Handler<IPointerUpHandler>(target)?.OnPointerUp(Data(target, button));
            Handler<IPointerClickHandler>(target)?.OnPointerClick(Data(target, button));
        }

        /// <summary>A drag from one object dropped on another: begin, drag, drop, end, as the input module runs them.</summary>
        public static void Drag(GameObject from, GameObject to)
        {
            // No pointer down or up is sent around the drag here, and begin drag starts at once
            // with no drag threshold. Unity's input module sends down on the press and up on the
            // release, and begins the drag only after the pointer passes its drag threshold.
            Enter(from);
            PointerEventData data = Data(from, PointerEventData.InputButton.Left);
            data.pointerDrag = (Handler<IDragHandler>(from) as Component)?.gameObject;
            if (!data.pointerDrag) return;
            ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
            ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
            Enter(to);
            if (Handler<IDropHandler>(to) is Component drop) ExecuteEvents.Execute(drop.gameObject, data, ExecuteEvents.dropHandler);
            ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
        }

        static Vector3 Centre(GameObject g)
        {
            if (!(g.transform is RectTransform rt)) return Input.mousePosition;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            return (corners[0] + corners[2]) * 0.5f;
        }
    }
}
