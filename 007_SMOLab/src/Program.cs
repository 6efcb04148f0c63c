using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Smo.Broker;

namespace SMOLab
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length > 0)
                typeof(Program).GetMethod(args[0], System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null);
            else
                AdvScripter();
        }

        static void GetProperties()
        {
            /***** Properties *****/

            // Connect to the default server.
            Server srv = new Server();

            // Print the default init fields for tables.
            StringCollection sc = srv.GetDefaultInitFields(typeof(Table));
            foreach (string s in sc)
                Console.WriteLine(s);


            // Reference the database.
            Database db = srv.Databases["pubs"];


            // Reference the Jobs table.
            Table tb = db.Tables["jobs"];


            // PropertyCollection
            // Print the total number of properties.
            Console.WriteLine(db.Tables[0].Properties.Count);


            // Iterate through the collection and print the name, Expensive setting and Retrieved state for each property.  
            SparsePrintProperties(db.Tables[0]);
            
            Console.WriteLine(tb.CreateDate);
            PrintProperties(tb);

            Console.WriteLine(tb.DataSpaceUsed);
            PrintProperties(tb);
        }

        static void CreateServiceBrokerObjects()
        {
            try
            {
                Server srv = new Server();
                Database db = new Database(srv, "TestBroker");
                db.Create();

                //Create the message types.
                MessageType[] msgs = new MessageType[3];
                msgs[0] = new MessageType(db.ServiceBroker, "http://www.RaltaRa.example/messages/Invoice");
                msgs[0].MessageTypeValidation = MessageTypeValidation.WellFormedXml;
                msgs[0].Create();

                msgs[1] = new MessageType(db.ServiceBroker, "http://www.RaltaRa.example/messages/Payment");
                msgs[1].MessageTypeValidation = MessageTypeValidation.WellFormedXml;
                msgs[1].Create();

                msgs[2] = new MessageType(db.ServiceBroker, "http://www.RaltaRa.example/messages/NonPayment");
                msgs[2].MessageTypeValidation = MessageTypeValidation.WellFormedXml;
                msgs[2].Create();


                //Create the contract.
                ServiceContract cont = new ServiceContract(db.ServiceBroker, "http://www.RaltaRa.example/contracts/InvoiceContract/v1.0");
                MessageTypeMapping[] mapping = new MessageTypeMapping[3];
                mapping[0] = new MessageTypeMapping(cont, "http://www.RaltaRa.example/messages/Invoice");
                mapping[0].MessageSource = MessageSource.Initiator;
                cont.MessageTypeMappings.Add(mapping[0]);
                mapping[1] = new MessageTypeMapping(cont, "http://www.RaltaRa.example/messages/Payment");
                mapping[1].MessageSource = MessageSource.Target;
                cont.MessageTypeMappings.Add(mapping[1]);
                mapping[2] = new MessageTypeMapping(cont, "http://www.RaltaRa.example/messages/NonPayment");
                mapping[2].MessageSource = MessageSource.Target;
                cont.MessageTypeMappings.Add(mapping[2]);

                cont.Create();


                //Create queues.
                ServiceQueue invoiceQueue = new ServiceQueue(db.ServiceBroker, "InvoiceQueue");
                invoiceQueue.Create();

                ServiceQueue sendInvoiceQueue = new ServiceQueue(db.ServiceBroker, "SendInvoiceQueue");
                sendInvoiceQueue.Create();
                

                //Create services.
                BrokerService service1 = new BrokerService(db.ServiceBroker, "http://www.RaltaRa.example/services/InvoiceService/v1.0");
                service1.QueueName = "InvoiceQueue";
                ServiceContractMapping scm1 = new ServiceContractMapping(service1, "http://www.RaltaRa.example/contracts/InvoiceContract/v1.0");
                service1.ServiceContractMappings.Add(scm1);
                service1.Create();

                BrokerService service2 = new BrokerService(db.ServiceBroker, "http://www.RaltaRa.example/services/SendInvoiceService/v1.0");
                service2.QueueName = "SendInvoiceQueue";
                ServiceContractMapping scm2 = new ServiceContractMapping(service2, "http://www.RaltaRa.example/contracts/InvoiceContract/v1.0");
                service2.ServiceContractMappings.Add(scm2);
                service2.Create();


                // Enumerate the brokers services.
                foreach (BrokerService obj in db.ServiceBroker.Services)
                {
                    PrintProperties(obj);
                }


                // Scripting options that we'll use below.
                ScriptingOptions so2 = new ScriptingOptions();
                so2.WithDependencies = false;


                // Script the brokers services.
                StringCollection sc;
                foreach (BrokerService obj in db.ServiceBroker.Services)
                {
                    sc = obj.Script(so2);
                    foreach (string s in sc)
                        Console.WriteLine(s);
                }

                

                db.Drop();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                if (ex.InnerException != null)
                    Console.WriteLine(ex.InnerException.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }

        static void AdvScripter()
        {
            // Connect to server.
            Server srv = new Server(".");

            Scripter scripter = new Scripter(srv);

            // Set the scripting options we want.
            scripter.Options.IncludeDatabaseContext = true;
            scripter.Options.IncludeHeaders = true;

            StringCollection coll;

            Urn[] urns = new Urn[1];
            urns[0] = new Urn("Server[@Name='sqlhost.example']/Database[@Name='pubs']/Table[@Name='titleauthor' and @Schema='dbo']");


            DependencyTree tree = scripter.DiscoverDependencies(urns, DependencyType.Parents);
            DependencyCollection depends = null;
            DependencyTreeNode root = null;

            root = tree.FirstChild;

            // Loop until we reference to the 
            // point in the dep chain where we 
            // were originally called.
            while (root.FirstChild != null)
            {
                root = root.FirstChild;
            }

            // Get rid of the node that has no children.
            tree.Remove(root);

            // Walk the tree now.
            depends = scripter.WalkDependencies(tree);

            // Configure script options.
            scripter.Options.DriForeignKeys = true;
            scripter.Options.DriPrimaryKey = true;

            // Get rid of the last object in the tree.
            depends.RemoveAt(depends.Count - 1);

            // Get the list of objects from the dependency walker.
            coll = scripter.ScriptWithList(depends);

            // Print the scripting string(s).
            foreach (string str in coll)
                Console.WriteLine(str);
        }

        // Print the name, Expensive setting and Retrieved state of each property of an object.
        static void SparsePrintProperties(SqlSmoObject obj)
        {
            foreach (Property p in obj.Properties)
            {
                Console.WriteLine("{0,-20}\t Expensive={1,-5}\t Retrieved={2}",
                    p.Name, p.Expensive, p.Retrieved);
            }
        }

        // Print all the properties of an object on separate lines.
        static void PrintProperties(SqlSmoObject obj)
        {
            foreach (Property p in obj.Properties)
            {
                Console.WriteLine("{0,-20}\t Expensive={1,-5}\t Value={2}",
                    p.Name, p.Expensive, p.Value);
            }
        }
    }

}
