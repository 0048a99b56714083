/*
 * Entry point and admin console for the relay. Main picks one of three modes from the arguments:
 * print help, attach to another instance's loopback TCP console, or run a VirtualLanServer until
 * the shared _exitter task completes. Commands typed locally and commands received from an
 * attached console both go through HandleCommand, where "shutdown" completes _exitter and lets
 * Main dispose the server. Before returning, Main waits until ServerMetrics has no event sends in
 * flight. Unhandled exceptions are forwarded to ServerMetrics.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Cosmoteer.Server
{
    public static class ServerApp
    {
        public const string ServerVersion = "0.2.7";
        public const int AppID = 70435250;
        public const string Copyright = "Copyright (C) 2011-2019 Example Studio LLC. All Rights Reserved.";

        /// <summary>
        /// VirtualLanServer denies a join request as incompatible when its GameVersion is not in
        /// this list.
        /// </summary>
        public static readonly string[] CompatibleServerVersions =
            {
                ServerVersion,
            };

        /// <summary>
        /// Completed by the shutdown command. Main blocks on it while the server runs, and the
        /// input and attach-listener loops check it to decide when to stop.
        /// </summary>
        static readonly TaskCompletionSource<object> _exitter = new TaskCompletionSource<object>();
        static VirtualLanServer _server;

        static void Main(string[] args)
        {
            // Registered before anything else, so exceptions raised during startup also reach
            // ServerMetrics.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            ServerLog.Log("Cosmoteer Lobby Server");
            ServerLog.Log("Version " + ServerVersion);
            ServerLog.Log(Copyright);
            WriteDivider();

            if (args.Contains("--help"))
            {
                Help();
                return;
            }
            else if (args.Contains("--attach"))
            {
                // In attach mode no server is created, and this process only relays console text
                // to and from the running instance.
                AttachToServer();
            }
            else
            {
                // ListenForAttachers is async void, so it returns at its first pending await and
                // keeps listening in the background while Main goes on.
                if (args.Contains("--attachable"))
                    ListenForAttachers();

                using (_server = new VirtualLanServer())
                {
                    if (!args.Contains("--nostdin"))
                    {
                        PrintCommands(false);
                        HandleConsoleInput();
                    }
                    // Blocks the main thread until the shutdown command completes _exitter;
                    // leaving the using block then disposes the server.
                    _exitter.Task.Wait();
                }

                Console.WriteLine("Goodbye!");
            }

            // Polls until no Mixpanel sends are in flight, so queued metrics are not dropped at
            // process exit. This also runs after attach mode ends.
            while (!ServerMetrics.IsReadyToExit)
                Thread.Sleep(1);
        }

        static void Help()
        {
            Console.WriteLine("Optional command-line parameters:");

            Console.WriteLine($"--port XXXXX\n\tThe UDP port on which the server will listen for game clients to connect. (Default is {ServerConfig.DEFAULT_PORT}.)");

            Console.WriteLine("--log-connections\n\tWrites connect/disconnect logs to the console.");

            Console.WriteLine("--log-packets\n\tWrites information about every forwarded packet to the console. This will greatly slow down the server.");

            Console.WriteLine($"--maxplayers XXX\n\tThe maximum number of players that can be connected to the server at the same time. (Default is {ServerConfig.DEFAULT_MAX_PLAYERS}.)");

            Console.WriteLine("--password XXXXX\n\tThe password that must be used to join the server.");

            Console.WriteLine("--banlist path/to/banlist/file\n\tThe file that contains a list of I.P. addresses and machine IDs to ban. This file will be reloaded automatically every 10 minutes.");

            Console.WriteLine("--attachable\n\tThe server can be attached to using the --attach argument.");

            Console.WriteLine("--attach\n\tAttaches to a running server on localhost that was started with the --attachable argument.");

            Console.WriteLine($"--attachport XXXXX\n\tThe TCP port to use when attaching to a running server. (Default is {ServerConfig.DEFAULT_ATTACH_PORT}.)");

            Console.WriteLine("--nostdin\n\tDoes not read from standard input on the command line. This can save CPU when running as a daemon process.");
        }

        static void PrintCommands(bool isAttached)
        {
            WriteDivider();
            Console.WriteLine("Admin commands:");
            Console.WriteLine("  shutdown - Disconnects all players and shuts down the server.");
            Console.WriteLine("  stats - Prints statistics about the number of players and bandwidth usage.");
            Console.WriteLine("  list - Prints the ID, IP address, and port of every connected player.");
            Console.WriteLine("  drain - Blocks all incoming connection requests but does not disconnect any already-connected players.");
            if (ServerConfig.Banlist != null)
                Console.WriteLine("  reload-banlist - Reloads the file of banned I.P. addresses and machine IDs.");
            if (isAttached)
                Console.WriteLine("  detach - Detaches from the server.");
            WriteDivider();
        }

        static void WriteDivider()
        {
            Console.WriteLine("----------------------------------------");
        }

        /// <summary>
        /// Reads lines on a separate thread so that Main can block on _exitter. The loop checks
        /// _exitter only after each line, so it ends after handling the command that triggered
        /// shutdown.
        /// </summary>
        static void HandleConsoleInput()
        {
            new Thread(() =>
                           {
                               do { HandleCommand(Console.ReadLine()); }
                               while (!_exitter.Task.IsCompleted);
                           }) { IsBackground = true }
                .Start();
        }

        static void HandleCommand(string cmd)
        {
            // Console.ReadLine returns null at end of input, and such input is ignored.
            if (cmd == null)
                return;
            // Commands ignore case and surrounding whitespace, so " Stats " runs the "stats"
            // command.
            cmd = cmd.Trim().ToLowerInvariant();
            switch (cmd)
            {
                case "shutdown":
                    _exitter.TrySetResult(null);
                    break;
                case "stats":
                    _server.PrintStats();
                    break;
                case "list":
                    _server.PrintConnections();
                    break;
                case "drain":
                    // Only later join requests are affected: OnConnectionRequested denies them,
                    // and players already connected stay.
                    _server.AcceptingConnections = false;
                    Console.WriteLine("Connections will no longer be accepted.");
                    break;
                case "reload-banlist":
                    _server.ReloadBanlistFile();
                    break;
                default:
                    Console.WriteLine($"Unknown command '{cmd}'.");
                    break;
            }
        }

        /// <summary>
        /// Connects to the loopback port of an instance started with --attachable. One thread
        /// echoes every character the server writes until it closes the connection, while this
        /// thread sends each typed line until "detach" is entered, input ends or a write fails.
        /// </summary>
        static void AttachToServer()
        {
            Console.WriteLine($"Attaching to server running on TCP port {ServerConfig.AttachPort}...");
            var s = new TcpClient();
            s.Connect(IPAddress.Loopback, ServerConfig.AttachPort);
            var stream = s.GetStream();
            Console.WriteLine("Attached!");

            PrintCommands(true);

            new Thread(() =>
                           {
                               try
                               {
                                   // Any exception, such as the one raised when detach closes the
                                   // socket, silently ends this echo thread.
                                   var reader = new StreamReader(stream);
                                   int c;
                                   while ((c = reader.Read()) != -1)
                                       Console.Write((char)c);
                               }
                               catch { }
                           })
                .Start();

            var writer = new StreamWriter(stream) { AutoFlush = true };
            while (true)
            {
                var msg = Console.ReadLine();
                msg = msg?.Trim().ToLowerInvariant();
                if (msg == null || msg == "detach")
                {
                    s.Close();
                    break;
                }
                try { writer.WriteLine(msg); }
                catch { break; }
            }
            Console.WriteLine("Detached!");
        }

        /// <summary>
        /// Serves one attached console at a time: the listener is stopped while a client is
        /// attached and restarted after it detaches. During a session Console.Out is redirected to
        /// the TCP stream, so all console output, including command results, goes to the attached
        /// console. Lines it sends run through HandleCommand like local input.
        /// </summary>
        static async void ListenForAttachers()
        {
            var listener = new TcpListener(IPAddress.Loopback, ServerConfig.AttachPort);
            listener.Start();
            Console.WriteLine($"Listening for attachers on TCP port {ServerConfig.AttachPort}.");
            while (!_exitter.Task.IsCompleted)
            {
                var s = await listener.AcceptTcpClientAsync();
                listener.Stop();
                Console.WriteLine("Attached!");

                // With the stream wrapped, a failed write through the redirected console completes
                // UntilException instead of throwing in whichever code was writing.
                var stream = new CatchableStream(s.GetStream());

                var writer = new StreamWriter(stream) { AutoFlush = true };
                var oldOut = Console.Out;
                Console.SetOut(writer);

                new Thread(() =>
                               {
                                   try
                                   {
                                       var reader = new StreamReader(stream);
                                       while (true)
                                       {
                                           var line = reader.ReadLine();
                                           if (line == null)
                                               break;

                                           HandleCommand(line);
                                       }

                                       // A null line means the attached side closed the
                                       // connection, and forcing completion ends the session the
                                       // same way a failure would.
                                       stream.ForceException();
                                   }
                                   catch { stream.ForceException(); }
                               }) { IsBackground = true }
                    .Start();

                // Resumes only after reading ends or a read, write or flush fails, and then
                // closes the connection and restores the local console.
                await stream.UntilException();
                s.Close();
                Console.SetOut(oldOut);
                Console.WriteLine("Detached!");
                listener.Start();
            }
        }

        static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // An ExceptionObject that is not an Exception is not reported.
            var exception = e.ExceptionObject as Exception;
            if (exception != null)
                ServerMetrics.OnException(exception);
        }
    }
}
