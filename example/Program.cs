// What a store's program does with the library: package a new Product row as a sync job, queue it
// for the central server, and show the T-SQL that the server will run for it.
// Usage: dotnet run --project example -- "Coffee" 2.50
using System;
using System.IO;
using MELDADEX.Central.ObjectFactory;
using MELDADEX.Central.ObjectFactory.Helpers;
using MELDADEX.Central.ObjectFactory.SchemaObjects.Serialization;
using Stubs;

using var sqlServer = new SqlServerStandIn();
DataFactory.Initialize(sqlServer.ConnectionString, 1);

var bof = new SerializationFactory(Path.Combine(AppContext.BaseDirectory, "Product.xml"));
var job = new Job("Product", JobOperation.insert, SyncGuidHelpers.GenerateSyncGuid(DataFactory.StoreID));
if (args.Length > 0) job.AddField("Name", args[0]);
if (args.Length > 1) job.AddField("Price", args[1]);
bof.Jobs.Add(job);

var jobGuid = SyncGuidHelpers.GenerateSyncGuid(DataFactory.StoreID);
try
{
    await DataFactory.AddJobToHolder(bof, jobGuid, Destination.Central);
}
catch (Exception e)
{
    Console.Error.WriteLine("The job was refused: " + e.Message);
    return 1;
}

var statement = sqlServer.Statements[0];
Console.WriteLine("Statement that reached SQL Server:");
Console.WriteLine(statement.Trim());
Console.WriteLine();
Console.WriteLine("T-SQL that the central server runs for that package:");
var package = statement.Split('\'')[3];
Console.WriteLine(DataFactory.GetSqlQuery(package, true).Trim());
return 0;
