// Stand-in for the Unity engine (UnityEngine.EventSystems): selection, event data, handler interfaces and the
// dispatch up the parent chain; not the engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public class BaseEventData
    {
        readonly EventSystem system;
        public BaseEventData(EventSystem eventSystem) { system = eventSystem; }
        public BaseInputModule currentInputModule => system ? system.currentInputModule : null;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool useDragThreshold { get; set; } = true;
        public GameObject pointerEnter { get; set; }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        // Components of go that take the event: those implementing T that are active and enabled.
        static List<T> Handlers<T>(GameObject go) where T : IEventSystemHandler =>
            go ? go.components.Where(c => !c.destroyed && (c is not Behaviour b || b.isActiveAndEnabled)).OfType<T>().ToList() : new List<T>();
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var hs = Handlers<T>(target);
            foreach (var h in hs)
                try { functor(h, eventData); }
                catch (Exception e) { Debug.LogException(e); }
            return hs.Count > 0;
        }
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root ? root.transform : null; t is not null; t = t.parent) if (Handlers<T>(t.gameObject).Count > 0) return t.gameObject;
            return null;
        }
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var h = GetEventHandler<T>(root);
            Execute(h, eventData, functor);
            return h;
        }
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> live = new List<EventSystem>();
        static EventSystem chosen;
        // The one set last, else the first enabled one.
        public static EventSystem current { get => chosen ? chosen : live.FirstOrDefault(); set => chosen = value; }
        GameObject selected;
        bool selecting;
        public GameObject currentSelectedGameObject => selected;
        public bool alreadySelecting => selecting;
        /// <summary>
        /// Each read picks the first active and enabled input module on this object. Unity's
        /// EventSystem instead returns the module it switched to during its own Update, so there
        /// the value stays null until the system has updated once.
        /// </summary>
        public BaseInputModule currentInputModule => GetComponents<BaseInputModule>().FirstOrDefault(m => m.isActiveAndEnabled);
        protected override void OnEnable() => live.Add(this);
        protected override void OnDisable() { live.Remove(this); if (chosen == (object)this) chosen = null; }
        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        // OnDeselect to the old selection, then OnSelect to the new one.
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (selecting) { Debug.LogError("Attempting to select " + selected + " while already selecting an object."); return; }
            if (selected == this.selected) return;
            selecting = true;
            try
            {
                ExecuteEvents.Execute<IDeselectHandler>(this.selected, pointer, (h, e) => h.OnDeselect(e));
                this.selected = selected;
                ExecuteEvents.Execute<ISelectHandler>(selected, pointer, (h, e) => h.OnSelect(e));
            }
            finally { selecting = false; }
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        public virtual Vector2 ConvertPointerEventScrollDeltaToTicks(Vector2 scrollDelta) => scrollDelta;
    }
    public abstract class PointerInputModule : BaseInputModule { }
    /// <summary>
    /// This stub reads no input and sends no events. Unity's StandaloneInputModule raycasts the
    /// pointer every frame and dispatches enter, exit, press, click, drag and scroll events. Here,
    /// handlers run only when something calls ExecuteEvents or SetSelectedGameObject directly.
    /// </summary>
    public class StandaloneInputModule : PointerInputModule { }
    public abstract class BaseRaycaster : UIBehaviour { }
}
