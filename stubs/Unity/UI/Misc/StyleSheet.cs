// Stand-in for UnityEngine.UIElements.StyleSheet (UI Toolkit): an asset type the project only references; holds nothing.
namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject
    {
    }
}
