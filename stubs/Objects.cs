// Stand-in for SQL Server and its management objects (SMO): not the real library. The objects, tasks
// and scripts that the programs ask of a server, done on the elements of the server file.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SqlServer.Management.Smo.Agent;
using Microsoft.SqlServer.Management.Smo.Broker;

namespace Microsoft.SqlServer.Management.Smo
{
    public class Table : SqlSmoObject
    {
        public Table(Database database, string name) : base(database, name) { Set("Schema", "dbo"); }

        public string Schema => Get<string>("Schema");
        public DateTime CreateDate => Get<DateTime>("CreateDate");
        public double DataSpaceUsed => Get<double>("DataSpaceUsed");
        public ColumnCollection Columns => Collection<ColumnCollection>("Columns");
        public PartitionSchemeParameterCollection PartitionSchemeParameters => Collection<PartitionSchemeParameterCollection>("PartitionSchemeParameters");
        public string PartitionScheme { get => Get<string>("PartitionScheme"); set => Set("PartitionScheme", value); }

        // The tables that this one references through its foreign keys.
        internal IEnumerable<Table> Parents => E.Elements("ForeignKeys").Elements().Select(fk => ((Database)parent).Tables[(string)fk.Attribute("ReferencedTable")]);

        internal string ScriptCreate(ScriptingOptions so)
        {
            List<string> lines = Columns.Cast<Column>().Select(c => "\t[" + c.Name + "] " + c.DataType + ((bool?)c.E.Attribute("Nullable") == false ? " NOT NULL" : " NULL")).ToList();
            string[] key = Columns.Cast<Column>().Where(c => (bool?)c.E.Attribute("InPrimaryKey") == true).Select(c => "[" + c.Name + "]").ToArray();
            if (so.DriPrimaryKey && key.Length > 0)
                lines.Add(" CONSTRAINT [PK_" + Name + "] PRIMARY KEY (" + string.Join(", ", key) + ")");
            if (so.DriForeignKeys)
                foreach (XElement fk in E.Elements("ForeignKeys").Elements())
                    lines.Add(" CONSTRAINT [" + (string)fk.Attribute("Name") + "] FOREIGN KEY ([" + ((string)fk.Attribute("Columns")).Replace(",", "], [") + "]) REFERENCES [" + Schema + "].["
                        + (string)fk.Attribute("ReferencedTable") + "] ([" + ((string)fk.Attribute("ReferencedColumns")).Replace(",", "], [") + "])");
            return "CREATE TABLE [" + Schema + "].[" + Name + "](\n" + string.Join(",\n", lines) + "\n)";
        }
    }

    public class Column : SqlSmoObject
    {
        public Column(Table table, string name, DataType dataType) : base(table, name) { DataType = dataType; }

        public DataType DataType { get => new DataType(Get<string>("DataType")); set => Set("DataType", value); }
        public DefaultConstraint DefaultConstraint => E.Element("DefaultConstraint") == null ? null : Child<DefaultConstraint>("DefaultConstraint");

        public DefaultConstraint AddDefaultConstraint()
        {
            DefaultConstraint constraint = Child<DefaultConstraint>("DefaultConstraint");
            constraint.Set("Name", "DF_" + parent.Name + "_" + Name);
            return constraint;
        }
    }

    public class DefaultConstraint : SqlSmoObject
    {
        public string Text { get => Get<string>("Text"); set => Set("Text", value); }
    }

    public class DataType
    {
        internal DataType(string name) { Name = name; }
        public string Name { get; }
        public override string ToString() => Name;

        public static DataType Int => new DataType("int");
        public static DataType DateTime => new DataType("datetime");
        public static DataType VarChar(int maxLength) => new DataType("varchar(" + maxLength + ")");
    }

    public class FileGroup : SqlSmoObject
    {
        public FileGroup(Database database, string name) : base(database, name) { }
        public DataFileCollection Files => Collection<DataFileCollection>("Files");
    }

