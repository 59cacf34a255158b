/*
 * Wraps the prerequisite table rules, read as repeated <table> elements without a wrapper. The
 * list starts empty, and Clone copies each table, keeping null entries null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;

namespace MELDADEX.Central.ObjectFactory.Rules.Validator
{
    public class Prerequisites
    {
        #region XML-Properties

        [XmlElement("table")]
        public List<Table> Table { get; set; }

        #endregion

        public Prerequisites()
        {
            Table = new List<Table>();
        }

        public Prerequisites Clone()
        {
            return new Prerequisites { Table = new List<Table>(Table?.Select(o => o?.Clone())) };
        }
    }
}
