// Stand-in for Unity's event system (UnityEngine.EventSystems): the selected object, select/deselect and submit
// handlers. No input module: the host calls Submit.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() { return isActiveAndEnabled; }
    }

    public interface IEventSystemHandler { }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    /// <summary>
    /// Holds only its event system; Unity's BaseEventData also exposes currentInputModule and
    /// selectedObject.
    /// </summary>
    public class BaseEventData
    {
        readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> m_EventSystems = new List<EventSystem>();
        [NonSerialized] GameObject m_CurrentSelected;
        [NonSerialized] bool m_SelectionGuard;

        public static EventSystem current
        {
            get { m_EventSystems.RemoveAll(e => e == null); return m_EventSystems.Count > 0 ? m_EventSystems[0] : null; }
            set { if (m_EventSystems.Remove(value)) m_EventSystems.Insert(0, value); }
        }

        public GameObject currentSelectedGameObject { get { return m_CurrentSelected; } }
        public bool alreadySelecting { get { return m_SelectionGuard; } }

        protected virtual void OnEnable() { m_EventSystems.Add(this); }
        protected virtual void OnDisable() { m_EventSystems.Remove(this); }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (m_SelectionGuard) { Debug.LogError("Attempting to select " + selected + "while already selecting an object."); return; }
            m_SelectionGuard = true;
            if (selected != m_CurrentSelected)
            {
                BaseEventData data = new BaseEventData(this);
                Execute<IDeselectHandler>(m_CurrentSelected, h => h.OnDeselect(data));
                m_CurrentSelected = selected;
                Execute<ISelectHandler>(m_CurrentSelected, h => h.OnSelect(data));
            }
            m_SelectionGuard = false;
        }

        /// <summary>Host side: selects go, then sends it submit (as an input module does on the submit button).</summary>
        public void Submit(GameObject go)
        {
            SetSelectedGameObject(go);
            Execute<ISubmitHandler>(go, h => h.OnSubmit(new BaseEventData(this)));
        }

        // As ExecuteEvents.Execute: every handler on the object itself, disabled behaviours skipped.
        static void Execute<T>(GameObject go, Action<T> call) where T : class
        {
            if (go == null) return;
            foreach (Component c in go.GetComponents<Component>())
                if (c is T h && (!(c is Behaviour b) || b.isActiveAndEnabled)) call(h);
        }
    }
}
