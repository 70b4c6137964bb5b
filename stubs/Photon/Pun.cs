// Stand-in for Photon PUN networking (not available here): views, RPCs, the serialization stream
// and the network flags, all within this one process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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

    // The one target the plug-in sends to: everyone, which in this one process is this copy.
    public enum RpcTarget { All }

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

    /// <summary>Values written in order with SendNext, or read back in that order with ReceiveNext from data that was sent.</summary>
    public sealed class PhotonStream(bool write, object[] incomingData = null)
    {
        readonly Queue<object> data = new(incomingData ?? []);
        public bool IsWriting { get; } = write;
        public void SendNext(object obj) => data.Enqueue(obj);
        public object ReceiveNext() => data.Dequeue();
        public object[] ToArray() => [.. data];
    }

    public static class PhotonNetwork
    {
        /// <summary>Whether this machine hosts the shared game; set by the host of the stand-in.</summary>
        public static bool IsMasterClient { get; set; } = true;

        /// <summary>This machine's player: actor 1, the master client, while IsMasterClient is set; else actor 2.</summary>
        public static Player LocalPlayer => new(IsMasterClient ? 1 : 2, IsMasterClient);
    }

    public sealed class PhotonView : MonoBehaviour
    {
        static int lastId;
        public int ViewID;
        public List<Component> ObservedComponents = [];

        // Each view that comes into the world gets an id of its own; a prefab's, never woken, keeps 0.
        void Awake() => ViewID = ++lastId;

        public static PhotonView Find(int viewID) =>
            Resources.FindObjectsOfTypeAll<PhotonView>().FirstOrDefault(v => viewID != 0 && v.ViewID == viewID);

        /// <summary>Calls the [PunRPC] method of that name on this object's behaviours, with the info naming this machine's player as the sender when the method takes it.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            var info = new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer };
            var found = false;
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                MethodInfo method = behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method?.GetCustomAttribute<PunRPC>() == null) continue;
                found = true;
                ParameterInfo[] takes = method.GetParameters();
                object[] args = takes.Length == parameters.Length + 1 && takes[^1].ParameterType == typeof(PhotonMessageInfo) ? [.. parameters, info] : parameters;
                method.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            if (!found) throw new MissingMethodException($"PhotonView {ViewID} has no [PunRPC] method {methodName}");
        }

        /// <summary>For a host: what the network does with an update, each observed component writing to the stream or reading from it.</summary>
        public void SerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            foreach (IPunObservable observed in ObservedComponents.OfType<IPunObservable>()) observed.OnPhotonSerializeView(stream, info);
        }
    }
}
