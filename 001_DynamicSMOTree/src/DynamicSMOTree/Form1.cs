/*
 * Builds a server-browsing form: Load creates an SMO Server from the typed instance name, wraps it
 * in a root tree node and asks that node to add its children. Double-clicking any node fills in
 * that node's children. Resizing keeps the tree filling the form. The context menu copies the Urn
 * of the node under the menu to the clipboard.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Smo;
using System.Collections.Generic;

namespace DynamicSMOTree
{
public class Form1 : System.Windows.Forms.Form
{
private System.Windows.Forms.TreeView SMOHierarchy;
private System.Windows.Forms.Button LoadInstance;
private System.Windows.Forms.TextBox Instance;
private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
private Microsoft.SqlServer.Management.Smo.Server server = null;
private System.Windows.Forms.ToolStripMenuItem UrlToClipboard;
private int HierCorrection = 0;

private System.ComponentModel.IContainer components = null;

public Form1()
{
InitializeComponent();
// Measured after InitializeComponent so it uses the designer sizes: a 200-pixel form with a
// 106-pixel tree gives 94, which FSizeChanged later subtracts.
HierCorrection = this.Size.Height - SMOHierarchy.Size.Height;
}

private void LoadInstance_Click(object sender, EventArgs e)
	{
	// Each Load replaces this field and adds another root node beside any earlier ones.
	this.server = new Microsoft.SqlServer.Management.Smo.Server(Instance.Text);
	SmoNode Node = new SmoObjectNode(this.server, string.Empty);
	Node.ToolTipText = server.Urn.Value;
	SMOHierarchy.Nodes.Add(Node);
	Node.AddChildren();
	}

private void Expandme(object sender, TreeNodeMouseClickEventArgs e)
{
if (e.Node is SmoNode)
	{
	// The cursor is saved so it can be restored once AddChildren returns or throws.
	Cursor current = this.Cursor;
	this.SuspendLayout();
	this.Cursor = Cursors.WaitCursor;
	try
		{
		((SmoNode) e.Node).AddChildren();
		}
	finally
		{
		this.Cursor = current;
		this.ResumeLayout();
		}
	}
}

private void FSizeChanged (object sender, EventArgs e)
{
SMOHierarchy.Size = new Size(this.Size.Width, this.Size.Height - HierCorrection);
}

private void contextMenuStrip1_MouseClick(object sender, MouseEventArgs e)
{
// Always clear the clipboard first -- clipboard will retain previous clip if none is specified
Clipboard.SetText (" ", TextDataFormat.Text);
ContextMenuStrip theMenu = sender as ContextMenuStrip;
if (theMenu != null)
	{
	TreeView theTree = theMenu.SourceControl as TreeView;
	if (theTree != null)
		{
		// The menu's Location is in screen coordinates, so it is converted to tree coordinates
		// before the hit test.
		Point thePoint = theMenu.Location;
		thePoint = theTree.PointToClient (thePoint);
		TreeNode theNode = theTree.GetNodeAt (thePoint);

		// If no SMO node is at that point, the clipboard keeps the single space set above.
		SmoNode theSMONode = theNode as SmoNode;
		if (theSMONode != null)
			Clipboard.SetText (theSMONode.Urn.Value, TextDataFormat.Text);
		}
	}
}

/// <summary>
/// Clean up any resources being used.
/// </summary>
protected override void Dispose( bool disposing )
{
if( disposing )
	{
	if (components != null) 
		{
		components.Dispose();
		}
	}
	base.Dispose( disposing );
}

/// <summary>
/// Required method for Designer support - do not modify 
/// the contents of this method with the code editor.
/// </summary>
private void InitializeComponent()
{
this.components = new System.ComponentModel.Container ();
this.SMOHierarchy = new System.Windows.Forms.TreeView ();
this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip (this.components);
this.UrlToClipboard = new System.Windows.Forms.ToolStripMenuItem ();
this.LoadInstance = new System.Windows.Forms.Button ();
this.Instance = new System.Windows.Forms.TextBox ();
this.contextMenuStrip1.SuspendLayout ();
this.SuspendLayout ();
// 
// SMOHierarchy
// 
this.SMOHierarchy.ContextMenuStrip = this.contextMenuStrip1;
this.SMOHierarchy.Font = new System.Drawing.Font ("Myriad Web Pro", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
this.SMOHierarchy.Location = new System.Drawing.Point (-3, 47);
this.SMOHierarchy.Name = "SMOHierarchy";
this.SMOHierarchy.ShowNodeToolTips = true;
this.SMOHierarchy.Size = new System.Drawing.Size (297, 106);
this.SMOHierarchy.TabIndex = 0;
this.SMOHierarchy.NodeMouseDoubleClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler (this.Expandme);
// 
// contextMenuStrip1
// 
this.contextMenuStrip1.Enabled = true;
this.contextMenuStrip1.GripMargin = new System.Windows.Forms.Padding (2);
this.contextMenuStrip1.Items.AddRange (new System.Windows.Forms.ToolStripItem [] {
		this.UrlToClipboard});
this.contextMenuStrip1.Location = new System.Drawing.Point (25, 76);
this.contextMenuStrip1.Name = "contextMenuStrip1";
this.contextMenuStrip1.RightToLeft = System.Windows.Forms.RightToLeft.No;
this.contextMenuStrip1.Size = new System.Drawing.Size (227, 28);
this.contextMenuStrip1.MouseClick += new System.Windows.Forms.MouseEventHandler (this.contextMenuStrip1_MouseClick);
// 
// UrlToClipboard
// 
this.UrlToClipboard.Name = "UrlToClipboard";
this.UrlToClipboard.Text = "Copy URL to Clipboard";
// 
// LoadInstance
// 
this.LoadInstance.AutoSize = true;
this.LoadInstance.Font = new System.Drawing.Font ("Myriad Web Pro", 14.25F);
this.LoadInstance.ImageAlign = System.Drawing.ContentAlignment.BottomCenter;
this.LoadInstance.Location = new System.Drawing.Point (205, 12);
this.LoadInstance.Name = "LoadInstance";
this.LoadInstance.Size = new System.Drawing.Size (60, 30);
this.LoadInstance.TabIndex = 1;
this.LoadInstance.Text = "Load";
this.LoadInstance.Click += new System.EventHandler (this.LoadInstance_Click);
// 
// Instance
// 
this.Instance.Font = new System.Drawing.Font ("Myriad Web Pro", 14.25F);
this.Instance.Location = new System.Drawing.Point (13, 13);
this.Instance.Name = "Instance";
this.Instance.Size = new System.Drawing.Size (186, 27);
this.Instance.TabIndex = 2;
// 
// Form1
// 
this.AutoScaleDimensions = new System.Drawing.SizeF (6F, 13F);
this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
this.ClientSize = new System.Drawing.Size (292, 152);
this.Controls.Add (this.Instance);
this.Controls.Add (this.LoadInstance);
this.Controls.Add (this.SMOHierarchy);
this.Name = "Form1";
this.Text = "SMO Object Model Explorer";
this.SizeChanged += new System.EventHandler (this.FSizeChanged);
this.contextMenuStrip1.ResumeLayout (false);
this.ResumeLayout (false);
this.PerformLayout ();
}
}
}
