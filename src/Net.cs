using Photon.Pun;

namespace Dalek
{
    // One door for "are we playing with others?" and "may I do the deciding?", so no other
    // file has to know how the game asks.
    internal static class Net
    {
        /// <summary>
        /// True for every player in a shared game, host or not; deciding goes through IsHost.
        /// </summary>
        internal static bool Online => SemiFunc.IsMultiplayer();

        // Who drives: the host when there is one, us when there isn't. Checked live, never remembered.
        internal static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();
    }
}