    public class DataFile : SqlSmoObject
    {
        public DataFile(FileGroup fileGroup, string name, string fileName) : base(fileGroup, name) { Set("FileName", fileName); }
        internal override string CollectionName => "Files";
        internal override void OnCreate() => File.WriteAllText(Store.Disk(Get<string>("FileName")), "");
    }

    public enum RangeType { Left }

    public class PartitionFunction : SqlSmoObject
    {
        public PartitionFunction(Database database, string name) : base(database, name) { }
        public PartitionFunctionParameterCollection PartitionFunctionParameters => Collection<PartitionFunctionParameterCollection>("PartitionFunctionParameters");
        public RangeType RangeType { get => Get<RangeType>("RangeType"); set => Set("RangeType", value); }
        public object[] RangeValues { get => Get<string>("RangeValues")?.Split(','); set => Set("RangeValues", string.Join(",", value)); }
    }

    public class PartitionFunctionParameter : SqlSmoObject
    {
        public PartitionFunctionParameter(PartitionFunction function, DataType dataType) : base(function, null) { Set("DataType", dataType); }
    }

    public class PartitionScheme : SqlSmoObject
    {
        StringCollection fileGroups;
        public PartitionScheme(Database database, string name) : base(database, name) { }
        public string PartitionFunction { get => Get<string>("PartitionFunction"); set => Set("PartitionFunction", value); }
        public StringCollection FileGroups => fileGroups ?? (fileGroups = new StringCollection());
        internal override void OnCreate() => Set("FileGroups", string.Join(",", FileGroups.Cast<string>()));
    }

    public class PartitionSchemeParameter : SqlSmoObject
    {
        public PartitionSchemeParameter(Table table, string name) : base(table, name) { }
    }

    public sealed class TableCollection : SmoCollection<Table> { }
    public sealed class ColumnCollection : SmoCollection<Column> { internal override bool ByName => false; }
    public sealed class FileGroupCollection : SmoCollection<FileGroup> { }
    public sealed class DataFileCollection : SmoCollection<DataFile> { }
    public sealed class PartitionFunctionCollection : SmoCollection<PartitionFunction> { }
    public sealed class PartitionFunctionParameterCollection : SmoCollection<PartitionFunctionParameter> { internal override bool ByName => false; }
    public sealed class PartitionSchemeCollection : SmoCollection<PartitionScheme> { }
    public sealed class PartitionSchemeParameterCollection : SmoCollection<PartitionSchemeParameter> { internal override bool ByName => false; }

    public enum BackupActionType { Database }
    public enum DeviceType { File }

    public class BackupDeviceList : List<string>
    {
        /// <summary>
        /// The device type is ignored and only the name is kept, so every device is a file; SMO's
        /// BackupDeviceList holds BackupDeviceItem objects, each of which carries its DeviceType.
        /// </summary>
        public void AddDevice(string name, DeviceType deviceType) => Add(name);
    }

    public class Backup
    {
        public BackupActionType Action { get; set; }
        public string BackupSetDescription { get; set; }
        public string BackupSetName { get; set; }
        public string Database { get; set; }
        public string MediaDescription { get; set; }
        public string MediaName { get; set; }
        public BackupDeviceList Devices { get; } = new BackupDeviceList();
        public BackupDeviceList[] Mirrors { get; set; }
        public bool FormatMedia { get; set; }
        public bool Initialize { get; set; }
        /// <summary>
        /// SqlBackup never reads SkipTapeHeader in this stub, while SMO passes it on to the BACKUP
        /// statement it runs.
        /// </summary>
        public bool SkipTapeHeader { get; set; }

