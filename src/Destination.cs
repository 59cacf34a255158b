/*
 * Holds where a job is sent as a single store ID. Negative sentinels and zero mark the global
 * catalog (-1000), global distribution (-100), a store group (-10) and central (0), and any other
 * value names one store. Values come from the constructors, the static presets, an explicit int
 * cast or FromString, and convert back to int implicitly. Equality and hashing use StoreID alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;


namespace MELDADEX.Central.ObjectFactory
{
    public struct Destination
    {
        private const int gcStoreID = -1000;
        private const int globalDistributionStoreID = -100;
        private const int centralStoreID = 0;
        private const int storeGroupStoreID = -10;

        public Destination(int storeID)
        {
            StoreID = storeID;
            // A single-store destination gets an empty list rather than null; only default
            // instances, such as None, have a null StoreList.
            StoreList = new List<int>();
        }

        public Destination(IEnumerable<int> storesID)
        {
            // Any sequence gets the group sentinel, so IsStoreGroup holds even for an empty list;
            // the stores are copied into a new list.
            StoreID = storeGroupStoreID;
            StoreList = new List<int>(storesID);
        }

        /// <summary>
        /// Never assigned, so it holds default(Destination): StoreID 0 and a null StoreList.
        /// </summary>
        public static Destination None { get; private set; }
        public int StoreID { get; private set; }
        public List<int> StoreList { get; private set; }

        public bool IsGlobalCatalog => StoreID == gcStoreID;
        public bool IsGlobalDistribution => StoreID == globalDistributionStoreID;

        public bool IsToCentral => StoreID == centralStoreID;
        public bool IsStoreGroup => StoreID == storeGroupStoreID;
       

        public static Destination GlobalCatalog { get; private set; } = new Destination(gcStoreID);
        public static Destination Central { get; private set; } = new Destination(centralStoreID);
        public static Destination GlobalDistribution { get; private set; } = new Destination(globalDistributionStoreID);

        public static explicit operator Destination(int storeID)
        {
            return new Destination(storeID);
        }

        public static implicit operator int(Destination destination)
        {
            return destination.StoreID;
        }

        public static bool operator ==(Destination destination, int storeID)
        {
            return destination.StoreID == storeID;
        }

        public static bool operator !=(Destination destination, int storeID)
        {
            return destination.StoreID != storeID;
        }

        public static Destination FromString(string parameter)
        {
            // Normalizing first lets " GC " and "gc" both map to GlobalCatalog; a null parameter
            // throws here.
            parameter = parameter.ToLower().Trim();
            if (parameter == "gc") return GlobalCatalog;
            if (parameter == "*") return GlobalDistribution;

            int value = 0;
            // Sentinels parse too, so "-10" gives a store group with an empty list and "0" equals
            // Central.
            if (int.TryParse(parameter, out value))
                return new Destination(value);

            throw new InvalidCastException("Destination is not valid. It should be \"GC\", \"*\" or Store ID.");
        }

        public override bool Equals(object obj)
        {
            // StoreList is not compared, so two store groups with different stores are equal.
            if (obj is Destination) return this.StoreID == ((Destination)obj).StoreID;
            if (obj is int) return this.StoreID == (int)obj;
            return false;
        }

        public override string ToString()
        {
            switch (StoreID)
            {
                case centralStoreID:
                    return "Central";
                case gcStoreID:
                    return "Global Catalog";
                case globalDistributionStoreID:
                    return "Global Distribution (*)";
                case storeGroupStoreID:
                    // A group of stores 3 and 7 gives "Stores: 3, 7".
                    return "Stores: " + string.Join(", ", StoreList);
                default:
                    return string.Format("Store {0}", StoreID);
            }
        }

        public override int GetHashCode()
        {
            // Hashes StoreID only, consistent with Equals.
            return StoreID.GetHashCode();
        }
    }
}
