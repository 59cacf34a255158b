/*
 * Defines the root of an XML rule tree read by XmlSerializer as a <businessObject> element, with
 * name and destination attributes, an origin Guid element, and nested jobs and prerequisites
 * sections. Clone copies the whole tree, so edits to the copy leave the source untouched.
 */
using System;
using System.Xml.Serialization;

namespace MELDADEX.Central.ObjectFactory.Rules.Validator
{
    [Serializable]
    [XmlRootAttribute("businessObject")]
    public class BusinessObjectRule
    {
        #region XML-Properties

        [XmlElement("originGuid")]
        public Guid OriginGuid { get; set; }

        [XmlElement("jobs")]
        public JobsRule JobsRule { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("destination")]
        public string Destination { get; set; }

        [XmlElement("prerequisites")]
        public Prerequisites Prerequisites { get; set; }

        #endregion

        public BusinessObjectRule Clone()
        {
            // Null jobs or prerequisites sections stay null in the copy.
            return new BusinessObjectRule
            {
                OriginGuid = OriginGuid,
                JobsRule = JobsRule?.Clone(),
                Name = Name,
                Destination = Destination,
                Prerequisites = Prerequisites?.Clone()
            };
        }
    }
}