        // Writes the backup set, with a copy of the database, to each device of the stripe and of each mirror.
        public void SqlBackup(Server srv)
        {
            Database db = srv.Databases[Database] ?? throw new FailedOperationException("Backup failed: database '" + Database + "' does not exist.");
            foreach (BackupDeviceList devices in new[] { Devices }.Concat(Mirrors ?? new BackupDeviceList[0]))
                for (int i = 0; i < devices.Count; i++)
                {
                    string file = Store.Disk(devices[i]);
                    XElement media = FormatMedia || Initialize || !File.Exists(file)
                        ? new XElement("BackupMedia", new XAttribute("MediaName", MediaName ?? ""), new XAttribute("MediaDescription", MediaDescription ?? ""))
                        : XElement.Load(file);
                    media.Add(new XElement("BackupSet", new XAttribute("Name", BackupSetName ?? ""), new XAttribute("Description", BackupSetDescription ?? ""),
                        new XAttribute("Action", Action), new XAttribute("Family", (i + 1) + " of " + devices.Count), new XAttribute("BackupFinishDate", DateTime.Now), new XElement(db.E)));
                    media.Save(file);
                }
        }
    }

    public class ScriptingOptions
    {
        public bool IncludeDatabaseContext { get; set; }
        public bool IncludeHeaders { get; set; }
        /// <summary>
        /// No script in this stub reads IncludeIfNotExists, so it never adds an existence check;
        /// SMO wraps each CREATE in an IF NOT EXISTS test when it is set.
        /// </summary>
        public bool IncludeIfNotExists { get; set; }
        public bool DriForeignKeys { get; set; }
        public bool DriPrimaryKey { get; set; }
        public bool WithDependencies { get; set; }

        internal void Header(StringCollection script, string type, string name)
        {
            if (IncludeHeaders)
                script.Add("/****** Object:  " + type + " " + name + "    Script Date: " + DateTime.Now + " ******/");
        }
    }

    public class Transfer
    {
        readonly Database database;
        public Transfer(Database database) { this.database = database; }

        public bool CopyAllObjects { get; set; }
        public bool DropDestinationObjectsFirst { get; set; }
        public bool CopySchema { get; set; }
        public bool CopyData { get; set; }
        public string DestinationServer { get; set; }
        public string DestinationDatabase { get; set; }
        public ScriptingOptions Options { get; } = new ScriptingOptions();

        // Copies each member of the source database's collections, with its rows when CopyData is set.
        public void TransferData()
        {
            Database dest = new Server(DestinationServer).Databases[DestinationDatabase]
                ?? throw new FailedOperationException("Transfer failed: database '" + DestinationDatabase + "' does not exist on " + DestinationServer + ".");
            // Nothing is copied unless CopyAllObjects and CopySchema are both set, so CopyData
            // alone copies no rows; SMO's Transfer can copy data into objects that already exist
            // without copying the schema.
            foreach (XElement collection in database.E.Elements().Where(x => CopyAllObjects && CopySchema && !x.HasAttributes))
                foreach (XElement member in collection.Elements())
                {
                    XElement target = dest.E.Element(collection.Name);
                    if (target == null)
                        dest.E.Add(target = new XElement(collection.Name));
                    XElement old = target.Elements().FirstOrDefault(x => Store.Same((string)x.Attribute("Name"), (string)member.Attribute("Name"))
                        && Store.Same((string)x.Attribute("Schema"), (string)member.Attribute("Schema")));
                    if (old != null && !DropDestinationObjectsFirst)
                        continue;
                    old?.Remove();
                    var copy = new XElement(member);
                    if (!CopyData)
                        copy.Elements("Rows").Remove();
                    target.Add(copy);
                }
            dest.Save();
        }
    }

    public enum DependencyType { Parents }

    public class DependencyTreeNode
    {
        internal Urn urn;
        internal DependencyTreeNode up;
        internal List<DependencyTreeNode> children = new List<DependencyTreeNode>();

        public DependencyTreeNode FirstChild => children.FirstOrDefault();

        internal void Add(Table table)
        {
            var node = new DependencyTreeNode { urn = table.Urn, up = this };
            children.Add(node);
            foreach (Table referenced in table.Parents.Where(t => t != null && t.Urn.Value != table.Urn.Value))
                node.Add(referenced);
        }

