/*
 * Optional telemetry that sends Mixpanel events and posts error reports over HTTP, but only when
 * the command line contains --metrics followed by a name. The static constructor reads that name
 * once and creates the Mixpanel client with the server version and name attached as properties.
 * Connect and disconnect events are sent asynchronously with up to three tries, and each send in
 * flight is tracked in _eventTasks so that Main can wait for IsReadyToExit. Exceptions are
 * reported synchronously, blocking the caller until the report and event sends finish.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Halfling.Collections;
using Halfling.Platforms;
using Mixpanel;

namespace Cosmoteer.Server
{
    static class ServerMetrics
    {
        static readonly string ERROR_REPORT_URL = Environment.GetEnvironmentVariable("ERROR_REPORT_URL") ?? "https://reports.example/error_report.php";
        const string MIXPANEL_TOKEN = "YOUR_MIXPANEL_TOKEN";

        static readonly IMixpanelClient _mixpanel;
        /// <summary>
        /// Keys are Mixpanel send tasks still in flight, and an empty dictionary makes
        /// IsReadyToExit true.
        /// </summary>
        static readonly ConcurrentDictionary<Task, object> _eventTasks;

        public static string MetricsName { get; }
        static string GetMetricsName()
        {
            var args = Environment.GetCommandLineArgs();
            var idx = Algorithms.IndexOf(args, "--metrics");
            // The name is the argument after --metrics; for example, "--metrics eu1" gives "eu1".
            if (idx >= 0 && idx + 1 < args.Length) return args[idx + 1];
            return null;
        }

        public static bool Enabled { get { return MetricsName != null; } }
        public static bool IsReadyToExit => _eventTasks.Count == 0;

        static ServerMetrics()
        {
            _eventTasks = new ConcurrentDictionary<Task, object>();

            MetricsName = GetMetricsName();
            if (Enabled)
            {
                var properties = new { server_version = ServerApp.ServerVersion, server_name = MetricsName };
                // Left null when disabled, and every send method checks Enabled before using it.
                _mixpanel = new MixpanelClient(MIXPANEL_TOKEN, null, properties);
            }
        }

        public static void OnClientConnected(string metricsID)
        {
            SendMixpanelEvent("server_client_connected", new { DistinctId = metricsID });
        }

        public static void OnClientDisconnected(MachineID machineID)
        {
            SendMixpanelEvent("server_client_disconnected", new { DistinctId = machineID.ToString() });
        }

        public static void OnException(Exception e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            SendErrorReport("SERVER EXCEPTION", e.ToString());
            // GetBaseException reports the innermost cause, for example the exception wrapped
            // inside an AggregateException.
            SendMixpanelEventSynchronous("server_exception", new { type = e.GetBaseException().GetType().FullName, message = e.GetBaseException().Message });
        }

        static async void SendMixpanelEvent(string eventName, object properties = null)
        {
            if (!Enabled)
                return;

            bool success = false;
            int maxTries = 3;

            // Stops after the first success or after three failures, and each failure logs its try
            // number, for example "try 2/3".
            for (int i = 0; !success && i < maxTries; i++)
            {
                var task = _mixpanel.TrackAsync(eventName, properties ?? new { });
                // Registered before the await, so IsReadyToExit stays false until this send
                // completes.
                _eventTasks.TryAdd(task, eventName);
                success = await task;
                _eventTasks.TryRemove(task, out _);

                if (!success)
                    Console.Error.WriteLine($"Failed sending Mixpanel event '{eventName}'. (try {i + 1}/{maxTries})");
            }
        }

        static void SendMixpanelEventSynchronous(string eventName, object properties = null)
        {
            if (!Enabled)
                return;

            bool success = false;
            int maxTries = 3;

            for (int i = 0; !success && i < maxTries; i++)
            {
                success = _mixpanel.Track(eventName, properties ?? new { });
                if (!success)
                    Console.Error.WriteLine($"Failed sending Mixpanel event '{eventName}'. (try {i + 1}/{maxTries})");
            }
        }

        static void SendErrorReport(string errorType, string msg)
        {
            if (!Enabled)
                return;

            // The report holds a header line with the error type, the server name and version, two
            // blank lines, and then the message.
            var message = new StringBuilder("ERROR TYPE: " + errorType);
            message.AppendLine();
            message.AppendLine("Server: " + MetricsName);
            message.AppendLine("Version: " + ServerApp.ServerVersion);
            message.AppendLine();
            message.AppendLine();
            message.AppendLine(msg);

            try
            {
                using (var client = new HttpClient())
                {
                    using (var content = new MultipartFormDataContent())
                    {
                        content.Add(new StringContent(message.ToString()), "message");

                        // Blocks on Result, so the report finishes before OnException goes on to
                        // the Mixpanel event.
                        var response = client.PostAsync(ERROR_REPORT_URL, content).Result;
                        if (response.IsSuccessStatusCode)
                        {
                            string responseText = response.Content.ReadAsStringAsync().Result;
                            Console.Error.WriteLine(responseText);
                        }
                        else
                        {
                            Console.Error.WriteLine("Error reporting error: " + response.StatusCode);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any network or HTTP failure is only logged, so reporting does not throw back
                // into the unhandled-exception handler.
                Console.Error.WriteLine(e.ToString());
            }
        }
    }
}
