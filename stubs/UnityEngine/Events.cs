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

    /// <summary>The scene's event system; the stand-in keeps none, so current stays null.</summary>
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }

    public class PointerEventData
    {
        public PointerEventData() { }
        public PointerEventData(EventSystem eventSystem) { }
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
        public Vector2 position;
        public GameObject pointerEnter;
        public GameObject pointerPress;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }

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

        static Vector3 Centre(GameObject g)
        {
            if (!(g.transform is RectTransform rt)) return Input.mousePosition;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            return (corners[0] + corners[2]) * 0.5f;
        }
    }
}
