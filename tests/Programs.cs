/*
 * Gives each test a fresh copy of the sample server file, points SMO_SERVERS at it, and runs a
 * sample program's Main in process with its console output captured as a string.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test runs a program's own Main on a fresh copy of the sample server file.
public abstract class ServerFile
{
    protected readonly string servers;

    protected ServerFile()
    {
        // A new GUID folder per instance keeps one test's changes away from the next; the source
        // file is read from the working directory.
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        servers = Path.Combine(folder, "servers.xml");
        File.Copy("servers.xml", servers);
        Environment.SetEnvironmentVariable("SMO_SERVERS", servers);
    }

    protected static string Run(string program, params string[] args)
    {
        var output = new StringWriter();
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            // Finds the type Program in the namespace and assembly both named after the program,
            // and calls its non-public static Main with the arguments as one string array.
            Type.GetType(program + ".Program, " + program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
        }
        catch (TargetInvocationException e)
        {
            // Rethrows Main's own exception with its stack trace, so Assert.Throws sees its real
            // type and not the reflection wrapper.
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
        // Carriage returns are removed so expectations use only newline characters.
        return output.ToString().Replace("\r", "");
    }
}

public class Programs : ServerFile
{
    [Fact]
    public void LoginInfoPrintsEachLoginsPermissionObjectsAndPropertyNames()
    {
        string output = Run("LoginInfo");
        Assert.StartsWith("authors\ntitles\nName\nLoginType\n", output);
        Assert.Contains("IsDisabled\njobs\nName\n", output);
    }

    [Fact]
    public void NoDatabaseOptionsPrintsNothing() => Assert.Equal("", Run("NoDatabaseOptions"));

    [Fact]
    public void AccessOneRoundTripInitializesTheObjectInOneRoundTrip()
    {
        string output = Run("AccessOneRoundTrip", "(local)", "Server[@Name='sqlhost.example']/Database[@Name='pubs']/Table[@Name='titles' and @Schema='dbo']");
        Assert.Contains("ServerRoundtrips: 1\n", output);
    }

    [Fact]
    public void AccessOneRoundTripWithoutAUrnPrintsItsUsage() => Assert.Equal("useage: AccessOneRoundTrip <server> <urn>\n", Run("AccessOneRoundTrip", "(local)"));

    [Fact]
    public void AServerThatTheFileDoesNotHoldCannotBeReached() =>
        Assert.Throws<ConnectionFailureException>(() => Run("AccessOneRoundTrip", "nowhere.example", "Server[@Name='nowhere.example']/Database[@Name='pubs']"));

    [Fact]
    public void AUrnThatNamesNothingFails() =>
        Assert.Throws<FailedOperationException>(() => Run("AccessOneRoundTrip", ".", "Server[@Name='sqlhost.example']/Database[@Name='pubs']/Table[@Name='nothing' and @Schema='dbo']"));

    [Fact]
    public void NoSBQueueExtPropPrintsTheQueuesExtendedPropertyNames() => Assert.Equal("MS_Description\nOwner\n", Run("NoSBQueueExtProp"));
}
