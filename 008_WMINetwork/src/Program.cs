using System;
using Microsoft.SqlServer.Management.Smo.Wmi;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;

namespace WMINetwork
{
    class Program
    {
        static void Main(string[] args)
        {
            // get a ManagedComputer object using default constructor
            ManagedComputer com = new ManagedComputer();
            for (int i = 0; i <= com.ServerInstances.Count - 1; i++)
            {
                if (com.ServerInstances[i].Name == "MSSQLSERVER")
                {
                    // list protocols supported by the instance
                    for (int j = 0; j <= com.ServerInstances[i].ServerProtocols.Count - 1; j++)
                    {
                        // print the protocol name and whether it is enabled
                        Console.WriteLine(com.ServerInstances[i].ServerProtocols[j].Name);
                        Console.WriteLine(com.ServerInstances[i].ServerProtocols[j].IsEnabled);
                        // list the property names of the first protocol
                        if (j == 0)
                        {
                            foreach (Property prop in com.ServerInstances[i].ServerProtocols[j].Properties)
                                Console.WriteLine(prop.Name);
                        }
                        // if protocol is named pipes, enable it
                        if (com.ServerInstances[i].ServerProtocols[j].Name == "Np")
                        {
                            com.ServerInstances[i].ServerProtocols[j].IsEnabled = true;
                            com.ServerInstances[i].ServerProtocols[j].Alter();
                        }
                    }
                }
            }
        }

    }
}