        // The objects below a node come before it.
        internal void Walk(DependencyCollection list)
        {
            foreach (DependencyTreeNode child in children)
                child.Walk(list);
            if (urn != null && !list.Any(d => d.Urn.Value == urn.Value))
                list.Add(new DependencyCollectionNode { Urn = urn });
        }
    }

    public class DependencyTree : DependencyTreeNode
    {
        public void Remove(DependencyTreeNode node) => node.up.children.Remove(node);
    }

    public class DependencyCollectionNode
    {
        public Urn Urn { get; internal set; }
    }

    public class DependencyCollection : List<DependencyCollectionNode> { }

    public class Scripter
    {
        readonly Server server;
        public Scripter(Server svr) { server = svr; }

        public ScriptingOptions Options { get; } = new ScriptingOptions();

        public DependencyTree DiscoverDependencies(Urn[] urns, DependencyType dependencyType)
        {
            var tree = new DependencyTree();
            foreach (Urn urn in urns)
                tree.Add((Table)server.GetSmoObject(urn));
            return tree;
        }

        public DependencyCollection WalkDependencies(DependencyTree tree)
        {
            var list = new DependencyCollection();
            tree.Walk(list);
            return list;
        }

        public StringCollection ScriptWithList(DependencyCollection objects)
        {
            var script = new StringCollection();
            string database = null;
            foreach (DependencyCollectionNode node in objects)
            {
                var table = (Table)server.GetSmoObject(node.Urn);
                if (Options.IncludeDatabaseContext && database != table.parent.Name)
                    script.Add("USE [" + (database = table.parent.Name) + "]");
                Options.Header(script, "Table", "[" + table.Schema + "].[" + table.Name + "]");
                script.Add(table.ScriptCreate(Options));
            }
            return script;
        }
    }
}

namespace Microsoft.SqlServer.Management.Smo.Agent
{
    public enum AgentSubSystem { TransactSql }

    public class JobServer : SqlSmoObject
    {
        public JobCollection Jobs => Collection<JobCollection>("Jobs");
    }

    public class Job : SqlSmoObject
    {
        public Job(JobServer jobServer, string name) : base(jobServer, name) { }

        public JobStepCollection JobSteps => Collection<JobStepCollection>("JobSteps");

        public void ApplyToTargetServer(string serverName)
        {
            E.Add(new XElement("TargetServer", new XAttribute("Name", serverName)));
            Save();
        }

        // The stand-in for SQL Server Agent runs the steps at once and records each run.
        public void Start()
        {
            if (JobSteps.Count == 0)
                throw new FailedOperationException("Start failed for Job '" + Name + "': the job has no steps.");
            foreach (JobStep step in JobSteps)
                E.Add(new XElement("JobRun", new XAttribute("Step", step.Name), new XAttribute("Command", step.Command ?? ""), new XAttribute("RunDate", DateTime.Now)));
            Save();
        }
    }

    public class JobStep : SqlSmoObject
    {
        public JobStep(Job job, string name) : base(job, name) { }
        public AgentSubSystem SubSystem { get => Get<AgentSubSystem>("SubSystem"); set => Set("SubSystem", value); }
        public string Command { get => Get<string>("Command"); set => Set("Command", value); }
    }

    public sealed class JobCollection : SmoCollection<Job> { }
    public sealed class JobStepCollection : SmoCollection<JobStep> { internal override bool ByName => false; }
}

namespace Microsoft.SqlServer.Management.Smo.Broker
{
    public enum MessageTypeValidation { WellFormedXml }
    public enum MessageSource { Initiator, Target }

    public class ServiceBroker : SqlSmoObject
    {
        public MessageTypeCollection MessageTypes => Collection<MessageTypeCollection>("MessageTypes");
        public ServiceContractCollection ServiceContracts => Collection<ServiceContractCollection>("ServiceContracts");
        public ServiceQueueCollection Queues => Collection<ServiceQueueCollection>("Queues");
        public BrokerServiceCollection Services => Collection<BrokerServiceCollection>("Services");
    }

