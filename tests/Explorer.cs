/*
 * Drives the tree browser form in process: Load types an instance name and clicks the load button,
 * and DoubleClick calls the tree's protected double-click handler, so tests can expand nodes
 * without a mouse. The form's private controls are reached by reflection. The context-menu test
 * sends real pointer events with xdotool and pumps the message loop while they arrive. Deriving
 * from ServerFile gives each test its own copy of the server file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DynamicSMOTree;
using Xunit;

// The object-tree browser's form, driven as a user would under the X display.
public class Explorer : ServerFile, IDisposable
{
    readonly Form1 form = new Form1();
    T Field<T>(string name) => (T)typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
    TreeView Tree => Field<TreeView>("SMOHierarchy");

    public Explorer() => form.Show();
    public void Dispose() => form.Dispose();

    TreeNode Load(string instance)
    {
        Field<TextBox>("Instance").Text = instance;
        Field<Button>("LoadInstance").PerformClick();
        // Each load appends a root, so the newest root is the last node.
        return Tree.Nodes[Tree.Nodes.Count - 1];
    }

    /// <summary>
    /// Calls the protected OnNodeMouseDoubleClick with a synthetic left double-click (click count
    /// 2, position 0,0), raising the NodeMouseDoubleClick event that the form handles.
    /// </summary>
    void DoubleClick(TreeNode node) => typeof(TreeView).GetMethod("OnNodeMouseDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)
        .Invoke(Tree, new object[] { new TreeNodeMouseClickEventArgs(node, MouseButtons.Left, 2, 0, 0) });

    [Fact]
    public void LoadAddsARootForTheInstanceWithItsChildren()
    {
        Load("(local)");
        TreeNode root = Load("");
        Assert.Equal(2, Tree.Nodes.Count);
        Assert.Equal("\"Server[@Name='sqlhost.example']\"", root.Text);
        Assert.Equal("Server[@Name='sqlhost.example']", root.ToolTipText);
        Assert.Equal("DatabaseCollection (Databases)", root.Nodes[0].Text);
        Assert.Contains(root.Nodes.Cast<TreeNode>(), n => n.Text == "Configuration:" && n.Nodes[0].Text == "MaxServerMemory:" && n.Nodes[0].Nodes[0].Text == "DisplayName: max server memory (MB)");
    }

    [Fact]
    public void DoubleClickFillsInTheChildrenOnce()
    {
        TreeNode databases = Load("(local)").Nodes[0];
        DoubleClick(databases);
        // The second double-click must not add nodes again, so a count of 5 shows the children
        // were filled once.
        DoubleClick(databases);
        Assert.Equal(5, databases.Nodes.Count);
        TreeNode pubs = databases.Nodes[1];
        Assert.Equal("\"/Database[@Name='pubs']\"", pubs.Text);
        DoubleClick(pubs);
        DoubleClick(pubs.Nodes[0]);
        Assert.Equal("\"/Table[@Name='authors' and @Schema='dbo']\"", pubs.Nodes[0].Nodes[0].Text);
        DoubleClick(pubs.Nodes[0].Nodes[0]);
        TreeNode columns = pubs.Nodes[0].Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "ColumnCollection (Columns)");
        DoubleClick(columns);
        DoubleClick(columns.Nodes[0]);
        Assert.Contains(columns.Nodes[0].Nodes.Cast<TreeNode>(), n => n.Text == "DataType:" && n.Nodes.Cast<TreeNode>().Single().Text == "Name: varchar(11)");
    }

    [Fact]
    public void ResizingKeepsTheTreeFillingTheForm()
    {
        // The height gap is measured before resizing, so the tree must keep that gap and match the
        // form's width.
        int correction = form.Height - Tree.Height;
        form.Size = new Size(640, 480);
        Assert.Equal(new Size(640, 480 - correction), Tree.Size);
    }

    // Runs xdotool on the display while the form handles its events.
    static void Xdotool(string arguments)
    {
        Process xdotool = Process.Start("xdotool", arguments);
        // Loops at least 20 times (about half a second) and until xdotool exits, calling DoEvents
        // so the form handles the synthetic input meanwhile.
        for (int i = 0; i < 20 || !xdotool.HasExited; i++)
        {
            Application.DoEvents();
            Thread.Sleep(25);
        }
    }

    [Fact]
    public void CopyUrlPutsTheNodesUrnOnTheClipboard()
    {
        TreeNode root = Load("(local)");
        // Aims 5 pixels inside the node, in screen coordinates because xdotool works on the whole
        // display; click 3 is the right button, which opens the context menu.
        Point node = Tree.PointToScreen(new Point(root.Bounds.X + 5, root.Bounds.Y + 5));
        Xdotool("mousemove " + node.X + " " + node.Y + " click 3");
        var menu = Field<ContextMenuStrip>("contextMenuStrip1");
        Point item = menu.PointToScreen(new Point(menu.Items[0].Bounds.X + 5, menu.Items[0].Bounds.Y + 5));
        Xdotool("mousemove " + item.X + " " + item.Y + " click 1");
        Assert.Equal("Server[@Name='sqlhost.example']", Clipboard.GetText());
    }
}
