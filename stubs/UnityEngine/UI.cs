// Stand-in for Unity's UI, TextMesh Pro, event system and scene manager (Unity is not on these machines):
// the members that the game's scripts and host/ use.
namespace UnityEngine.UI {
    public class InputField : MonoBehaviour {
        public string text = "";
    }

    public class Image : MonoBehaviour {
        /// <summary>
        /// All zeros by default here; Unity's Image starts white.
        /// </summary>
        public Color color;
    }
}

namespace TMPro {
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour {
        public string text = "";
    }
}

namespace UnityEngine.EventSystems {
    public class PointerEventData { }

    public interface IPointerClickHandler {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IPointerEnterHandler {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler {
        void OnPointerExit(PointerEventData eventData);
    }
}

namespace UnityEngine.SceneManagement {
    public static class SceneManager { }
}
