/*
 * Checks the admin, lab and network sample programs through ServerFile.Run, then inspects their
 * printed output or the server file they changed. The helpers reload the XML file on each call, so
 * they see what the program wrote, and pick elements by their Name attribute. Single makes a check
 * fail when a name is missing or repeated. Some tests run a program twice and expect no duplicates
 * afterwards.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

// SMOAdmin's tasks, SMOLab's labs and WMINetwork, each through its program's Main; results are read
// back from the server file.
public class Tasks : ServerFile
{
    XElement Server(string name) => XDocument.Load(servers).Root.Elements("Server").Single(s => (string)s.Attribute("Name") == name);
    /// <summary>
    /// Looks up a database under the named server, sqlhost.example unless another is given.
    /// </summary>
    XElement Database(string name, string server = "sqlhost.example") => Server(server).Element("Databases").Elements().Single(d => (string)d.Attribute("Name") == name);
    /// <summary>
    /// Returns the children's Name attributes in document order, so the checks fix the order too.
    /// </summary>
    static string[] Names(XElement collection) => collection.Elements().Select(x => (string)x.Attribute("Name")).ToArray();

    [Fact]
    public void ListPropertiesPrintsTheFirstDatabasesPropertiesWithTypesAndVersions() =>
        Assert.Matches(@"(?m)^CreateDate +DateTime +80, 90, 100$", Run("SMOAdmin", "ListProperties"));

    [Fact]
    public void StartAJobLeavesTheJobWithItsStepTargetAndOneRun()
    {
        Run("SMOAdmin", "StartAJob");
        Run("SMOAdmin", "StartAJob");
        // After two runs there must still be exactly one job, with exactly one recorded run.
        XElement job = Server("sqlhost.example").Element("JobServer").Element("Jobs").Elements().Single();
        Assert.Equal("New Smo Job", (string)job.Attribute("Name"));
        Assert.Equal("select 1", (string)job.Element("JobSteps").Element("JobStep").Attribute("Command"));
        Assert.Equal("sqlhost.example", (string)job.Element("TargetServer").Attribute("Name"));
        Assert.Equal("Step 1", (string)job.Elements("JobRun").Single().Attribute("Step"));
    }

    [Fact]
    public void BackupWritesTheSetToBothStripedDevicesAndBothMirrors()
    {
        Run("SMOAdmin", "Backup");
        // Six backup files must sit in a disk/c folder beside the copied server file, each with
        // the same media name and backup set.
        foreach (string device in new[] { "back1a", "back1b", "back2a", "back2b", "back3a", "back3b" })
        {
            XElement media = XElement.Load(Path.Combine(Path.GetDirectoryName(servers), "disk", "c", device + ".bak"));
            Assert.Equal("Media name", (string)media.Attribute("MediaName"));
            Assert.Equal("Backup set #1", (string)media.Element("BackupSet").Attribute("Name"));
            Assert.Equal("msdb", (string)media.Element("BackupSet").Element("Database").Attribute("Name"));
        }
    }

    [Fact]
    public void PartitioningRecreatesThePartitionedDatabase()
    {
        Run("SMOAdmin", "Partitioning");
        Run("SMOAdmin", "Partitioning");
        XElement db = Database("smotestdb");
        Assert.Equal(new[] { "PART1_FG", "PART2_FG" }, Names(db.Element("FileGroups")));
        Assert.Equal("datafile2", (string)db.Element("FileGroups").Elements().Last().Element("Files").Element("DataFile").Attribute("Name"));
        Assert.Equal("5000", (string)db.Element("PartitionFunctions").Element("PartitionFunction").Attribute("RangeValues"));
        Assert.Equal("PART1_FG,PART2_FG", (string)db.Element("PartitionSchemes").Element("PartitionScheme").Attribute("FileGroups"));
        XElement table = db.Element("Tables").Element("Table");
        Assert.Equal("MyPartitionScheme", (string)table.Attribute("PartitionScheme"));
        Assert.Equal(new[] { "c1", "c2" }, Names(table.Element("Columns")));
    }

    [Fact]
    public void TransferDBCopiesXmltestsTablesAndRowsIntoTheDestination()
    {
        // Called with no task name, the program must leave docs and tags tables in testdb on
        // dest-server.example, docs holding two rows.
        Run("SMOAdmin");
        XElement tables = Database("testdb", "dest-server.example").Element("Tables");
        Assert.Equal(new[] { "docs", "tags" }, Names(tables));
        Assert.Equal(2, tables.Element("Table").Element("Rows").Elements().Count());
    }

    [Fact]
    public void ColumnConstraintCreatesTheTableWithItsDefault()
    {
        Run("SMOAdmin", "ColumnConstraint");
        XElement column = Database("testdb").Element("Tables").Element("Table").Element("Columns").Element("Column");
        Assert.Equal("getdate()", (string)column.Element("DefaultConstraint").Attribute("Text"));
    }

    [Fact]
    public void GetPropertiesFetchesOnFirstUseAndExpensiveOnesOnlyWhenAsked()
    {
        string output = Run("SMOLab", "GetProperties");
        Assert.StartsWith("Name\nSchema\n7\n", output);
        Assert.Matches(@"CreateDate +\t Expensive=False\t Retrieved=False", output);
        Assert.Matches(@"RowCount +\t Expensive=False\t Value=14\nDataSpaceUsed +\t Expensive=True \t Value=\n(.*\n)*8\n(.*\n)*DataSpaceUsed +\t Expensive=True \t Value=8\n", output);
    }

    [Fact]
    public void CreateServiceBrokerObjectsScriptsBothServicesAndDropsTheDatabase()
    {
        string output = Run("SMOLab", "CreateServiceBrokerObjects");
        Assert.Contains("CREATE SERVICE [http://www.RaltaRa.example/services/InvoiceService/v1.0] ON QUEUE [dbo].[InvoiceQueue] ([http://www.RaltaRa.example/contracts/InvoiceContract/v1.0])\n", output);
        Assert.Contains("CREATE SERVICE [http://www.RaltaRa.example/services/SendInvoiceService/v1.0] ON QUEUE [dbo].[SendInvoiceQueue]", output);
        // No trace of TestBroker may remain in the server file after the run.
        Assert.DoesNotContain("TestBroker", File.ReadAllText(servers));
    }

    [Fact]
    public void AdvScripterScriptsWhatTitleauthorDependsOnLessTheLeafAndTheLast()
    {
        string output = Run("SMOLab");
        // Output opens with the pubs USE line and the publishers header and has the titles foreign
        // key, while authors is never named and titleauthor is never created.
        Assert.StartsWith("USE [pubs]\n/****** Object:  Table [dbo].[publishers]", output);
        Assert.Contains(" CONSTRAINT [FK_titles_publishers] FOREIGN KEY ([pub_id]) REFERENCES [dbo].[publishers] ([pub_id])\n)\n", output);
        Assert.DoesNotContain("[authors]", output);
        Assert.DoesNotContain("CREATE TABLE [dbo].[titleauthor]", output);
    }

    [Fact]
    public void WMINetworkListsTheProtocolsAndEnablesNamedPipes()
    {
        // The exact output shows Np as False before its property names; afterwards the file has Np
        // enabled.
        Assert.Equal("Np\nFalse\nName\nDisplayName\nIsEnabled\nPipeName\nSm\nTrue\nTcp\nTrue\n", Run("WMINetwork"));
        Assert.Contains("<ServerProtocol Name=\"Np\" DisplayName=\"Named Pipes\" IsEnabled=\"true\"", File.ReadAllText(servers));
    }
}
