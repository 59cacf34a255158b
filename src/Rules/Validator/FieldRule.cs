/*
 * Describes one field of a rule as a set of XML attributes covering its name, type, value and
 * default, key and foreign-key links, and flags; Clone makes a field-by-field copy.
 */
using System;
using System.Xml.Serialization;

namespace MELDADEX.Central.ObjectFactory.Rules.Validator
{
    /// <summary>
    /// When a FieldRule is nested in a job, find or collection item, its element name comes from
    /// the parent's XmlElement ("field"); this root name applies only when a FieldRule is
    /// serialized on its own.
    /// </summary>
    [XmlRootAttribute("job")]
    public class FieldRule
    {
        #region XML-Properties

        [XmlAttribute("deltaoperation")]
        public string DeltaOperation { get; set; }

        [XmlAttribute("fetch")]
        public string Fetch { get; set; }

        /// <summary>
        /// This and the other bool attributes read as false when they are absent from the XML.
        /// </summary>
        [XmlAttribute("foreignkey")]
        public bool Foreignkey { get; set; }

        [XmlAttribute("foreignTable")]
        public string ForeignTable { get; set; }

        [XmlAttribute("foreignColumn")]
        public string ForeignColumn { get; set; }

        [XmlAttribute("mandatory")]
        public bool IsMandatory { get; set; }

        [XmlAttribute("isReadOnly")]
        public bool IsReadOnly { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlAttribute("useparentGUID")]
        public bool UseParentGuid { get; set; }

        [XmlAttribute("value")]
        public string Value { get; set; }

        [XmlAttribute("defaultValue")]
        public string DefaultValue { get; set; }

        [XmlAttribute("isPK")]
        public bool IsPK { get; set; }

        #endregion

        public FieldRule Clone()
        {
            // All thirteen properties are strings or bools, so this member-wise copy shares no
            // mutable state with the source.
            return new FieldRule
            {
                DeltaOperation = DeltaOperation,
                Fetch = Fetch,
                Foreignkey = Foreignkey,
                DefaultValue = DefaultValue,
                ForeignColumn = ForeignColumn,
                ForeignTable = ForeignTable,
                IsMandatory = IsMandatory,
                IsPK = IsPK,
                IsReadOnly = IsReadOnly,
                Name = Name,
                Type = Type,
                UseParentGuid = UseParentGuid,
                Value = Value
            };
        }
    }
}
