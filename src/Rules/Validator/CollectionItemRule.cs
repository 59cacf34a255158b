/*
 * Groups a list of field rules read from repeated <field> child elements with no wrapper element.
 * The constructor starts the list empty, and Clone deep-copies each field in order, keeping null
 * entries as null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;

namespace MELDADEX.Central.ObjectFactory.Rules.Validator
{
    [XmlRootAttribute("collectionItem")]
    public class CollectionItemRule
    {
        #region XML-Properties

        [XmlElement("field")]
        public List<FieldRule> Fields { get; set; }

        #endregion

        public CollectionItemRule()
        {
            Fields = new List<FieldRule>();
        }

        public CollectionItemRule Clone()
        {
            return new CollectionItemRule { Fields = new List<FieldRule>(Fields?.Select(o => o?.Clone())) };
        }
    }
}
