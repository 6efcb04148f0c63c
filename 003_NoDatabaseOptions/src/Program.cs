/*
 * Looks up the Scratch database through SMO and reads its options, then discards the result.
 */
using Microsoft.SqlServer.Management.Smo.Agent;

namespace NoDatabaseOptions
{
    class Program
    {
        static void Main(string[] args)
        {
            // The parameterless constructor targets the default SQL Server instance on the local
            // machine.
            Microsoft.SqlServer.Management.Smo.Server server = new Microsoft.SqlServer.Management.Smo.Server();
            var d = server.Databases["Scratch"];
            var options = d.DatabaseOptions;
        }
    }
}
