// Stand-in for TextMesh Pro (Unity.TextMeshPro.dll): text components that keep their text in
// memory. The text setter and SetText(string) are real, non-inlined methods so that Harmony can
// patch them as in the game.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        protected string m_text = string.Empty;

        public virtual string text
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => m_text;
            [MethodImpl(MethodImplOptions.NoInlining)] set => m_text = value ?? string.Empty;
        }

        public bool richText { get; set; } = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(string sourceText) => m_text = sourceText ?? string.Empty;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : MonoBehaviour { }
}
