// Stand-in for SQL Server and its management objects (SMO): not the real library. The servers are
// the elements of one XML file (SMO_SERVERS, else servers.xml in the current folder); an object is an
// element named after its class, its properties are attributes, its collections are child elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
    static class Store
    {
        static string path;
        static DateTime stamp;
        static XDocument doc;

        internal static XDocument Doc
        {
            get
            {
                string p = Path.GetFullPath(Environment.GetEnvironmentVariable("SMO_SERVERS") ?? "servers.xml");
                if (doc == null || p != path || File.GetLastWriteTimeUtc(p) != stamp)
                {
                    doc = XDocument.Load(p);
                    path = p;
                    stamp = File.GetLastWriteTimeUtc(p);
                }
                return doc;
            }
        }

        internal static void Save(XDocument d)
        {
            d.Save(path);
            stamp = File.GetLastWriteTimeUtc(path);
        }

        // A path on the server, such as c:\x\y.bak, is a file under the folder "disk" beside the server file.
        internal static string Disk(string serverPath)
        {
            string[] parts = new[] { Path.GetDirectoryName(path), "disk" }.Concat((serverPath.Substring(0, 1).ToLowerInvariant() + serverPath.Substring(2)).Split('\\')).ToArray();
            string file = Path.Combine(parts);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            return file;
        }

        internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    public class FailedOperationException : Exception
    {
        public FailedOperationException(string message) : base(message) { }
    }

    public abstract class SqlSmoObject
    {
        static readonly string[] expensive = { "DataSpaceUsed", "IndexSpaceUsed", "SpaceAvailable" };
        // The fields that a collection fetches with its members.
        internal static readonly string[] defaultInitFields = { "Name", "Schema" };
        internal SqlSmoObject parent;
        internal XElement e;
        HashSet<string> got;
        Dictionary<string, object> kids;
        bool initialized;

        protected SqlSmoObject() { }

        protected SqlSmoObject(SqlSmoObject parent, string name)
        {
            this.parent = parent;
            e = new XElement(GetType().Name);
            Set("Name", name);
        }

        internal virtual XElement E => e;
        internal HashSet<string> Got => got ?? (got = new HashSet<string>(defaultInitFields));
        internal SqlSmoObject Root => parent == null ? this : parent.Root;
        internal virtual string CollectionName => GetType().Name + "s";

        public string Name => Get<string>("Name");
        public PropertyCollection Properties => new PropertyCollection(this);

        public Urn Urn
        {
            get
            {
                string name = (string)E.Attribute("Name"), schema = (string)E.Attribute("Schema");
                string filter = name == null ? "" : "[@Name='" + name.Replace("'", "''") + "'" + (schema == null ? "" : " and @Schema='" + schema.Replace("'", "''") + "'") + "]";
                return (parent == null ? "" : parent.Urn.Value + "/") + GetType().Name + filter;
            }
        }

        internal static bool IsExpensive(string name) => expensive.Contains(name);
        internal bool IsRetrieved(string name) => Got.Contains(name) || initialized && !IsExpensive(name);

        // Fetches all the plain properties in one round trip; expensive ones are fetched each on its own use.
        public void Initialize()
        {
            // This Initialize returns nothing and has no overload that fetches expensive
            // properties, while SMO's Initialize returns a bool and has an Initialize(bool)
            // overload that can load all properties.
            if (initialized || E.Document == null)
                return;
            initialized = true;
            RoundTrip(E.Attributes().Where(a => !IsExpensive(a.Name.LocalName)));
        }

        void RoundTrip(IEnumerable<XAttribute> values) => (Root as Server)?.ConnectionContext.SqlConnectionObject.Count(values.Sum(a => a.Value.Length));

        internal T Get<T>(string name)
        {
            if (E.Document != null && !IsRetrieved(name))
            {
                if (IsExpensive(name))
                {
                    Got.Add(name);
                    RoundTrip(E.Attributes(name));
                }
                else
                    Initialize();
            }
            string v = (string)E.Attribute(name);
            Type t = typeof(T);
            return v == null ? default(T) : (T)(t.IsEnum ? Enum.Parse(t, v) : Convert.ChangeType(v, t, CultureInfo.InvariantCulture));
        }

        internal void Set(string name, object value)
        {
            E.SetAttributeValue(name, value == null ? null : value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture));
            Got.Add(name);
        }

        Dictionary<string, object> Kids => kids ?? (kids = new Dictionary<string, object>());

        internal C Collection<C>(string name) where C : SmoCollectionBase, new()
        {
            if (!Kids.ContainsKey(name))
                Kids[name] = new C { owner = this, name = name };
            return (C)Kids[name];
        }

        internal T Child<T>(string name) where T : SqlSmoObject
        {
            if (!Kids.ContainsKey(name))
            {
                XElement x = E.Element(name);
                if (x == null)
                    E.Add(x = new XElement(name));
                Kids[name] = Wrap<T>(this, x);
            }
            return (T)Kids[name];
        }

        internal static T Wrap<T>(SqlSmoObject parent, XElement e)
        {
            var o = (SqlSmoObject)FormatterServices.GetUninitializedObject(typeof(T));
            o.parent = parent;
            o.e = e;
            return (T)(object)o;
        }

        internal SmoCollectionBase ParentCollection => (SmoCollectionBase)parent.GetType().GetProperty(CollectionName).GetValue(parent, null);

        public void Create()
        {
            SmoCollectionBase collection = ParentCollection;
            if (E.Parent == null && collection.Find("Name", Name) != null)
                throw new FailedOperationException("Create failed for " + GetType().Name + " '" + Name + "': it already exists.");
            collection.Attach(this);
            Alter();
        }

        public void Alter()
        {
            Commit();
            Save();
        }

        public void Drop()
        {
            ParentCollection.Remove(this);
            E.Remove();
            Save();
        }

        internal void Save()
        {
            if (Root.E.Document != null)
                Store.Save(Root.E.Document);
        }

        // Joins to the file every member that was added to a collection of this object or of its children.
        void Commit()
        {
            foreach (object kid in Kids.Values)
            {
                var collection = kid as SmoCollectionBase;
                if (collection == null)
                    ((SqlSmoObject)kid).Commit();
                else
                    foreach (SqlSmoObject member in collection.Members.ToList())
                    {
                        collection.Attach(member);
                        member.Commit();
                    }
            }
        }

        internal virtual void OnCreate() { }
    }

    public abstract class AbstractCollectionBase : IEnumerable
    {
        public abstract IEnumerator GetEnumerator();
    }

    public abstract class SmoCollectionBase : AbstractCollectionBase
    {
        internal SqlSmoObject owner;
        internal string name;
        internal abstract IEnumerable<SqlSmoObject> Members { get; }
        internal abstract void Attach(SqlSmoObject member);
        internal abstract void Remove(SqlSmoObject member);
        internal SqlSmoObject Find(string key, string value) => Members.FirstOrDefault(m => m.E.Parent != null && Store.Same((string)m.E.Attribute(key), value));
    }

    // A collection of SMO objects, ordered by name: its members are read from the file once, and what is
    // added joins the file only through its own Create() or its owner's Create() or Alter().
    public class SmoCollection<T> : SmoCollectionBase where T : SqlSmoObject
    {
        List<T> items;
        internal virtual bool ByName => true;

        List<T> Items
        {
            get
            {
                if (items == null)
                {
                    items = (owner.E.Element(name)?.Elements() ?? Enumerable.Empty<XElement>()).Select(x => SqlSmoObject.Wrap<T>(owner, x)).ToList();
                    Order();
                }
                return items;
            }
        }

        internal override IEnumerable<SqlSmoObject> Members => Items;
        public int Count => Items.Count;
        public T this[int index] => Items[index];
        public T this[string name] => Items.FirstOrDefault(i => Store.Same(i.Name, name));
        public bool Contains(string name) => this[name] != null;
        public override IEnumerator GetEnumerator() => Items.GetEnumerator();

        public void Add(T item)
        {
            Items.Add(item);
            Order();
        }

        void Order()
        {
            if (ByName)
                items.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        }

        internal override void Attach(SqlSmoObject member)
        {
            if (!Items.Contains(member))
                Add((T)member);
            if (member.E.Parent == null)
            {
                XElement x = owner.E.Element(name);
                if (x == null)
                    owner.E.Add(x = new XElement(name));
                x.Add(member.E);
                member.OnCreate();
            }
        }

        internal override void Remove(SqlSmoObject member) => Items.Remove((T)member);
    }

    public class Property
    {
        readonly SqlSmoObject owner;
        internal Property(SqlSmoObject owner, string name)
        {
            this.owner = owner;
            Name = name;
        }

        public string Name { get; }
        public bool Expensive => SqlSmoObject.IsExpensive(Name);
        public bool Retrieved => owner.IsRetrieved(Name);
        public object Value => Retrieved ? (string)owner.E.Attribute(Name) : null;
    }

    public class PropertyCollection : IEnumerable
    {
        readonly SqlSmoObject owner;
        internal PropertyCollection(SqlSmoObject owner) { this.owner = owner; }

        IEnumerable<Property> Items => owner.E.Attributes().Select(a => new Property(owner, a.Name.LocalName));
        public int Count => Items.Count();
        public IEnumerator GetEnumerator() => Items.GetEnumerator();

        public SqlPropertyInfo[] EnumPropertyInfo() => owner.E.Attributes().Select(a => new SqlPropertyInfo(a.Name.LocalName, TypeOf(a.Value))).ToArray();

        static Type TypeOf(string v) => bool.TryParse(v, out bool b) ? typeof(bool) : int.TryParse(v, out int i) ? typeof(int)
            : double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? typeof(double)
            : DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime t) ? typeof(DateTime) : typeof(string);
    }

    /// <summary>
    /// Only three versions are defined in this stub; SMO's enum also has Unknown and later
    /// versions.
    /// </summary>
    [Flags]
    public enum SqlServerVersions { Version80 = 2, Version90 = 4, Version100 = 8 }

    public class SqlPropertyInfo
    {
        internal SqlPropertyInfo(string name, Type type)
        {
            Name = name;
            PropertyType = type;
        }

        public string Name { get; }
        public Type PropertyType { get; }
        // Every property of the stand-in is served by each version it knows.
        public SqlServerVersions Versions => SqlServerVersions.Version80 | SqlServerVersions.Version90 | SqlServerVersions.Version100;
    }

    public class Urn
    {
        public Urn(string value) { Value = value; }
        public string Value { get; }
        public static implicit operator Urn(string value) => new Urn(value);
        public override string ToString() => Value;

        public XPathExpression XPathExpression => new XPathExpression(Value);
    }

    public class XPathExpression
    {
        readonly List<XPathExpressionBlock> blocks = new List<XPathExpressionBlock>();

        internal XPathExpression(string urn)
        {
            foreach (Match m in Regex.Matches(urn, @"(\w+)(\[(?:'(?:[^']|'')*'|[^\]])*\])?"))
            {
                var block = new XPathExpressionBlock { Name = m.Groups[1].Value };
                foreach (Match f in Regex.Matches(m.Groups[2].Value, @"@(\w+)='((?:[^']|'')*)'"))
                    block.Filter[f.Groups[1].Value] = f.Groups[2].Value.Replace("''", "'");
                blocks.Add(block);
            }
        }

        public int Length => blocks.Count;
        public XPathExpressionBlock this[int index] => blocks[index];
    }

    public class XPathExpressionBlock
    {
        public string Name { get; internal set; }
        internal Dictionary<string, string> Filter = new Dictionary<string, string>();
    }

    public class Server : SqlSmoObject
    {
        readonly string name;

        public Server() : this("") { }

        public Server(string name)
        {
            this.name = name;
        }

        // "", ".", "(local)" and "localhost" are the first server of the file, the local default instance;
        // ".\X" is its named instance X. Any other name is a server's own name.
        internal override XElement E
        {
            get
            {
                if (e == null)
                {
                    List<XElement> servers = Store.Doc.Root.Elements("Server").ToList();
                    string[] parts = name.Split('\\');
                    if (new[] { "", ".", "(local)", "localhost" }.Contains(parts[0].Trim().ToLowerInvariant()))
                        parts[0] = (string)servers[0].Attribute("Name");
                    e = servers.FirstOrDefault(s => Store.Same((string)s.Attribute("Name"), string.Join("\\", parts)));
                    if (e == null)
                        throw new ConnectionFailureException("Failed to connect to server " + name + ".");
                }
                return e;
            }
        }

        public ServerConnection ConnectionContext { get; } = new ServerConnection();
        public DatabaseCollection Databases => Collection<DatabaseCollection>("Databases");
        public LoginCollection Logins => Collection<LoginCollection>("Logins");
        public Agent.JobServer JobServer => Child<Agent.JobServer>("JobServer");
        public Configuration Configuration => new Configuration(E.Element("Configuration"));

        public SqlSmoObject GetSmoObject(Urn urn)
        {
            XPathExpression path = urn.XPathExpression;
            SqlSmoObject o = this;
            for (int i = 1; i < path.Length && o != null; i++)
            {
                XPathExpressionBlock block = path[i];
                SqlSmoObject next = null;
                foreach (var p in o.GetType().GetProperties())
                {
                    if (p.PropertyType.Name == block.Name)
                        next = p.GetValue(o, null) as SqlSmoObject;
                    else if (p.PropertyType.BaseType?.IsGenericType == true && p.PropertyType.BaseType.GetGenericArguments()[0].Name == block.Name)
                        next = ((SmoCollectionBase)p.GetValue(o, null)).Members.FirstOrDefault(m => block.Filter.All(f => Store.Same((string)m.E.Attribute(f.Key), f.Value)));
                }
                o = next;
            }
            return o ?? throw new FailedOperationException("No object is found for the Urn '" + urn + "'.");
        }

        public StringCollection GetDefaultInitFields(Type typeObject)
        {
            var fields = new StringCollection();
            fields.AddRange(defaultInitFields.Where(f => typeObject.GetProperty(f) != null).ToArray());
            return fields;
        }
    }

    public class Configuration
    {
        readonly XElement settings;
        internal Configuration(XElement settings) { this.settings = settings; }

        ConfigProperty Setting(string name) => new ConfigProperty(settings.Elements("ConfigProperty").FirstOrDefault(x => (string)x.Attribute("Name") == name));
        public ConfigProperty MaxServerMemory => Setting("MaxServerMemory");
        public ConfigProperty MinServerMemory => Setting("MinServerMemory");
        public ConfigProperty ShowAdvancedOptions => Setting("ShowAdvancedOptions");
    }

    public class ConfigProperty
    {
        readonly XElement e;
        internal ConfigProperty(XElement e) { this.e = e; }

        int Value(string name) => (int)e.Attribute(name);
        public string DisplayName => (string)e.Attribute("DisplayName");
        /// <summary>
        /// ConfigValue is read-only in this stub; in SMO it can be set and then applied with Alter.
        /// </summary>
        public int ConfigValue => Value("ConfigValue");
        public int RunValue => Value("RunValue");
        public int Minimum => Value("Minimum");
        public int Maximum => Value("Maximum");
    }

    public sealed class DatabaseCollection : SmoCollection<Database> { }
    public sealed class LoginCollection : SmoCollection<Login> { }

    public class Login : SqlSmoObject
    {
        public ObjectPermissionInfo[] EnumObjectPermissions() => E.Elements("ObjectPermissionInfo").Select(x => new ObjectPermissionInfo { ObjectName = (string)x.Attribute("ObjectName") }).ToArray();
    }

    public class ObjectPermissionInfo
    {
        public string ObjectName { get; internal set; }
    }

    public class Database : SqlSmoObject
    {
        public Database(Server server, string name) : base(server, name) { }

        public TableCollection Tables => Collection<TableCollection>("Tables");
        public FileGroupCollection FileGroups => Collection<FileGroupCollection>("FileGroups");
        public PartitionFunctionCollection PartitionFunctions => Collection<PartitionFunctionCollection>("PartitionFunctions");
        public PartitionSchemeCollection PartitionSchemes => Collection<PartitionSchemeCollection>("PartitionSchemes");
        public DatabaseOptions DatabaseOptions => Child<DatabaseOptions>("DatabaseOptions");
        public Broker.ServiceBroker ServiceBroker => Child<Broker.ServiceBroker>("ServiceBroker");
    }

    public class DatabaseOptions : SqlSmoObject { }

    public class ExtendedProperty : SqlSmoObject
    {
        internal override string CollectionName => "ExtendedProperties";
    }

    public sealed class ExtendedPropertyCollection : SmoCollection<ExtendedProperty> { }
}

namespace Microsoft.SqlServer.Management.Common
{
    public class ConnectionFailureException : Exception
    {
        public ConnectionFailureException(string message) : base(message) { }
    }

    public class ServerConnection
    {
        public SqlConnection SqlConnectionObject { get; } = new SqlConnection();
    }

    // Counts the round trips to the server while StatisticsEnabled is set.
    public class SqlConnection
    {
        long roundTrips, bytes;
        public bool StatisticsEnabled { get; set; }

        internal void Count(long received)
        {
            if (StatisticsEnabled)
            {
                roundTrips++;
                bytes += received;
            }
        }

        /// <summary>
        /// Only two counters are given in this stub; the SqlConnection of the .NET data provider
        /// reports many more, such as rows selected and buffers received.
        /// </summary>
        public IDictionary RetrieveStatistics() => new Hashtable { { "ServerRoundtrips", roundTrips }, { "BytesReceived", bytes } };
    }
}

namespace Microsoft.SqlServer.Management.Nmo
{
    public class InstanceCollection { }
}
