using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;

namespace MELDADEX.Central.ObjectFactory.Rules.Validator
{
    [XmlRootAttribute("job")]
    public class JobRule
    {
        #region XML-Properties

        /// <summary>
        /// Reads as 0 when the attribute is absent.
        /// </summary>
        [XmlAttribute("enforceQueryOrder")]
        public int EnforceQueryOrder { get; set; }

        [XmlElement("field")]
        public List<FieldRule> Fields { get; set; }

        [XmlElement("linkedJob")]
        public List<LinkedJobRule> LinkedJob { get; set; }

        [XmlElement("find")]
        public FindRule Find { get; set; }

        [XmlAttribute("mandatory")]
        public bool IsMandatory { get; set; }

        [XmlAttribute("operation")]
        public string Operation { get; set; }

        [XmlAttribute("tablename")]
        public string TableName { get; set; }

        [XmlAttribute("bypassOperationIfNotExists")]
        public bool BypassOperationIfNotExists { get; set; }

        #endregion

        public JobRule()
        {
            Fields = new List<FieldRule>();
            LinkedJob = new List<LinkedJobRule>();
        }

        public JobRule Clone()
        {
            return new JobRule
            {
                EnforceQueryOrder = EnforceQueryOrder,
                Fields = new List<FieldRule>(Fields?.Select(o => o?.Clone())),
                LinkedJob = new List<LinkedJobRule>(LinkedJob?.Select(o => o?.Clone())),
                Find = Find?.Clone(),
                IsMandatory = IsMandatory,
                Operation = Operation,
                TableName = TableName,
                BypassOperationIfNotExists = BypassOperationIfNotExists
            };
        }
    }
}
