// Stand-in replacement for the RKIWeb helper library: JSON requests to the key-injection server and their replies.
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace RKIWeb.json
{
    public class RKI
    {
        private static readonly HttpClient http = new HttpClient();

        // Posts the fields as one JSON object and returns the reply body.
        public static string Post(string url, Dictionary<string, string> fields)
        {
            using (StringContent body = new StringContent(JsonSerializer.Serialize(fields), Encoding.UTF8, "application/json"))
            using (HttpResponseMessage reply = http.PostAsync(url, body).Result)
                return reply.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
        }

        // The text of a top-level field of a JSON object, or null when it is missing.
        public static string Value(string json, string name)
        {
            using (JsonDocument doc = JsonDocument.Parse(json))
                return doc.RootElement.TryGetProperty(name, out JsonElement e) ? e.ToString() : null;
        }
    }
}

namespace RKIWeb
{
    // Request document of the key-injection exchange; the device class only creates one.
    public class XML
    {
    }
}
