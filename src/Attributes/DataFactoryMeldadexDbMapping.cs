/*
 * Property attribute that holds one database name string, set once in the constructor and read
 * through DbName.
 */
using System;

namespace MELDADEX.Central.ObjectFactory.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class DataFactoryMeldadexDbMapping : Attribute
    {
        public virtual string DbName { get; }

        public DataFactoryMeldadexDbMapping(string dbName)
        {
            DbName = dbName;
        }
    }
}
