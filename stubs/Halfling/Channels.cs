/*
 * Stand-in for the Halfling engine library's message channels. The Multicaster raises every
 * message a NetworkMessenger receives and sends to its connections; a ChannelStreamIndexSplitter
 * opens one IChannel a stream index, and the stream index is the LiteNetLib channel number. Every
 * message goes reliable and ordered.
 */
using System;
using LiteNetLib;

namespace Halfling.Network
{
    public enum TransmitMode
    {
        Reliable,
        Multicast,
    }

    public class ReceivedMessage
    {
        public MessengerID? SenderID { get; }
        public System.Net.IPEndPoint SenderIPEP { get; }
        public MessageData Data { get; }

        internal ReceivedMessage(MessengerID? senderID, System.Net.IPEndPoint senderIPEP, MessageData data)
        {
            SenderID = senderID;
            SenderIPEP = senderIPEP;
            Data = data;
        }
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        public ReceivedMessage Message { get; }

        internal MessageReceivedEventArgs(ReceivedMessage message)
        {
            Message = message;
        }
    }

    public interface IChannel
    {
        event EventHandler<MessageReceivedEventArgs> MessageReceived;

        void SendMessageTo(MessageData data, RemoteConnection connection, TransmitMode mode);

        /// <summary>
        /// Sends to every connection whose ID the filter passes. The ordering argument is accepted
        /// for the callers, which pass 0; this stand-in orders each stream on its own.
        /// </summary>
        void SendMessage(MessageData data, TransmitMode mode, int ordering, Func<MessengerID, bool> filter);
    }

    public class Multicaster
    {
        readonly RemoteConnections _connections;

        internal event Action<byte, ReceivedMessage> MessageReceived;

        internal Multicaster(RemoteConnections connections)
        {
            _connections = connections;
        }

        internal void Receive(byte streamIndex, ReceivedMessage message)
        {
            MessageReceived?.Invoke(streamIndex, message);
        }

        internal void Send(MessageData data, byte streamIndex, RemoteConnection connection)
        {
            connection.Peer.Send(data.Bytes, streamIndex, DeliveryMethod.ReliableOrdered);
        }

        internal void Send(MessageData data, byte streamIndex, Func<MessengerID, bool> filter)
        {
            foreach (var connection in _connections)
            {
                if (filter(connection.TargetID))
                    Send(data, streamIndex, connection);
            }
        }
    }

    public class ChannelStreamIndexSplitter
    {
        readonly Multicaster _multicaster;

        public ChannelStreamIndexSplitter(Multicaster multicaster)
        {
            _multicaster = multicaster;
        }

        public IChannel OpenChannel(byte streamIndex) => new StreamChannel(_multicaster, streamIndex);

        class StreamChannel : IChannel
        {
            readonly Multicaster _multicaster;
            readonly byte _streamIndex;

            public event EventHandler<MessageReceivedEventArgs> MessageReceived;

            public StreamChannel(Multicaster multicaster, byte streamIndex)
            {
                _multicaster = multicaster;
                _streamIndex = streamIndex;
                _multicaster.MessageReceived += (index, message) =>
                {
                    if (index == _streamIndex)
                        MessageReceived?.Invoke(this, new MessageReceivedEventArgs(message));
                };
            }

            public void SendMessageTo(MessageData data, RemoteConnection connection, TransmitMode mode)
            {
                _multicaster.Send(data, _streamIndex, connection);
            }

            public void SendMessage(MessageData data, TransmitMode mode, int ordering, Func<MessengerID, bool> filter)
            {
                _multicaster.Send(data, _streamIndex, filter);
            }
        }
    }
}
