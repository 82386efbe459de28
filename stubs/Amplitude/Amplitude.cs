// Stand-in for the Amplitude analytics SDK for Unity: sends nothing; keeps what it is given for a test to read.
using System.Collections.Generic;

public class Amplitude
{
    static Amplitude s_instance;
    public static Amplitude Instance => s_instance ?? (s_instance = new Amplitude());

    public bool logging;
    public string apiKey;
    public string userId;
    public readonly List<KeyValuePair<string, IDictionary<string, object>>> events = new List<KeyValuePair<string, IDictionary<string, object>>>();
    public readonly Dictionary<string, object> userProperties = new Dictionary<string, object>();

    public void init(string apiKey) { this.apiKey = apiKey; }
    public void logEvent(string evt) => logEvent(evt, null);
    public void logEvent(string evt, IDictionary<string, object> properties) => events.Add(new KeyValuePair<string, IDictionary<string, object>>(evt, properties));
    public void setUserId(string userId) { this.userId = userId; }

    public void setUserProperties(IDictionary<string, object> properties)
    {
        foreach (var property in properties)
            userProperties[property.Key] = property.Value;
    }
}
