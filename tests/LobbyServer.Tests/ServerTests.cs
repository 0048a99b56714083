/*
 * One test a job of the server (../shared/JOBS.md), each through the built server as a process.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static Cosmoteer.Server.Tests.Net;

namespace Cosmoteer.Server.Tests
{
    /// <summary>
    /// Runs the built server as a separate process in each test and checks it only from outside:
    /// console output and exit code, the TCP attach port, UDP join replies and relayed packets seen
    /// by game clients, and HTTP posts caught by a local collector. Each test takes fresh ports
    /// from FreePort, so its server doesn't share sockets with another test's server. Before
    /// sending commands, joining or attaching, a test waits for a known output line, such as the
    /// admin command list or a listening message, so that input reaches a server that has finished
    /// starting.
    /// </summary>
    public class ServerTests
    {
        // The stream indexes and flag of VirtualLanServer, as a game client sends them.
        const byte DIRECT = 1, BROADCAST = 2, FLAGS = 3;
        /// <summary>
        /// A single bit, sent on the FLAGS stream as the four bytes BitConverter gives for a uint.
        /// </summary>
        const uint RECEIVE_BROADCASTS = 1;

        [Fact]
        public void HelpPrintsTheOptionsAndExits()
        {
            using (var server = new ServerProcess("--help"))
            {
                Assert.Equal(0, server.WaitForExit());
                // Carriage returns are removed first so the check holds with either line ending.
                Assert.Contains("--port XXXXX\n\tThe UDP port on which the server will listen for game clients to connect. (Default is 35872.)", server.Output.Replace("\r", ""));
                Assert.Contains("--nostdin", server.Output);
                // No start message shows that --help exits before the server starts.
                Assert.DoesNotContain("Starting server", server.Output);
            }
        }

        [Fact]
        public void ConsoleCommandsRunUntilShutdown()
        {
            var port = FreePort();
            // --metrics with no name after it, as the last argument, leaves metrics off.
            using (var server = new ServerProcess($"--port {port} --maxplayers 7 --metrics"))
            {
                // The command list marks the end of startup, and the banner lines are checked
                // against the output returned up to it.
                var output = server.WaitFor("Admin commands:");
                Assert.Contains($"Starting server on UDP port {port}...", output);
                Assert.Contains("Max players in server: 7", output);
                // The reload command is listed only when a banlist is given, as
                // BanListIsParsedAndReloaded shows.
                Assert.DoesNotContain("reload-banlist", output);

                using (var client = new GameClient())
                {
                    Assert.Equal("Accepted", client.Join(port, Request("", client.MachineID)));
                    // The padding and upper case show that commands are trimmed and matched
                    // without regard to case.
                    server.Send(" STATS ");
                    server.WaitFor("bytes/sec out (average)");
                    Assert.Contains("1 players connected.", server.Output);
                    // After the join traffic the inbound average must be above zero; the pattern
                    // allows thousands separators.
                    Assert.Matches(@"[1-9][\d,]* bytes/sec in \(average\)", server.Output);
                    server.Send("list");
                    // The list shows the client by its loopback address and local UDP port,
                    // followed by a quote.
                    server.WaitFor($"127.0.0.1:{client.LocalPort} \"");
                }
                server.Send("drain");
                server.WaitFor("Connections will no longer be accepted.");
                // An unknown command only prints a message; the later shutdown still exits with 0.
                server.Send("frobnicate");
                server.WaitFor("Unknown command 'frobnicate'.");
                server.Send("shutdown");
                Assert.Equal(0, server.WaitForExit());
                Assert.Contains("Goodbye!", server.Output);
            }
        }

        [Fact]
        public void AttachedConsoleRunsCommandsAndDetaches()
        {
            var attachPort = FreePort();
            // With --nostdin the server reads no console input, so only the attacher issues
            // commands.
            using (var server = new ServerProcess($"--port {FreePort()} --attachable --attachport {attachPort} --nostdin"))
            {
                server.WaitFor($"Listening for attachers on TCP port {attachPort}.");
                using (var attacher = new ServerProcess($"--attach --attachport {attachPort}"))
                {
                    attacher.WaitFor("detach - Detaches from the server.");
                    attacher.Send("stats");
                    attacher.WaitFor("players connected.");
                    // The end of its input detaches it.
                    attacher.CloseInput();
                    Assert.Equal(0, attacher.WaitForExit());
                    Assert.Contains("Detached!", attacher.Output);
                }
                // The server logs the detach too, and then takes the next attacher.
                server.WaitFor("Detached!");

                // The server takes the next attacher, and a shutdown through it stops the server
                // while it is still attached; it then detaches from the closed connection.
                using (var attacher = new ServerProcess($"--attach --attachport {attachPort}"))
                {
                    attacher.WaitFor("detach - Detaches from the server.");
                    attacher.Send("shutdown");
                    attacher.WaitFor("Goodbye!");
                    // The server exits while the attacher is still connected.
                    Assert.Equal(0, server.WaitForExit());
                    attacher.Send("detach");
                    Assert.Equal(0, attacher.WaitForExit());
                    // U+FFFF is what -1, the end-of-stream result of TextReader.Read, becomes when
                    // cast to char; its absence shows that the closed connection wasn't written
                    // out as text.
                    Assert.DoesNotContain("\uffff", attacher.Output);
                }
                // The server, run with --nostdin, never prints the admin command list.
                Assert.DoesNotContain("Admin commands:", server.Output);
            }
        }

        [Fact]
        public void JoinRequestsAreScreened()
        {
            var port = FreePort();
            var banlist = Path.GetTempFileName();
            var bannedMachine = NewMachineID();
            File.WriteAllText(banlist, $"127.0.0.2\n{bannedMachine}\n");
            using (var server = new ServerProcess($"--port {port} --password secret --maxplayers 1 --banlist {banlist}"))
            {
                server.WaitFor("Successfully loaded banlist.");
                var machine = NewMachineID();
                // A one-byte request and a request claiming version 0.1.0 are both refused as
                // incompatible.
                Assert.Equal("VersionIncompatible", Join(port, new byte[] { 1 }));
                Assert.Equal("VersionIncompatible", Join(port, Request("secret", machine, "0.1.0")));
                Assert.Equal("Banned", Join(port, Request("secret", machine), "127.0.0.2"));
                Assert.Equal("Banned", Join(port, Request("secret", bannedMachine)));
                Assert.Equal("IncorrectPassword", Join(port, Request("", machine)));
                using (var client = new GameClient())
                {
                    // The client stays joined for the rest of the block, which fills the single
                    // slot that --maxplayers 1 allows.
                    Assert.Equal("Accepted", client.Join(port, Request("secret", machine)));
                    Assert.Equal("ServerFull", Join(port, Request("secret", NewMachineID())));
                    server.Send("drain");
                    server.WaitFor("Connections will no longer be accepted.");
                    // The server is full and draining, and the reply is Denied rather than
                    // ServerFull, so draining is checked before capacity.
                    Assert.Equal("Denied", Join(port, Request("secret", NewMachineID())));
                }
            }
        }

        [Fact]
        public void PacketsAreRelayed()
        {
            var port = FreePort();
            using (var server = new ServerProcess($"--port {port} --log-connections --log-packets"))
            using (var a = new GameClient())
            using (var b = new GameClient())
            using (var c = new GameClient())
            {
                server.WaitFor("Admin commands:");
                // Joins a client and reads its routing ID from the --log-connections line "/
                // <machine ID> -> <id>", returning it as two bytes in the order BitConverter
                // gives, the form used to prefix relayed packets.
                byte[] RoutingID(GameClient client)
                {
                    Assert.Equal("Accepted", client.Join(port, Request("", client.MachineID)));
                    var match = Regex.Match(server.WaitFor($"/ {client.MachineID} -> "), $"/ {client.MachineID} -> (\\d+)");
                    return BitConverter.GetBytes(ushort.Parse(match.Groups[1].Value));
                }
                var idA = RoutingID(a);
                var idB = RoutingID(b);
                RoutingID(c);

                // Only c asks to receive broadcasts.
                c.Send(FLAGS, BitConverter.GetBytes(RECEIVE_BROADCASTS));
                // A one-byte direct packet can't hold a two-byte target ID; b's next packet must
                // still be the valid one that follows.
                a.Send(DIRECT, 7);
                a.Send(DIRECT, idB.Concat(new byte[] { 1, 2, 3 }).ToArray());
                // The server replaces the target ID with the sender's ID, so b gets a's ID
                // followed by the three payload bytes.
                Assert.Equal(idA.Concat(new byte[] { 1, 2, 3 }), b.Next(DIRECT));
                // The packet log shows sender => target and counts only the payload, three bytes
                // here.
                server.WaitFor($"[Packet] {BitConverter.ToUInt16(idA)} => {BitConverter.ToUInt16(idB)} (3 bytes)");

                a.Send(BROADCAST, 9, 9);
                Assert.Equal(idA.Concat(new byte[] { 9, 9 }), c.Next(BROADCAST));
                // A short pause gives any wrongly sent broadcast time to arrive; b's direct packet
                // was already taken by Next, so both queues must now be empty.
                Thread.Sleep(200);
                Assert.Empty(b.Received);
                Assert.Empty(a.Received);
            }
        }

        [Fact]
        public void BanListIsParsedAndReloaded()
        {
            var port = FreePort();
            var banlist = Path.GetTempFileName();
            var machine = NewMachineID();
            // The file has one valid machine ID, a padded line that parses as neither kind of ban,
            // and blank lines.
            File.WriteAllText(banlist, $"{machine}\n  junk line \n\n");
            using (var server = new ServerProcess($"--port {port} --banlist {banlist}"))
            {
                Assert.Contains("reload-banlist - ", server.WaitFor("Successfully loaded banlist."));
                // The bad line is reported with its padding trimmed.
                Assert.Contains("Couldn't parse ban: junk line\n", server.Output.Replace("\r", ""));
                Assert.Equal("Banned", Join(port, Request("", machine)));

                File.WriteAllText(banlist, "10.1.2.3\n");
                server.Send("reload-banlist");
                // The second argument waits for the second load message, the one that follows the
                // reload.
                server.WaitFor("Successfully loaded banlist.", 2);
                // The new list no longer names the machine, so the same request is now accepted.
                Assert.Equal("Accepted", Join(port, Request("", machine)));
            }
        }

        [Fact]
        public async Task MetricsTrackClientsUntilShutdown()
        {
            var port = FreePort();
            // The metrics URL variable points the server's event posts at the collector, and
            // --metrics eu1 names the server.
            using (var http = new HttpCollector())
            using (var server = new ServerProcess($"--port {port} --metrics eu1", ("MIXPANEL_URL", http.Url)))
            using (var client = new GameClient())
            {
                server.WaitFor("Admin commands:");
                Assert.Equal("Accepted", client.Join(port, Request("", client.MachineID)));
                var connected = http.Next();
                Assert.Contains("\"event\":\"server_client_connected\"", connected);
                Assert.Contains($"\"DistinctId\":\"{client.MachineID}\"", connected);
                Assert.Contains("\"server_version\":\"0.2.7\",\"server_name\":\"eu1\"", connected);

                // Shutdown disconnects the client, and its disconnect event is sent before exit.
                server.Send("shutdown");
                // The disconnect event, with its properties in this exact order, arrives only
                // after shutdown and before the process exits.
                Assert.Contains($"\"event\":\"server_client_disconnected\",\"properties\":{{\"server_version\":\"0.2.7\",\"server_name\":\"eu1\",\"DistinctId\":\"{client.MachineID}\"", http.Next());
                // The client must see its own disconnect within ten seconds.
                await client.Disconnected.Task.WaitAsync(TimeSpan.FromSeconds(10));
                Assert.Equal(0, server.WaitForExit());
            }
        }

        [Fact]
        public void UnhandledExceptionIsReported()
        {
            var attachPort = FreePort();
            // Holding the attach port makes the server's own bind fail with a SocketException that
            // isn't handled.
            var taken = new TcpListener(IPAddress.Loopback, attachPort);
            taken.Start();
            try
            {
                using (var http = new HttpCollector())
                using (var server = new ServerProcess($"--port {FreePort()} --attachable --attachport {attachPort} --nostdin --metrics eu1",
                                                      ("MIXPANEL_URL", $"http://127.0.0.1:{FreePort()}/"), ("ERROR_REPORT_URL", http.Url)))
                {
                    var report = http.Next();
                    Assert.Contains("ERROR TYPE: SERVER EXCEPTION", report);
                    Assert.Contains("Server: eu1", report);
                    Assert.Contains("Version: 0.2.7", report);
                    Assert.Contains("SocketException", report);
                    server.WaitFor("Failed sending Mixpanel event 'server_exception'. (try 3/3)");
                    // After the error report and the failed event sends, the process ends with a
                    // non-zero exit code.
                    Assert.NotEqual(0, server.WaitForExit());
                }
            }
            finally
            {
                // Releases the port even when an assertion fails.
                taken.Stop();
            }
        }
    }
}
