/*
 * Server settings, read once from the command line. Each option takes the argument after it, and
 * an option that is absent keeps the default that ServerApp.Help prints.
 */
using System;
using Halfling.Collections;

namespace Cosmoteer.Server
{
    static class ServerConfig
    {
        public const int DEFAULT_PORT = 35872;
        public const int DEFAULT_MAX_PLAYERS = 100;
        public const int DEFAULT_ATTACH_PORT = 35872;

        public static int Port { get; } = GetInt("--port", DEFAULT_PORT);
        public static int MaxPlayers { get; } = GetInt("--maxplayers", DEFAULT_MAX_PLAYERS);
        /// <summary>
        /// A client that has no password sends "", so with no --password every client matches.
        /// </summary>
        public static string Password { get; } = GetString("--password") ?? "";
        /// <summary>
        /// Kept as given, and null without --banlist; VirtualLanServer parses it as an absolute URI.
        /// </summary>
        public static string Banlist { get; } = GetString("--banlist");
        public static int AttachPort { get; } = GetInt("--attachport", DEFAULT_ATTACH_PORT);

        static string GetString(string option)
        {
            var args = Environment.GetCommandLineArgs();
            var idx = Algorithms.IndexOf(args, option);
            // The value is the argument after the option; for example, "--port 35873" gives "35873".
            if (idx >= 0 && idx + 1 < args.Length) return args[idx + 1];
            return null;
        }

        static int GetInt(string option, int defaultValue)
        {
            var value = GetString(option);
            return value != null ? int.Parse(value) : defaultValue;
        }
    }
}
