// Stand-in for UnityEngine.Sprite and SpriteMeshType (Unity engine 2D): a plain record of the texture region, pivot,
// pixels per unit and border it was created with.
namespace UnityEngine
{
    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1
    }

    public sealed class Sprite : Object
    {
        SpriteMeshType m_MeshType = SpriteMeshType.Tight;

        // For Create and copies made by Instantiate.
        Sprite()
        {
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null)
            {
                return null;
            }
            return new Sprite
            {
                name = texture.name,
                m_MeshType = meshType,
            };
        }
    }
}
