// Stand-in for the Unity engine: the event system, which never sees the pointer over anything.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        private static EventSystem currentSystem;

        // the scene needs none: without one, a plain event system answers
        public static EventSystem current => currentSystem != null ? currentSystem : currentSystem = new EventSystem();

        public bool IsPointerOverGameObject() => false;

        /// <summary>
        /// Only clears the list, so callers always get no hits; Unity fills it with the UI and
        /// physics objects found under the pointer.
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
        }
    }

    // passes the pointer's input to the event system
    public class StandaloneInputModule : UIBehaviour
    {
    }

    public abstract class BaseEventData
    {
        protected BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public class PhysicsRaycaster : MonoBehaviour
    {
        [field: SerializeField]
        public LayerMask eventMask { get; set; }
    }

    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }
}
