using System;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Smo.Agent;
 
namespace SMOAdmin
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length > 0)
                typeof(Program).GetMethod(args[0], System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null);
            else
                TransferDB();
        }

        static private void ListProperties()
        {
            // Connect to the local, default instance of SQL Server.
            Server srv = new Server();
            
            // Reference the database.
            Database db = srv.Databases[0];
            
            // Create a SqlPropertyInfo array and assign it the EnumPropertyInfo of the properties of the Database object.
            SqlPropertyInfo spi;
            SqlPropertyInfo[] spia = db.Properties.EnumPropertyInfo();
            
            // Loop through each property and output the results for each.
            for (int i = 0; i < spia.Length; i++)
            {
                spi = spia[i];
                Console.WriteLine("{0,-35} {1,-25} {2}", spi.Name, spi.PropertyType.Name, spi.Versions.ToString().Replace("Version", ""));
            }
        }
        

        static private void StartAJob()
        {
            Server srv = new Server();
            JobServer jobServer = srv.JobServer;

            if (jobServer.Jobs.Contains("New Smo Job")) 
            {
                jobServer.Jobs["New Smo Job"].Drop();
            }

            Job job = new Job(jobServer, "New Smo Job");
            JobStep step = new JobStep(job, "Step 1");

            step.SubSystem = AgentSubSystem.TransactSql;
            step.Command = "select 1";

            job.Create();
            step.Create();
            job.ApplyToTargetServer(srv.Name);

            job.Start();
         }

       static private void Backup()
       {
            Server srv = new Server();
            
            Backup bk = new Backup();
            
            bk.BackupSetDescription = "Set description";
            bk.Action = BackupActionType.Database;
            bk.BackupSetName = "Backup set #1";
            bk.Database = "msdb";
            bk.MediaDescription = "Media description";
            bk.MediaName = "Media name";
            
            bk.Devices.AddDevice(@"c:\back1a.bak", DeviceType.File);
            bk.Devices.AddDevice(@"c:\back1b.bak", DeviceType.File);

            BackupDeviceList[] mirror = new BackupDeviceList[2];
            
            BackupDeviceList mirr1 = new BackupDeviceList();
            mirr1.AddDevice(@"c:\back2a.bak", DeviceType.File);
            mirr1.AddDevice(@"c:\back2b.bak", DeviceType.File);
            
            BackupDeviceList mirr2 = new BackupDeviceList();
            mirr2.AddDevice(@"c:\back3a.bak", DeviceType.File);
            mirr2.AddDevice(@"c:\back3b.bak", DeviceType.File);

            mirror[0] = mirr1;
            mirror[1] = mirr2;

            bk.Mirrors = mirror;
            bk.FormatMedia = true;
            bk.Initialize = true;
            bk.SkipTapeHeader = true;

            bk.SqlBackup(srv);
       }

         static private void Partitioning()
         {
             // Connect to the database on the local, default instance of SQL Server.
             Server srv = new Server();
             if (srv.Databases.Contains("smotestdb"))
             {
                 srv.Databases["smotestdb"].Drop();
             }

             Database db = new Database(srv, "smotestdb");
             db.Create();

             // Create two filegroups.
             db.FileGroups.Add(new FileGroup(db, "PART1_FG"));
             db.FileGroups.Add(new FileGroup(db, "PART2_FG"));

             // Create one file in each filegroup.
             db.FileGroups[0].Files.Add(new DataFile(db.FileGroups[0], "datafile1", @"C:\Program Files\Microsoft SQL Server\MSSQL.1\MSSQL\Data\db_1.mdf"));
             db.FileGroups[1].Files.Add(new DataFile(db.FileGroups[1], "datafile2", @"C:\Program Files\Microsoft SQL Server\MSSQL.1\MSSQL\Data\db_2.mdf"));
             db.Alter();

             // Create a PartitionFunction with one partitioning column of type Int.
             PartitionFunction pf = new PartitionFunction(db, "MyPartitionFunction");
             pf.PartitionFunctionParameters.Add(new PartitionFunctionParameter(pf, DataType.Int));
             pf.RangeType = RangeType.Left;
             
             // Define the boundary values of the  function
             pf.RangeValues = new object[1]{5000};
             pf.Create();

             // Create the associated partition scheme on the two filegroups.
             PartitionScheme ps = new PartitionScheme(db, "MyPartitionScheme");
             ps.PartitionFunction = "MyPartitionFunction";
             ps.FileGroups.Add("PART1_FG");
             ps.FileGroups.Add("PART2_FG");
             ps.Create();

             // Create a table partitioned on column c1 by the partition scheme.
             Table tb = new Table(db, "MyTable");
             tb.Columns.Add(new Column(tb, "c1", DataType.Int));
             tb.Columns.Add(new Column(tb, "c2", DataType.VarChar(100)));
             tb.PartitionScheme = "MyPartitionScheme";
             tb.PartitionSchemeParameters.Add(new PartitionSchemeParameter(tb, "c1"));
             tb.Create();
        }

        static private void TransferDB()
        {
            Server srv2 = new Server(@".\sql1"); //destination
            Server srv = new Server("."); // source

            Database db = srv.Databases["xmltest"];
            Transfer transfer = new Transfer(db);
            transfer.CopyAllObjects = true;
            transfer.DropDestinationObjectsFirst = true;
            transfer.CopySchema = true;
            transfer.CopyData = true;
            transfer.DestinationServer = "dest-server.example";
            transfer.DestinationDatabase = "testdb";
            transfer.Options.IncludeIfNotExists = true;
            transfer.TransferData();
        }

        static private void ColumnConstraint()
        {
            // Connect to the database on the local server.
            Server srv = new Server();
            Database db = srv.Databases["testdb"];

            // Define new table
            Table tb = new Table(db, "MyTestTable");

            // Add a column with a default constraint
            Column col = new Column(tb, "c1", DataType.DateTime);
            col.AddDefaultConstraint();
            col.DefaultConstraint.Text = "getdate()";
            tb.Columns.Add(col);

            // Create the table on the instance of SQL Server.
            tb.Create();
        }
    }
}
