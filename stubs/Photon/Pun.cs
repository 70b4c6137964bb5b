// Stand-in for Photon PUN networking (not available here): views, RPCs, the serialization stream
// and the network flags, all within this one process.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Realtime
{
    public sealed class Player(int actorNumber, bool isMasterClient)
    {
        public int ActorNumber { get; } = actorNumber;
        public bool IsMasterClient { get; } = isMasterClient;
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    public struct PhotonMessageInfo
    {
        public Player Sender;
    }

    public sealed class PhotonStream(bool write)
    {
        readonly Queue<object> data = new();
        public bool IsWriting { get; } = write;
        public void SendNext(object obj) => data.Enqueue(obj);
        public object ReceiveNext() => data.Dequeue();
    }

    public static class PhotonNetwork
    {
        public static bool IsMasterClient { get; set; } = true;
    }

    public sealed class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public List<Component> ObservedComponents = [];

        public static PhotonView Find(int viewID) => null;

        public void RPC(string methodName, RpcTarget target, params object[] parameters) { }
    }
}
