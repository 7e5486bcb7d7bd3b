// Stand-in for UnityEngine's SceneManagement and UI namespaces, which the plug-in imports but does not use (engine not available here)
namespace UnityEngine.SceneManagement
{
    public struct Scene { }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour { }
}
