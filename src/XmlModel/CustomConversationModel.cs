/*
 * Maps one conversation from XML. Id, name, type, entry token and priority are attributes, while
 * PlayerSays and NPCSays elements appear repeated directly under the conversation.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DialogueEditor.XmlModel
{
    public class CustomConversation
    {
        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// 对话类型：normal（普通）, prisoner（战俘专用）
        /// </summary>
        [XmlAttribute("type")]
        public string Type { get; set; } = "normal";

        /// <summary>
        /// Defaults to hero_main_options whatever the type, so a prisoner conversation without this
        /// attribute starts from that token.
        /// </summary>
        [XmlAttribute("inputToken")]
        public string InputToken { get; set; } = "hero_main_options";

        [XmlAttribute("priority")]
        public int Priority { get; set; } = 100;

        [XmlElement("PlayerSays")]
        public List<ConversationLine> PlayerLines { get; set; } = new List<ConversationLine>();

        [XmlElement("NPCSays")]
        public List<ConversationLine> NpcLines { get; set; } = new List<ConversationLine>();
    }
}
