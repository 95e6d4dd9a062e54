// Stand-in for the Unity engine's events and pointer event interfaces: plain, lets the plug-in
// run; not the engine. An event keeps its listeners and calls them, in order, on Invoke.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> m_Calls = new List<UnityAction>();
        // The component that handed this event out (a copy made by Instantiate gets its own).
        internal object m_Owner;

        public void AddListener(UnityAction call)
        {
            if (call != null) m_Calls.Add(call);
        }

        public void Invoke()
        {
            foreach (UnityAction call in m_Calls.ToArray()) call();
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_Calls = new List<UnityAction<T0>>();
        // The component that handed this event out (a copy made by Instantiate gets its own).
        internal object m_Owner;

        public void AddListener(UnityAction<T0> call)
        {
            if (call != null) m_Calls.Add(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in m_Calls.ToArray()) call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    // What the pointer did; nothing of it is read here.
    public class PointerEventData
    {
    }

    public interface IPointerDownHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }
}
