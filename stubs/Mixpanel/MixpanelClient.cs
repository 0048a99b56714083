/*
 * Stand-in for the Mixpanel analytics client, with only what ServerMetrics calls. Each track POSTs
 * one JSON object, {"event": name, "properties": {...}}, to the address in the environment
 * variable MIXPANEL_URL; the properties are the super properties, the event's own, and the token.
 * A track answers whether the POST succeeded, and false when MIXPANEL_URL is not set.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Mixpanel
{
    public interface IMixpanelClient
    {
        Task<bool> TrackAsync(string eventName, object properties);
        bool Track(string eventName, object properties);
    }

    public class MixpanelClient : IMixpanelClient
    {
        static readonly HttpClient _http = new HttpClient();

        readonly string _token;
        readonly object _superProperties;

        /// <summary>
        /// The config is accepted for the callers, which pass null; this stand-in has none.
        /// </summary>
        public MixpanelClient(string token, object config, object superProperties)
        {
            _token = token;
            _superProperties = superProperties;
        }

        public async Task<bool> TrackAsync(string eventName, object properties)
        {
            var url = Environment.GetEnvironmentVariable("MIXPANEL_URL");
            if (url == null)
                return false;

            var all = new Dictionary<string, object>();
            foreach (var source in new[] { _superProperties, properties })
            {
                if (source == null)
                    continue;
                foreach (var property in source.GetType().GetProperties())
                    all[property.Name] = property.GetValue(source);
            }
            all["token"] = _token;

            var json = JsonSerializer.Serialize(new Dictionary<string, object> { ["event"] = eventName, ["properties"] = all });
            try
            {
                using (var response = await _http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")))
                    return response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool Track(string eventName, object properties)
        {
            return TrackAsync(eventName, properties).GetAwaiter().GetResult();
        }
    }
}
