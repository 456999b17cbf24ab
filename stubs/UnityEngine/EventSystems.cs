// Stand-in for UnityEngine.EventSystems: the scene's EventSystem, which routes UI input.
namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : MonoBehaviour { }
}
