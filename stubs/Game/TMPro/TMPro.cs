// Stand-in for TextMesh Pro as the game ships it (Il2CppTMPro): text components that hold their text and draw nothing.
namespace Il2CppTMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