    public class MessageType : SqlSmoObject
    {
        public MessageType(ServiceBroker serviceBroker, string name) : base(serviceBroker, name) { }
        public MessageTypeValidation MessageTypeValidation { get => Get<MessageTypeValidation>("MessageTypeValidation"); set => Set("MessageTypeValidation", value); }
    }

    public class ServiceContract : SqlSmoObject
    {
        public ServiceContract(ServiceBroker serviceBroker, string name) : base(serviceBroker, name) { }
        public MessageTypeMappingCollection MessageTypeMappings => Collection<MessageTypeMappingCollection>("MessageTypeMappings");
    }

    public class MessageTypeMapping : SqlSmoObject
    {
        public MessageTypeMapping(ServiceContract contract, string name) : base(contract, name) { }
        public MessageSource MessageSource { get => Get<MessageSource>("MessageSource"); set => Set("MessageSource", value); }
    }

    public class ServiceQueue : SqlSmoObject
    {
        public ServiceQueue(ServiceBroker serviceBroker, string name) : base(serviceBroker, name) { }
        internal override string CollectionName => "Queues";
        public ExtendedPropertyCollection ExtendedProperties => Collection<ExtendedPropertyCollection>("ExtendedProperties");
    }

    public class BrokerService : SqlSmoObject
    {
        public BrokerService(ServiceBroker serviceBroker, string name) : base(serviceBroker, name) { }
        internal override string CollectionName => "Services";
        public string QueueName { get => Get<string>("QueueName"); set => Set("QueueName", value); }
        public ServiceContractMappingCollection ServiceContractMappings => Collection<ServiceContractMappingCollection>("ServiceContractMappings");

        public StringCollection Script(ScriptingOptions scriptingOptions)
        {
            var script = new StringCollection();
            scriptingOptions.Header(script, "BrokerService", "[" + Name + "]");
            // The queue's schema is always written as dbo here; SMO's BrokerService has a
            // QueueSchema property that gives the schema in its script.
            script.Add("CREATE SERVICE [" + Name + "] ON QUEUE [dbo].[" + QueueName + "] ("
                + string.Join(", ", ServiceContractMappings.Cast<ServiceContractMapping>().Select(m => "[" + m.Name + "]")) + ")");
            return script;
        }
    }

    public class ServiceContractMapping : SqlSmoObject
    {
        public ServiceContractMapping(BrokerService service, string name) : base(service, name) { }
    }

    public sealed class MessageTypeCollection : SmoCollection<MessageType> { }
    public sealed class ServiceContractCollection : SmoCollection<ServiceContract> { }
    public sealed class MessageTypeMappingCollection : SmoCollection<MessageTypeMapping> { }
    public sealed class ServiceQueueCollection : SmoCollection<ServiceQueue> { }
    public sealed class BrokerServiceCollection : SmoCollection<BrokerService> { }
    public sealed class ServiceContractMappingCollection : SmoCollection<ServiceContractMapping> { }
}

namespace Microsoft.SqlServer.Management.Smo.Wmi
{
    // This computer is the first ManagedComputer of the server file.
    public class ManagedComputer : SqlSmoObject
    {
        public ManagedComputer() { e = Store.Doc.Root.Element("ManagedComputer"); }
        public ServerInstanceCollection ServerInstances => Collection<ServerInstanceCollection>("ServerInstances");
    }

    public class ServerInstance : SqlSmoObject
    {
        public ServerProtocolCollection ServerProtocols => Collection<ServerProtocolCollection>("ServerProtocols");
    }

    public class ServerProtocol : SqlSmoObject
    {
        public bool IsEnabled { get => Get<bool>("IsEnabled"); set => Set("IsEnabled", value); }
    }

    public sealed class ServerInstanceCollection : SmoCollection<ServerInstance> { }
    public sealed class ServerProtocolCollection : SmoCollection<ServerProtocol> { }
}
