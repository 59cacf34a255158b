/*
 * Holds the job rules of a business object as repeated <job> elements with no wrapper. The list
 * starts empty, and Clone deep-copies each job in order.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;

namespace MELDADEX.Central.ObjectFactory.Rules.Validator
{
    public class JobsRule
    {
        #region XML-Properties

        [XmlElement("job")]
        public List<JobRule> Job { get; set; }

        #endregion

        public JobsRule()
        {
            Job = new List<JobRule>();
        }

        public JobsRule Clone()
        {
            return new JobsRule { Job = new List<JobRule>(Job.Select(o => o?.Clone())) };
        }
    }
}
