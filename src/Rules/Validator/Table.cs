/*
 * Maps one <table> prerequisite to three XML attributes (a mandatory flag, a name and a rule
 * string), and Clone copies all three; an absent mandatory attribute reads as false.
 */
using System.Xml.Serialization;

namespace MELDADEX.Central.ObjectFactory.Rules.Validator
{
    [XmlRootAttribute("table")]
    public class Table
    {
        #region XML-Properties

        [XmlAttribute("mandatory")]
        public bool IsMandatory { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("prerequisiteRule")]
        public string PrerequisiteRule { get; set; }

        #endregion

        public Table Clone()
        {
            return new Table
            {
                IsMandatory = IsMandatory,
                Name = Name,
                PrerequisiteRule = PrerequisiteRule
            };
        }
    }
}
