// Stand-in for the engine's UI event system: EventSystem.current exists only while an EventSystem component is enabled; there is no UI hit-testing.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
        private static readonly List<EventSystem> s_enabled = new List<EventSystem>();

        public static EventSystem current => s_enabled.Count > 0 ? s_enabled[0] : null;

        private void OnEnable() => s_enabled.Add(this);
        private void OnDisable() => s_enabled.Remove(this);

        /// <summary>Always false: the stand-in draws no UI, so the pointer is never over any.</summary>
        public bool IsPointerOverGameObject() => false;

        /// <summary>Finds nothing: there is no UI hit-testing.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) => raycastResults.Clear();
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }

        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
    }
}
