// Stand-in for TextMeshPro (TMPro): a UI text component holding its text.
namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text;
    }
}
