/*
 * Checks how Destination parses text, names itself and compares with plain ints, how the store
 * prefix appears in generated sync guids, and the library's static settings. The inline data fixes
 * the special ids: "GC" is -1000, "*" is -100 and 0 is Central. Input is trimmed before it is
 * read. StoreIdNeedsInitialize reads StoreID from a second copy of the library in its own
 * collectible load context. That way, Initialize calls made by other tests cannot hide the
 * exception.
 */
using System;
using System.Reflection;
using System.Runtime.Loader;
using MELDADEX.Central.ObjectFactory;
using MELDADEX.Central.ObjectFactory.Helpers;
using Xunit;

namespace ObjectFactory.Tests
{
    public class DestinationTests
    {
        [Theory]
        [InlineData("GC", -1000, "Global Catalog")]
        [InlineData(" * ", -100, "Global Distribution (*)")]
        [InlineData(" 12 ", 12, "Store 12")]
        [InlineData("0", 0, "Central")]
        public void DestinationReadsItsWords(string text, int storeId, string name)
        {
            var destination = Destination.FromString(text);
            Assert.Equal(storeId, destination.StoreID);
            Assert.Equal(name, destination.ToString());
            // Destination converts to and from int both ways: the cast builds one, and == compares
            // it with a plain id.
            Assert.Equal((Destination)storeId, destination);
            Assert.True(destination == storeId);
        }

        [Fact]
        public void DestinationGroupAndBadWord()
        {
            var group = new Destination(new[] { 3, 5 });
            Assert.True(group.IsStoreGroup);
            Assert.Equal("Stores: 3, 5", group.ToString());
            Assert.True(Destination.Central.IsToCentral);
            Assert.NotEqual(Destination.GlobalCatalog, Destination.GlobalDistribution);
            // Text that is neither a number nor a known word throws InvalidCastException.
            Assert.Throws<InvalidCastException>(() => Destination.FromString("north"));
        }

        [Fact]
        public void SyncGuidStartsWithTheStore()
        {
            // The store id fills the first three hex digits: 26 is 0x01a and 4095 is 0xfff. So
            // 4096 and negative ids are out of range.
            Assert.StartsWith("01a", SyncGuidHelpers.GenerateSyncGuid(26).ToString());
            Assert.StartsWith("fff", SyncGuidHelpers.GenerateSyncGuid(4095).ToString());
            Assert.Throws<ArgumentOutOfRangeException>(() => SyncGuidHelpers.GenerateSyncGuid(4096));
            Assert.Throws<ArgumentOutOfRangeException>(() => SyncGuidHelpers.GenerateSyncGuid(-1));
        }

        [Fact]
        public void StoreIdNeedsInitialize()
        {
            // A fresh copy of the library, whose static settings no other test has touched.
            var context = new AssemblyLoadContext("fresh", true);
            var fresh = context.LoadFromAssemblyPath(typeof(DataFactory).Assembly.Location).GetType(typeof(DataFactory).FullName);
            // Reflection wraps the getter's exception in TargetInvocationException, so the actual
            // error is checked through InnerException.
            var error = Assert.Throws<TargetInvocationException>(() => fresh.GetProperty("StoreID").GetValue(null));
            Assert.IsType<InvalidOperationException>(error.InnerException);
            context.Unload();

            // Store id 0 marks the server side; 7 is a store.
            DataFactory.Initialize("Server=127.0.0.1", 0);
            Assert.True(DataFactory.IsServerSide);
            DataFactory.Initialize("Server=127.0.0.1", 7);
            Assert.False(DataFactory.IsServerSide);
            Assert.Equal(7, DataFactory.StoreID);
        }
    }
}
