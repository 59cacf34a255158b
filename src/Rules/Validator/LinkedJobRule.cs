/*
 * Maps a <linkedJob> element with table name, operation and query-order attributes and repeated
 * <collectionItem> children; Clone deep-copies the collection items.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;

namespace MELDADEX.Central.ObjectFactory.Rules.Validator
{
    [XmlRootAttribute("linkedJob")]
    public class LinkedJobRule
    {
        #region XML-Properties

        /// <summary>
        /// Unlike the job and table rules, this flag is read from a &lt;mandatory&gt; child element
        /// rather than an attribute, and it is false when that element is missing.
        /// </summary>
        [XmlElement("mandatory")]
        public bool IsMandatory { get; set; }

        [XmlElement("collectionItem")]
        public List<CollectionItemRule> CollectionItem { get; set; }

        [XmlAttribute("enforceQueryOrder")]
        public int EnforceQueryOrder { get; set; }

        [XmlAttribute("operation")]
        public string Operation { get; set; }

        [XmlAttribute("tablename")]
        public string TableName { get; set; }

        #endregion

        public LinkedJobRule()
        {
            CollectionItem = new List<CollectionItemRule>();
        }

        public LinkedJobRule Clone()
        {
            // Each collection item is cloned in order, and a null entry stays null.
            return new LinkedJobRule
            {
                CollectionItem = new List<CollectionItemRule>(CollectionItem?.Select(o => o?.Clone())),
                EnforceQueryOrder = EnforceQueryOrder,
                IsMandatory = IsMandatory,
                Operation = Operation,
                TableName = TableName
            };
        }
    }
}
