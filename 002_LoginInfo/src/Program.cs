/*
 * For each login on the local default SQL Server instance, prints the object names from its object
 * permissions, then its property names, using SMO.
 */
using Microsoft.SqlServer.Management.Smo;
using System;

namespace LoginInfo
{
    class Program
    {
        static void Main(string[] args)
        {
            Server server = new Server("(local)");
            foreach (Login login in server.Logins)
            {

                foreach (var per in login.EnumObjectPermissions()) {
                    Console.WriteLine(per.ObjectName);
                }

                // Only the names are written, not the values.
                foreach (Property property in login.Properties) {
                    Console.WriteLine(property.Name);
                }
                
            }
        }
    }
}
