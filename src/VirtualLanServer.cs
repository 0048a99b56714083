/*
 * Relays game traffic between connected clients over a Halfling NetworkMessenger on UDP. Join
 * requests are screened in order: unreadable payload, drain mode, version, bans, password, then
 * the player cap. Each accepted client gets a random 16-bit routing ID and is indexed both by that
 * ID and by its connection. Messages arrive on three channels split by stream index: direct
 * packets go to one routing ID, broadcast packets go to every other client whose flags ask for
 * them, and flag packets update the sender's flags. A dedicated lobby thread pumps the messenger
 * under lock(_mes) and reloads the ban list every ten minutes, and the console commands take the
 * same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Halfling.Network;
using Halfling.Platforms;
using Halfling.Random;
using Halfling.Serialization.Binary;
using Halfling.Timing;

namespace Cosmoteer.Server
{
    class VirtualLanServer : IDisposable
    {
        public const byte DIRECT_STREAM_INDEX = 1;
        public const byte BROADCAST_STREAM_INDEX = 2;
        public const byte FLAGS_STREAM_INDEX = 3;

        /// <summary>
        /// Clients send these on the flags stream. A client receives broadcasts only while
        /// ReceiveBroadcasts is set, and with Default, the initial value, it receives none.
        /// </summary>
        [Flags]
        public enum ClientFlags : uint { Default = 0, ReceiveBroadcasts = 1 << 0 }

        class ClientInfo
        {
            public RemoteConnection Connection { get; }
            public ushort ID { get; }
            public MachineID MachineID { get; }
            public ClientFlags Flags { get; set; }

            public ClientInfo(RemoteConnection connection, ushort id, MachineID machineID)
            {
                if (connection == null) throw new ArgumentNullException(nameof(connection));
                Connection = connection;
                ID = id;
                MachineID = machineID;
            }
        }

        /// <summary>
        /// The interval in milliseconds to wait before sending/receiving messages on the LAN.
        /// </summary>
        const int INTERVAL_MS = 1;

        readonly BinarySerializer _serializer = new BinarySerializer(true);
        readonly FastRand _rand = new FastRand();

        NetworkMessenger _mes;
        readonly IChannel _directChannel, _broadcastChannel;
        Thread _thread;
        bool _shutdown;

        /// <summary>
        /// Both maps hold the same clients: OnConnectionRequested adds entries to both together,
        /// and OnConnectionClosed removes them from both together.
        /// </summary>
        readonly Dictionary<ushort, ClientInfo> _clientsByID = new Dictionary<ushort, ClientInfo>();
        readonly Dictionary<MessengerID, ClientInfo> _clientsByConnection = new Dictionary<MessengerID, ClientInfo>();

        static readonly Time BANLIST_RELOAD_INTERVAL = Time.FromMinutes(10);
        Time _lastBanlistReload = Time.MinValue;
        readonly HashSet<IPAddress> _bannedIPs = new HashSet<IPAddress>();
        readonly HashSet<MachineID> _bannedMachines = new HashSet<MachineID>();

        public bool AcceptingConnections { get; set; } = true;

        public VirtualLanServer()
        {
            ServerLog.Log($"Starting server on UDP port {ServerConfig.Port}...");
            _mes = new NetworkMessenger(ServerApp.AppID, ServerConfig.Port);
            _mes.ConnectionRequested += OnConnectionRequested;
            _mes.RemoteConnections.ConnectionClosed += OnConnectionClosed;

            // The splitter routes messages by stream index, so each constant above selects one of
            // the three channels opened here.
            var splitter = new ChannelStreamIndexSplitter(_mes.Multicaster);
            _directChannel = splitter.OpenChannel(DIRECT_STREAM_INDEX);
            _directChannel.MessageReceived += OnDirectMessageReceived;
            _broadcastChannel = splitter.OpenChannel(BROADCAST_STREAM_INDEX);
            _broadcastChannel.MessageReceived += OnBroadcastMessageReceived;
            splitter.OpenChannel(FLAGS_STREAM_INDEX).MessageReceived += OnFlagsMessageReceived;

            ServerLog.Log("Successful! CosmoServer is now running.");
            ServerLog.Log("Max players in server: " + ServerConfig.MaxPlayers);

            // Started last, after every handler is attached.
            _thread = new Thread(LobbyThread);
            _thread.Start();
        }

        void OnConnectionRequested(object sender, ConnectionRequestedEventArgs e)
        {
            // A deny reply carries the serialized reason, so the client can tell why it was
            // refused.
            void _Deny(ServerJoinDenyReason reason)
            {
                using (var data = MessageData.Alloc())
                {
                    _serializer.Write(data.GetWriter(true), reason);
                    e.Deny(data);
                }
            }

            ServerJoinRequestMessage req;
            // A payload that fails to deserialize is treated as coming from an incompatible
            // version.
            try { req = _serializer.Read<ServerJoinRequestMessage>(e.Message.Data.GetReader(true)); }
            catch { _Deny(ServerJoinDenyReason.VersionIncompatible); return; }

            if (!AcceptingConnections)
            {
                // Drain mode denies without a reason payload.
                e.Deny(null);
                return;
            }

            if (!ServerApp.CompatibleServerVersions.Contains(req.GameVersion))
            {
                _Deny(ServerJoinDenyReason.VersionIncompatible);
                return;
            }

            // A ban matches either the sender's IP address or the machine ID given in the request.
            lock (_bannedIPs)
            lock (_bannedMachines)
            if (_bannedIPs.Contains(e.Message.SenderIPEP.Address) || _bannedMachines.Contains(req.MachineID))
            {
                _Deny(ServerJoinDenyReason.Banned);
                return;
            }

            if (req.Password != ServerConfig.Password)
            {
                _Deny(ServerJoinDenyReason.IncorrectPassword);
                return;
            }

            // Checked last, so ServerFull is reported only to clients that would otherwise be
            // admitted.
            if (_mes.RemoteConnections.ConnectionCount >= ServerConfig.MaxPlayers)
            {
                _Deny(ServerJoinDenyReason.ServerFull);
                return;
            }

            var routingID = AllocRoutingID();
            var client = new ClientInfo(e.Connection, routingID, req.MachineID);
            _clientsByID.Add(routingID, client);
            _clientsByConnection.Add(e.Connection.TargetID, client);

            e.Accept(null);
            ServerMetrics.OnClientConnected(client.MachineID.ToString());

            if (ServerLog.IsLogConnections)
                ServerLog.Log($"[Connected] {e.Connection.TargetEndPoint} / {client.MachineID} -> {routingID}");
        }

        void OnConnectionClosed(object sender, ConnectionClosedEventArgs<RemoteConnection> e)
        {
            // Connections with no client entry, such as those never accepted, are ignored.
            if (!_clientsByConnection.TryGetValue(e.Connection.TargetID, out var client))
                return;
            _clientsByID.Remove(client.ID);
            _clientsByConnection.Remove(e.Connection.TargetID);
            ServerMetrics.OnClientDisconnected(client.MachineID);

            if (ServerLog.IsLogConnections)
                ServerLog.Log($"[Disconnected] {e.Connection.TargetEndPoint} / {client.MachineID} -> {client.ID}");
        }

        ushort AllocRoutingID()
        {
            ushort routingID;
            // Draws random 16-bit IDs until one is unused; for example, with 100 clients out of
            // 65,536 IDs, a single draw collides with a chance of about 0.15%.
            do routingID = _rand.UInt16();
            while (_clientsByID.ContainsKey(routingID));
            return routingID;
        }

        void OnDirectMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            // Packets from senders not in the client map are dropped.
            if (e.Message.SenderID == null || !_clientsByConnection.TryGetValue(e.Message.SenderID.Value, out var senderClient))
                return;

            // An incoming packet is a 2-byte target routing ID followed by the payload. The
            // forwarded copy replaces the target with the sender's routing ID, so the receiver
            // knows who sent it.
            var targetReader = e.Message.Data.GetReader(true);
            var inStream = e.Message.Data.GetStream(false);
            // Packets shorter than the 2-byte target ID are dropped, as are packets addressed to a
            // routing ID that no client holds.
            if (inStream.Length - inStream.Position < sizeof(ushort))
                return;

            var targetRoutingID = targetReader.ReadUInt16();
            if (!_clientsByID.TryGetValue(targetRoutingID, out var target))
                return;

            using (var data = MessageData.Alloc())
            {
                var wr = data.GetWriter(true);

                var senderRoutingID = senderClient.ID;
                wr.Write(senderRoutingID);

                // After the ID has been read, the position points at the payload start, so len
                // excludes the ID; for example, a 10-byte packet forwards 8 bytes.
                var oldStream = e.Message.Data.GetStream(false);
                var len = (int)(oldStream.Length - oldStream.Position);
                // GetBuffer exposes the underlying array, and the bytes are copied from it
                // starting at the current position.
                wr.Write(oldStream.GetBuffer(), (int)oldStream.Position, len);
                _directChannel.SendMessageTo(data, target.Connection, TransmitMode.Reliable);

                if (ServerLog.IsLogPackets)
                    ServerLog.Log($"[Packet] {senderRoutingID} => {targetRoutingID} ({len} bytes)");
            }
        }

        void OnBroadcastMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            if (e.Message.SenderID == null || !_clientsByConnection.TryGetValue(e.Message.SenderID.Value, out var senderClient))
                return;

            using (var data = MessageData.Alloc())
            {
                var wr = data.GetWriter(true);

                var senderRoutingID = senderClient.ID;
                wr.Write(senderRoutingID);

                // Broadcast packets have no target field, so the whole payload is forwarded with
                // the sender's routing ID in front.
                var oldStream = e.Message.Data.GetStream(false);
                var len = (int)(oldStream.Length - oldStream.Position);
                wr.Write(oldStream.GetBuffer(), (int)oldStream.Position, len);
                // The filter runs for each connection and skips the sender, connections without a
                // client entry, and clients without ReceiveBroadcasts.
                _broadcastChannel.SendMessage(data, TransmitMode.Multicast, 0, id =>
                {
                    if (id == e.Message.SenderID) return false;
                    if (!_clientsByConnection.TryGetValue(id, out var receiver)) return false;
                    if ((receiver.Flags & ClientFlags.ReceiveBroadcasts) == 0) return false;
                    return true;
                });

                if (ServerLog.IsLogPackets)
                    ServerLog.Log($"[Packet] {senderRoutingID} => BROADCAST ({len} bytes)");
            }
        }

        void OnFlagsMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            if (e.Message.SenderID == null || !_clientsByConnection.TryGetValue(e.Message.SenderID.Value, out var client))
                return;

            var reader = e.Message.Data.GetReader(true);
            var inStream = e.Message.Data.GetStream(false);
            // Packets shorter than the 4-byte flags value are ignored; otherwise the value
            // replaces the previous flags entirely.
            if (inStream.Length - inStream.Position < sizeof(uint))
                return;

            client.Flags = (ClientFlags)reader.ReadUInt32();
        }

        void LobbyThread()
        {
            // Dispose sets _shutdown from another thread. Each pass sends and receives under the
            // lock shared with the console commands and then sleeps 1 ms.
            while (!_shutdown)
            {
                lock (_mes)
                {
                    _mes.SendReceiveMessages();
                    // A reload is due once the messenger clock is more than ten minutes past the
                    // last reload.
                    if (ServerConfig.Banlist != null && _mes.ClockTime > _lastBanlistReload + BANLIST_RELOAD_INTERVAL)
                        ReloadBanlistFile();
                }
                Thread.Sleep(INTERVAL_MS);
            }

            // After the loop ends, messages are pumped until the messenger finishes shutting down,
            // and then _mes is cleared.
            lock (_mes)
            {
                _mes.ShutdownNetworking(false);
                while (_mes.State == NetworkMessengerState.ShuttingDownNetworking)
                    _mes.SendReceiveMessages();

                _mes = null;
            }
        }

        public void PrintStats()
        {
            lock (_mes)
            {
                Console.WriteLine($"{_mes.RemoteConnections.ConnectionCount} players connected.");
                Console.WriteLine($"{_mes.CurrentBytesReceivedPerSecond:n0} bytes/sec in (current)");
                Console.WriteLine($"{_mes.AverageBytesReceivedPerSecond:n0} bytes/sec in (average)");
                Console.WriteLine($"{_mes.CurrentBytesSentPerSecond:n0} bytes/sec out (current)");
                Console.WriteLine($"{_mes.AverageBytesSentPerSecond:n0} bytes/sec out (average)");
            }
        }

        public void PrintConnections()
        {
            lock (_mes)
            {
                Console.WriteLine($"{_mes.RemoteConnections.ConnectionCount} players connected.");
                foreach (var con in _mes.RemoteConnections)
                {
                    // Each line shows the endpoint, the routing ID in quotes, and the messenger's
                    // connection ID; connections without a client entry are skipped.
                    if (!_clientsByConnection.TryGetValue(con.TargetID, out var client))
                        continue;
                    Console.WriteLine($"{con.TargetEndPoint} \"{client.ID}\" ({con.TargetID})");
                }
            }
        }

        /// <summary>
        /// The reload time is stamped first, under the messenger lock, so the lobby loop does not
        /// start another reload for ten minutes while this download runs. The download and parsing
        /// then continue asynchronously.
        /// </summary>
        public async void ReloadBanlistFile()
        {
            lock (_mes)
            {
                _lastBanlistReload = _mes.ClockTime;
            }

            try
            {
                ServerLog.Log("Loading banlist...");
                using (var client = new WebClient())
                {
                    // ServerConfig.Banlist must parse as an absolute URI, such as a file or HTTP
                    // address; otherwise the exception is logged by the catch below.
                    var str = await client.DownloadStringTaskAsync(new Uri(ServerConfig.Banlist));
                    var lines = str.Split('\n');

                    lock (_bannedIPs)
                    lock (_bannedMachines)
                    {
                        // Both sets are cleared and refilled after the download succeeds, so a
                        // reload replaces the old bans entirely, while a failed download leaves
                        // them unchanged.
                        _bannedIPs.Clear();
                        _bannedMachines.Clear();

                        foreach (var line in lines)
                        {
                            var trim = line.Trim();
                            if (!String.IsNullOrWhiteSpace(trim))
                            {
                                // Each line is tried first as an IP address and then as a machine
                                // ID. Blank lines are skipped, and lines matching neither are
                                // logged and ignored.
                                if (IPAddress.TryParse(trim, out var ip))
                                {
                                    _bannedIPs.Add(ip);
                                }
                                else if (MachineID.TryParse(trim, out var mid))
                                {
                                    _bannedMachines.Add(mid);
                                }
                                else
                                {
                                    ServerLog.Log("Couldn't parse ban: " + trim);
                                }
                            }
                        }
                    }
                }

                ServerLog.Log("Successfully loaded banlist.");
            }
            catch (Exception e)
            {
                ServerLog.Log(e.ToString());
            }
        }

        public void Dispose()
        {
            ServerLog.Log("Shutting down CosmoServer and disconnecting all players...");
            // Signals the lobby thread, then waits for it to finish shutting down networking
            // before returning.
            _shutdown = true;
            _thread.Join();
            _thread = null;
            ServerLog.Log("Done!");
        }
    }
}
