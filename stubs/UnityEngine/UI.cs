// Stand-in for the Unity engine's UI and TextMesh Pro components, not Unity itself: they hold
// their values and nothing is drawn.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Toggle : MonoBehaviour
    {
        public bool isOn;
    }
}

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text = "";
        public Color color;
    }

    // One field at a time has the keyboard focus.
    public class TMP_InputField : MonoBehaviour
    {
        private static TMP_InputField focused;

        public string text = "";

        public bool isFocused
        {
            get { return focused == this; }
        }

        public void ActivateInputField()
        {
            focused = this;
        }

        public void DeactivateInputField()
        {
            if (focused == this)
            {
                focused = null;
            }
        }
    }
}
