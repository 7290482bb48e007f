/*
 * Maps one consequence as type and value attributes, which the registrar joins as "type:value"
 * when value is present.
 */
using System;
using System.Xml.Serialization;

namespace DialogueEditor.XmlModel
{
    public class DialogueConsequence
    {
        [XmlAttribute("type")]
        public String Type { get; set; }

        [XmlAttribute("value")]
        public String Value { get; set; }
    }
}
