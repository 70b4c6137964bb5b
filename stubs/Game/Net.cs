// Stand-in for the game's network helpers (the game is not available here): whether this is a shared
// game, whether we are its host, and whether an RPC came from the host.
using Photon.Pun;

public static partial class GameHost
{
    /// <summary>For a host: whether this is a shared game; PhotonNetwork.IsMasterClient says whether this machine hosts it.</summary>
    public static bool Multiplayer;
}

public static partial class SemiFunc
{
    public static bool IsMultiplayer() => GameHost.Multiplayer;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || info.Sender is { IsMasterClient: true };
}
