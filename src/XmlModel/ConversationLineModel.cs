/*
 * Maps one dialogue line from XML: an id, text, optional Next ids pointing to other lines,
 * conditions, consequences and an endType. IsValid requires exactly one of Next or endType, and at
 * most one Next for a player line.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using DialogueEditor.Conditions;

namespace DialogueEditor.XmlModel
{
    public class ConversationLine
    {
        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlArray("Next")]
        [XmlArrayItem("LineId")]
        public List<string> Next { get; set; } = new List<string>();

        [XmlArray("Conditions")]
        [XmlArrayItem("Condition")]
        public List<DialogueCondition> Conditions { get; set; } = new List<DialogueCondition>();

        [XmlArray("Consequences")]
        [XmlArrayItem("Consequence")]
        public List<DialogueConsequence> Consequences { get; set; } = new List<DialogueConsequence>();

        [XmlAttribute("endType")]
        public string EndType { get; set; }

        [XmlElement("Text")]
        public string Text { get; set; }

        /// <summary>
        /// Example: Next=[a,b] with no endType is valid for an NPC line but not a player line, and
        /// Next=[a] with an endType set is never valid.
        /// </summary>
        public bool IsValid(bool isPlayerLine)
        {
            bool hasNext = Next != null && Next.Count > 0;
            bool hasEndType = !string.IsNullOrEmpty(EndType);

            // 不能同时有next和endType
            if (hasNext && hasEndType)
                return false;

            // 必须有一个有效连接
            if (!hasNext && !hasEndType)
                return false;

            // 玩家对话的next只能是一个
            if (isPlayerLine && hasNext && Next.Count > 1)
                return false;

            return true;
        }
    }
}
