// Stand-in for Photon (PUN 2 and its realtime layer), not Photon itself: no server is reached. Every
// registered callback target stands for a client in the room, and a raised event reaches them all.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public sealed class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }
}

namespace Photon.Pun
{
    public sealed class PhotonView : UnityEngine.MonoBehaviour
    {
        public int ViewID { get; set; }
    }

    public static class PhotonNetwork
    {
        private static readonly List<object> targets = new List<object>();

        /// <summary>Set by the host.</summary>
        public static bool InRoom { get; set; }

        public static void AddCallbackTarget(object target) => targets.Add(target);
        public static void RemoveCallbackTarget(object target) => targets.Remove(target);

        /// <summary>Hands the event to every client in this process, the sender included as with ReceiverGroup.All.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var data = new EventData { Code = eventCode, CustomData = eventContent };
            foreach (IOnEventCallback client in targets.ToArray()) client.OnEvent(data);
            return true;
        }

        internal static void Reset()
        {
            targets.Clear();
            InRoom = false;
        }
    }
}
