// Stand-in for Unity's UnityEngine.Assertions and UnityEngine.Networking (stubs/UnityEngine): the scripts import these namespaces but call nothing in them.
namespace UnityEngine.Assertions
{
    public static class Assert
    {
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
    }
}
