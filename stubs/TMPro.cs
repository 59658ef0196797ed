// Stand-in for TextMeshPro: a text component that holds its string. Nothing is rendered.
namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text = "";
    }
}
