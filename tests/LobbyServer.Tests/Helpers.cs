/*
 * Test helpers: the built server run as a process, a LiteNetLib game client on loopback, and an
 * HTTP listener that collects the bodies posted to it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Cosmoteer.Server;
using Halfling.Platforms;
using Halfling.Serialization.Binary;
using LiteNetLib;
using LiteNetLib.Utils;
using Xunit;

namespace Cosmoteer.Server.Tests
{
    static class Net
    {
        public static int FreePort()
        {
            // Binding to port 0 lets the system pick an unused UDP port, which is read back before
            // the socket is closed at the end of the using.
            using (var udp = new UdpClient(0))
                return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }

        public static MachineID NewMachineID()
        {
            // Guid.ToString() with no format gives the "D" form, which is the form TryParse
            // accepts, so its result can be ignored here.
            MachineID.TryParse(Guid.NewGuid().ToString(), out var id);
            return id;
        }

        /// <summary>
        /// A join request as a game client serializes it.
        /// </summary>
        public static byte[] Request(string password, MachineID machineID, string gameVersion = ServerApp.ServerVersion)
        {
            // BinarySerializer writes the message's [Serialize] fields in declaration order, the
            // same layout the server reads.
            var request = new ServerJoinRequestMessage(password, machineID) { GameVersion = gameVersion };
            var stream = new MemoryStream();
            new BinarySerializer(true).Write(new BinaryWriter(stream), request);
            // ToArray copies only the bytes written, not the stream's whole buffer.
            return stream.ToArray();
        }

        /// <summary>
        /// Joins with a new client that leaves again at once, and answers how the join ended.
        /// </summary>
        public static string Join(int port, byte[] request, string address = "127.0.0.1")
        {
            // Disposing stops the client's NetManager, so the client leaves as soon as the answer
            // is known.
            using (var client = new GameClient(address))
                return client.Join(port, request);
        }
    }

    sealed class ServerProcess : IDisposable
    {
        readonly Process _process;
        readonly StringBuilder _output = new StringBuilder();

        public ServerProcess(string args, params (string Name, string Value)[] environment)
        {
            // The server DLL is expected beside the test assembly; the quotes keep a path with
            // spaces as one argument.
            var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "LobbyServer.dll")}\" {args}")
                           {
                               RedirectStandardInput = true,
                               RedirectStandardOutput = true,
                               RedirectStandardError = true,
                           };
            // Each pair is set on top of the inherited environment, so a test can hand the server
            // variables such as MIXPANEL_URL.
            foreach (var (name, value) in environment)
                info.Environment[name] = value;
            _process = new Process { StartInfo = info };
            // Standard output and standard error feed one buffer, in the order their lines arrive.
            _process.OutputDataReceived += OnData;
            _process.ErrorDataReceived += OnData;
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        void OnData(object sender, DataReceivedEventArgs e)
        {
            // Null Data marks the end of a stream.
            if (e.Data != null)
                lock (_output) _output.AppendLine(e.Data);
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        public void Send(string line) => _process.StandardInput.WriteLine(line);

        public void CloseInput() => _process.StandardInput.Close();

        /// <summary>
        /// Waits until the output holds the text count times, and returns the output.
        /// </summary>
        public string WaitFor(string text, int count = 1)
        {
            // Polls every 20 ms for up to 20 seconds; the text is escaped and counted literally,
            // so count 2 waits for its second appearance.
            for (var sw = Stopwatch.StartNew(); sw.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(20))
            {
                var output = Output;
                if (Regex.Matches(output, Regex.Escape(text)).Count >= count)
                    return output;
            }
            throw new Xunit.Sdk.XunitException($"'{text}' never came in:\n{Output}");
        }

        public int WaitForExit()
        {
            Assert.True(_process.WaitForExit(20000), "Still running:\n" + Output);
            // After the timed wait returns true, this untimed wait also lets the redirected output
            // finish reaching the buffer before the exit code is read.
            _process.WaitForExit();
            return _process.ExitCode;
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree.
            if (!_process.HasExited)
                _process.Kill(true);
            _process.Dispose();
        }
    }

    sealed class GameClient : IDisposable
    {
        readonly NetManager _net;
        /// <summary>
        /// Only the first outcome is kept: "Accepted", "Denied", a deny reason's name, or nothing
        /// when the join times out.
        /// </summary>
        readonly TaskCompletionSource<string> _joined = new TaskCompletionSource<string>();
        NetPeer _peer;

        public MachineID MachineID { get; } = Net.NewMachineID();
        public BlockingCollection<(byte Channel, byte[] Data)> Received { get; } = new BlockingCollection<(byte, byte[])>();
        public TaskCompletionSource<bool> Disconnected { get; } = new TaskCompletionSource<bool>();

        public GameClient(string address = "127.0.0.1")
        {
            var listener = new EventBasedNetListener();
            listener.PeerConnectedEvent += peer => _joined.TrySetResult("Accepted");
            listener.PeerDisconnectedEvent += (peer, info) =>
            {
                // A deny carries the serialized reason, and a deny without one carries nothing.
                if (info.Reason != DisconnectReason.ConnectionRejected)
                    Disconnected.TrySetResult(true);
                else if (info.AdditionalData.AvailableBytes == 0)
                    _joined.TrySetResult("Denied");
                else
                    _joined.TrySetResult(new BinarySerializer(true).Read<ServerJoinDenyReason>(new BinaryReader(new MemoryStream(info.AdditionalData.GetRemainingBytes()))).ToString());
            };
            listener.NetworkReceiveEvent += (peer, reader, channel, method) => Received.Add((channel, reader.GetRemainingBytes()));
            // With UnsyncedEvents the listener events run on LiteNetLib's own thread without
            // polling; four channels match the server's stream indexes.
            _net = new NetManager(listener) { UnsyncedEvents = true, ChannelsCount = 4 };
            // The IPv4 socket binds to the given address on any port, so a test can join from
            // another loopback address.
            _net.Start(IPAddress.Parse(address), IPAddress.IPv6Any, 0);
        }

        public string Join(int port, byte[] request)
        {
            var data = new NetDataWriter();
            // The app ID comes first because the server reads an int before the request; a wrong
            // ID is refused with no data, which Join reports as "Denied".
            data.Put(ServerApp.AppID);
            data.Put(request);
            _peer = _net.Connect(new IPEndPoint(IPAddress.Loopback, port), data);
            // An answer is awaited for up to 10 seconds.
            return _joined.Task.Wait(10000) ? _joined.Task.Result : "Timeout";
        }

        public int LocalPort => _net.LocalPort;

        /// <summary>
        /// Send needs the peer that Join stored, so it works only after Join.
        /// </summary>
        public void Send(byte channel, params byte[] data) => _peer.Send(data, channel, DeliveryMethod.ReliableOrdered);

        public byte[] Next(byte channel)
        {
            // Messages are taken in arrival order, so a message on another channel fails the
            // assertion rather than being skipped.
            Assert.True(Received.TryTake(out var message, 10000), "Nothing received.");
            Assert.Equal(channel, message.Channel);
            return message.Data;
        }

        public void Dispose() => _net.Stop();
    }

    sealed class HttpCollector : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly BlockingCollection<string> _bodies = new BlockingCollection<string>();

        public string Url { get; } = $"http://127.0.0.1:{Net.FreePort()}/";

        public HttpCollector()
        {
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Each request's body is queued, and the response is closed with the default status
            // 200, so a MixpanelClient track against Url answers true.
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await _listener.GetContextAsync();
                    using (var reader = new StreamReader(context.Request.InputStream))
                        _bodies.Add(await reader.ReadToEndAsync());
                    context.Response.Close();
                }
            });
        }

        public string Next()
        {
            Assert.True(_bodies.TryTake(out var body, 20000), "Nothing was posted.");
            return body;
        }

        /// <summary>
        /// Closing the listener makes the pending GetContextAsync throw, which ends the loop.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
