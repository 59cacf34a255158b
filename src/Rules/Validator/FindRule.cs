using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;

namespace MELDADEX.Central.ObjectFactory.Rules.Validator
{
    [XmlRootAttribute("find")]
    public class FindRule
    {
        #region XML-Properties

        [XmlElement("field")]
        public List<FieldRule> Fields { get; set; }

        #endregion

        /// <summary>
        /// Starts empty, so an absent &lt;field&gt; reads as an empty list and Clone has a list to
        /// copy.
        /// </summary>
        public FindRule()
        {
            Fields = new List<FieldRule>();
        }

        public FindRule Clone()
        {
            return new FindRule { Fields = new List<FieldRule>(Fields?.Select(o => o?.Clone())) };
        }
    }
}
