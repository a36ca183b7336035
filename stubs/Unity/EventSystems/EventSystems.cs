// Stand-in for Unity's event system types (UnityEngine.EventSystems): the pointer handler interfaces and the UI base class.
namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    // What the host hands to a handler when it plays a pointer event.
    public class PointerEventData
    {
    }

    [UnityEngine.Internal.UsesRectTransform]
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}
