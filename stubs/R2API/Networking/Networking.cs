// Stand-in for R2API (not that library): the networking namespaces; messages are handled in place on the host.
using UnityEngine.Networking;

namespace R2API.Networking
{
    public static class NetworkingAPI
    {
        public static bool RegisterMessageType<TMessage>() where TMessage : Interfaces.INetMessage, new() => true;
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }
}
