/*
 * Uses SMO to print the names of every extended property on each Service Broker queue in msdb on
 * the local default SQL Server instance.
 */
using System;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Smo.Broker;

namespace NoSBQueueExtProp
{
    class Program
    {
        static void Main(string[] args)
        {
            Microsoft.SqlServer.Management.Smo.Server svr = new Microsoft.SqlServer.Management.Smo.Server();
            Database dbMsdb = svr.Databases["msdb"];
            foreach (ServiceQueue queue in dbMsdb.ServiceBroker.Queues)
            {
                foreach (ExtendedProperty xp in queue.ExtendedProperties)
                {
                    // Writes only each property's name, one per line, not its value.
                    Console.WriteLine(xp.Name);
                }
            }
        }
    }
}
