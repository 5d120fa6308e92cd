/*
 * Carries one listener event parsed from a console debug message, including its target name and
 * JSON payload.
 */
using Newtonsoft.Json.Linq;

namespace MediaMonkey_Remote_Library.MediaMonkey5
{
    public class ListenerCallbackData
    {
        public string TargetName { get; set; }
        public string EventName { get; set; }
        public JToken Data { get; set; }
        public string Event { get; set; }
    }
}
