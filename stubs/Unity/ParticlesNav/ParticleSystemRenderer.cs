// Stand-in for UnityEngine.ParticleSystemRenderer (Unity engine particles): draws nothing; holds its render mode and mesh.
namespace UnityEngine
{
    public sealed class ParticleSystemRenderer : Renderer
    {
        ParticleSystemRenderMode m_RenderMode = ParticleSystemRenderMode.Billboard;
        Mesh m_Mesh;

        public ParticleSystemRenderMode renderMode
        {
            get => m_RenderMode;
            set => m_RenderMode = value;
        }

        public Mesh mesh
        {
            get => m_Mesh;
            set => m_Mesh = value;
        }
    }
}
