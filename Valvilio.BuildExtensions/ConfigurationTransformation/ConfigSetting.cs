/*
 * Defines the XML shape of one setting: a key and an overwritable flag, plus a value stored either
 * as an attribute or as a child element.
 */
using System.Xml.Serialization;

namespace Valvilio.BuildExtensions.ConfigurationTransformation
{
    public abstract class ConfigSetting
    {
        [XmlAttribute(AttributeName = "key")]
        public string Key { get; set; }

        /// <summary>
        /// XmlSerializer leaves this false when the attribute is absent, so a base value is kept
        /// unless the attribute is set explicitly.
        /// </summary>
        [XmlAttribute(AttributeName = "overwritable")]
        public bool Overwritable { get; set; }

        /// <summary>
        /// Ignored here so that each subclass can map Value itself.
        /// </summary>
        [XmlIgnore]
        public abstract string Value { get; set; }

    }

    public class ValueSetting : ConfigSetting
    {
        [XmlAttribute(AttributeName = "value")]
        public override string Value { get; set; }
    }

    /// <summary>
    /// Stores the value as a child element, which allows a whole block of text as the value.
    /// </summary>
    public class SectionSetting : ConfigSetting
    {
        [XmlElement(ElementName="value")]
        public override string Value { get; set; }
    }
}
