// Stand-in for UnityEngine.UI.RawImage (Unity UI): holds its texture and uvRect; draws nothing.
namespace UnityEngine.UI
{
    public class RawImage : Graphic
    {
        Texture m_Texture;
        Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture
        {
            get => m_Texture;
            set => m_Texture = value;
        }

        public Rect uvRect
        {
            get => m_UVRect;
            set => m_UVRect = value;
        }
    }
}
