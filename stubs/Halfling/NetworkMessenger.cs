/*
 * Stand-in for the Halfling engine library's network messenger, handing the UDP work on to a
 * LiteNetLib NetManager. A client's connection data is an int32 app ID and then the join request;
 * another app ID is refused here, and any other request is raised as ConnectionRequested, where
 * the handler accepts it or denies it with reply data. LiteNetLib's events run only inside
 * SendReceiveMessages, on the caller's thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using Halfling.Timing;
using LiteNetLib;

namespace Halfling.Network
{
    public enum NetworkMessengerState
    {
        Running,
        ShuttingDownNetworking,
        Stopped,
    }

    public readonly struct MessengerID : IEquatable<MessengerID>
    {
        readonly int _value;

        internal MessengerID(int value)
        {
            _value = value;
        }

        public bool Equals(MessengerID other) => _value == other._value;
        public override bool Equals(object obj) => obj is MessengerID other && Equals(other);
        public override int GetHashCode() => _value;
        public override string ToString() => _value.ToString();

        public static bool operator ==(MessengerID a, MessengerID b) => a.Equals(b);
        public static bool operator !=(MessengerID a, MessengerID b) => !a.Equals(b);
    }

    public class RemoteConnection
    {
        public MessengerID TargetID { get; }
        public IPEndPoint TargetEndPoint { get; }
        internal NetPeer Peer { get; set; }

        internal RemoteConnection(MessengerID targetID, IPEndPoint targetEndPoint)
        {
            TargetID = targetID;
            TargetEndPoint = targetEndPoint;
        }
    }

    public class ConnectionClosedEventArgs<T> : EventArgs
    {
        public T Connection { get; }

        internal ConnectionClosedEventArgs(T connection)
        {
            Connection = connection;
        }
    }

    /// <summary>
    /// The accepted connections that are still open.
    /// </summary>
    public class RemoteConnections : IEnumerable<RemoteConnection>
    {
        readonly List<RemoteConnection> _connections = new List<RemoteConnection>();

        public event EventHandler<ConnectionClosedEventArgs<RemoteConnection>> ConnectionClosed;

        public int ConnectionCount => _connections.Count;

        internal void Add(RemoteConnection connection)
        {
            _connections.Add(connection);
        }

        internal void Close(RemoteConnection connection)
        {
            if (_connections.Remove(connection))
                ConnectionClosed?.Invoke(this, new ConnectionClosedEventArgs<RemoteConnection>(connection));
        }

        public IEnumerator<RemoteConnection> GetEnumerator() => _connections.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ConnectionRequestedEventArgs : EventArgs
    {
        readonly ConnectionRequest _request;
        readonly RemoteConnections _connections;

        public ReceivedMessage Message { get; }
        public RemoteConnection Connection { get; }

        internal ConnectionRequestedEventArgs(ConnectionRequest request, RemoteConnections connections, RemoteConnection connection)
        {
            _request = request;
            _connections = connections;
            Connection = connection;
            Message = new ReceivedMessage(connection.TargetID, request.RemoteEndPoint, MessageData.FromBytes(request.Data.GetRemainingBytesSpan()));
        }

        /// <summary>
        /// LiteNetLib's accept carries no data, so this stand-in sends none; the callers pass null.
        /// </summary>
        public void Accept(MessageData data)
        {
            Connection.Peer = _request.Accept();
            Connection.Peer.Tag = Connection;
            _connections.Add(Connection);
        }

        /// <summary>
        /// Refuses the request, carrying the data, if any, back to the client.
        /// </summary>
        public void Deny(MessageData data)
        {
            if (data == null)
                _request.Reject();
            else
                _request.Reject(data.Bytes);
        }
    }

    public class NetworkMessenger
    {
        readonly int _appID;
        readonly NetManager _net;
        readonly Stopwatch _clock = Stopwatch.StartNew();
        int _lastID;

        // Byte totals and clock seconds at the last one-second sample, for the current rates.
        long _sampledBytesReceived, _sampledBytesSent;
        double _sampleSeconds;

        public event EventHandler<ConnectionRequestedEventArgs> ConnectionRequested;

        public RemoteConnections RemoteConnections { get; } = new RemoteConnections();
        public Multicaster Multicaster { get; }
        public NetworkMessengerState State { get; private set; }
        public Time ClockTime => Time.FromSeconds(_clock.Elapsed.TotalSeconds);

        public double CurrentBytesReceivedPerSecond { get; private set; }
        public double CurrentBytesSentPerSecond { get; private set; }
        public double AverageBytesReceivedPerSecond => _net.Statistics.BytesReceived / _clock.Elapsed.TotalSeconds;
        public double AverageBytesSentPerSecond => _net.Statistics.BytesSent / _clock.Elapsed.TotalSeconds;

        public NetworkMessenger(int appID, int port)
        {
            _appID = appID;
            Multicaster = new Multicaster(RemoteConnections);

            var listener = new EventBasedNetListener();
            listener.ConnectionRequestEvent += OnConnectionRequest;
            listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
            {
                var connection = (RemoteConnection)peer.Tag;
                Multicaster.Receive(channel, new ReceivedMessage(connection.TargetID, peer, MessageData.FromBytes(reader.GetRemainingBytesSpan())));
            };
            listener.PeerDisconnectedEvent += (peer, info) => RemoteConnections.Close((RemoteConnection)peer.Tag);

            // One LiteNetLib channel for each stream index the server opens.
            _net = new NetManager(listener) { ChannelsCount = 4, EnableStatistics = true, AutoRecycle = true };
            if (!_net.Start(port))
                throw new InvalidOperationException($"Couldn't listen on UDP port {port}.");
        }

        void OnConnectionRequest(ConnectionRequest request)
        {
            if (!request.Data.TryGetInt(out var appID) || appID != _appID)
            {
                request.Reject();
                return;
            }

            var connection = new RemoteConnection(new MessengerID(++_lastID), request.RemoteEndPoint);
            ConnectionRequested?.Invoke(this, new ConnectionRequestedEventArgs(request, RemoteConnections, connection));
        }

        public void SendReceiveMessages()
        {
            _net.PollEvents();

            var seconds = _clock.Elapsed.TotalSeconds;
            if (seconds - _sampleSeconds >= 1)
            {
                CurrentBytesReceivedPerSecond = (_net.Statistics.BytesReceived - _sampledBytesReceived) / (seconds - _sampleSeconds);
                CurrentBytesSentPerSecond = (_net.Statistics.BytesSent - _sampledBytesSent) / (seconds - _sampleSeconds);
                _sampledBytesReceived = _net.Statistics.BytesReceived;
                _sampledBytesSent = _net.Statistics.BytesSent;
                _sampleSeconds = seconds;
            }

            // Shutting down ends once every connection's close has been raised.
            if (State == NetworkMessengerState.ShuttingDownNetworking && RemoteConnections.ConnectionCount == 0)
            {
                _net.Stop();
                State = NetworkMessengerState.Stopped;
            }
        }

        /// <summary>
        /// Disconnects every client; State stays ShuttingDownNetworking until SendReceiveMessages
        /// has raised every close. The flag is accepted for the callers, which pass false.
        /// </summary>
        public void ShutdownNetworking(bool option)
        {
            _net.DisconnectAll();
            State = NetworkMessengerState.ShuttingDownNetworking;
        }
    }
}
