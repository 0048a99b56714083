/*
 * Why VirtualLanServer denied a join request; the reason is serialized into the deny reply.
 */
namespace Cosmoteer.Server
{
    public enum ServerJoinDenyReason
    {
        VersionIncompatible,
        Banned,
        IncorrectPassword,
        ServerFull,
    }
}
