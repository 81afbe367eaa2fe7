// Stand-in for TextMeshPro's UGUI text, Unity UI's Image, the render pipeline's Volume and the
// Input System's callback context: plain holders of the values the plug-in sets.
namespace TMPro
{
    public enum TextAlignmentOptions { Bottom = 1026 }
    public enum TextOverflowModes { Overflow }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text = "";
        public UnityEngine.Color color = UnityEngine.Color.white;
        public TMP_FontAsset font;
        public UnityEngine.Material fontSharedMaterial;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping;
        public TextOverflowModes overflowMode;
        public bool raycastTarget = true;
    }
}

namespace UnityEngine
{
    public class Material : Object { }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite;
        public bool preserveAspect;
    }
}

namespace UnityEngine.Rendering
{
    public class VolumeProfile : ScriptableObject { }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal;
        public float weight = 1f;
        public float priority;
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public struct CallbackContext { }
    }
}
