/*
 * Defines the join request a game client sends; only the fields marked [Serialize] are written,
 * and VirtualLanServer reads them to check version, bans and password.
 */
using Halfling.Platforms;
using Halfling.Serialization;

namespace Cosmoteer.Server
{
    [ReflectiveSerialization(Explicit = true)]
    public class ServerJoinRequestMessage
    {
        [Serialize]
        public string GameVersion;

        [Serialize]
        public string Password;

        [Serialize]
        public MachineID MachineID;

        /// <summary>
        /// Constructs a server join request with the specified password.
        /// </summary>
        /// <param name="password">The password to join the server, or an empty string if none is required.</param>
        /// <param name="machineID">The machine ID of this game client.</param>
        public ServerJoinRequestMessage(string password, MachineID machineID)
        {
            // This build's version is always stamped here, and the server checks it against
            // CompatibleServerVersions.
            GameVersion = ServerApp.ServerVersion;
            Password = password ?? "";
            MachineID = machineID;
        }
    }
}
