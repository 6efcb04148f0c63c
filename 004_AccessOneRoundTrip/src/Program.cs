/*
 * Connects to a SQL Server through SMO, resolves an object by URN, loads its properties, then
 * prints the ADO.NET connection statistics that this work produced.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace AccessOneRoundTrip
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("useage: AccessOneRoundTrip <server> <urn>");
                return;
            }

            Microsoft.SqlServer.Management.Smo.Server server;
            server = new Microsoft.SqlServer.Management.Smo.Server(args[0]);
            // Statistics are enabled before any query runs, so the counters cover GetSmoObject and
            // Initialize.
            server.ConnectionContext.SqlConnectionObject.StatisticsEnabled = true;
            Microsoft.SqlServer.Management.Smo.SqlSmoObject obj;
            obj = server.GetSmoObject(args[1]);
            // Initialize fetches the object's properties from the server.
            obj.Initialize();
            System.Collections.IDictionary statistics;
            statistics = server.ConnectionContext.SqlConnectionObject.RetrieveStatistics();
            // Prints each statistic name with its value.
            foreach (object statkey in statistics.Keys)
            {
                Console.WriteLine(statkey.ToString() + ": " + statistics[statkey]);
            }
        }
    }
}
