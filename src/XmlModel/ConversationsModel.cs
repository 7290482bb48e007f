/*
 * Root XML element holding a version attribute, defaulting to 1.0, and one CustomConversation per
 * Conversation element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DialogueEditor.XmlModel
{
    [XmlRoot("Conversations")]
    public class Conversations
    {
        [XmlAttribute("version")]
        public string Version { get; set; } = "1.0";

        [XmlElement("Conversation")]
        public List<CustomConversation> ConversationList { get; set; } = new();
    }
}
