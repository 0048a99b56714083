/*
 * Log lines for the console. They go through Console.Out, so while a console is attached they
 * reach it too. The connection and packet logs are switched on by --log-connections and
 * --log-packets.
 */
using System;
using System.Linq;

namespace Cosmoteer.Server
{
    static class ServerLog
    {
        public static bool IsLogConnections { get; } = Environment.GetCommandLineArgs().Contains("--log-connections");
        public static bool IsLogPackets { get; } = Environment.GetCommandLineArgs().Contains("--log-packets");

        public static void Log(string message)
        {
            Console.Out.WriteLine(message);
        }
    }
}
