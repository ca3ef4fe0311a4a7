// Stand-in for Unity's uGUI text component (assembly UnityEngine.UI): a label that holds the
// string it was last set to. GhostCam patches its text setter to translate config labels.
using System.Runtime.CompilerServices;

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public virtual string text { get; [MethodImpl(MethodImplOptions.NoInlining)] set; } = string.Empty;
    }
}
