// Stand-in for R2API (not that library): the networking namespaces that src/ imports; messages are handled in place
// on the host.
namespace R2API.Networking
{
    public static class NetworkingAPI
    {
    }
}

namespace R2API.Networking.Interfaces
{
    public interface INetMessage
    {
    }
}
