// Stand-in for Photon (Photon.Pun, Photon.Realtime) so the mod runs here: the room state is set
// by the host; not in a room means host or offline.
namespace Photon.Realtime
{
    public class Player
    {
        public string NickName;
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool OfflineMode { get; set; }
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }
    }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public Photon.Realtime.Player Owner;
        public bool IsMine = true;
    }
}
