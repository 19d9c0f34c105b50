// Stand-in for UnityEngine.UI.GraphicRaycaster (Unity UI): marks a canvas whose graphics the EventSystem raycasts;
// disabling it stops that canvas taking pointer events.
namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : MonoBehaviour
    {
    }
}
