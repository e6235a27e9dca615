// Replacement for the cloud platform's client SDK (outside code, not served): the model types that
// selrebexlib reads, as JSON with camel-case names and enums as lower-case strings.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace PureCloudPlatform.Client.V2.Model
{
    public class UserMe
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class PresenceDefinition
    {
        public string SystemPresence { get; set; }
    }

    public class UserPresence
    {
        public PresenceDefinition PresenceDefinition { get; set; }
    }

    public class PresenceEventUserPresence
    {
        public PresenceDefinition PresenceDefinition { get; set; }
    }

    public class EntityReference
    {
        public string Id { get; set; }
    }

    public class CallMediaParticipant
    {
        [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
        public enum DirectionEnum { Inbound, Outbound }

        [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
        public enum StateEnum { Alerting, Dialing, Contacting, Offering, Connected, Disconnected, Terminated }

        public EntityReference User { get; set; }
        public DirectionEnum? Direction { get; set; }
        public StateEnum? State { get; set; }
    }

    public class CallConversation
    {
        public List<CallMediaParticipant> Participants { get; set; }
    }

    public class OutOfOffice
    {
        public bool? Active { get; set; }
    }

    public class UserRoutingStatusRoutingStatus
    {
        public string Status { get; set; }
    }
}
