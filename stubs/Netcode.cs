// Stand-in for Unity Netcode (Unity.Netcode) and TextMeshPro (TMPro): data only. There is no
// network here; the host says who is the server and what is spawned.
namespace Unity.Netcode
{
    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public bool IsServer { get; set; }
        public bool IsSpawned { get; set; }
    }

    public class NetworkObject : UnityEngine.MonoBehaviour { }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text = string.Empty;
    }
}
