// Stand-in for Unity's UI event system (UnityEngine.EventSystems): the selected object and the cancel event.
// Plain, only what src/ calls, plus Cancel() so a host can send the UI cancel (Escape) to the selection.
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        public void Cancel()
        {
            GameObject selected = currentSelectedGameObject;
            if (selected == null || !selected.activeInHierarchy) return;
            var data = new BaseEventData(this);
            foreach (ICancelHandler handler in selected.GetComponents<ICancelHandler>())
                if (handler is not Behaviour b || b.enabled && b) handler.OnCancel(data);
        }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public interface IEventSystemHandler { }

    public interface ICancelHandler : IEventSystemHandler
    {
        void OnCancel(BaseEventData eventData);
    }
}
