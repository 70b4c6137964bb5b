// Stand-in for the game's network helpers (the game is not available here): whether this is a shared
// game, whether we are its host, and whether an RPC came from the host.
using Photon.Pun;

public static partial class SemiFunc
{
    public static bool IsMultiplayer() => false;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || info.Sender is { IsMasterClient: true };
}
