/*
 * Wraps SQL Server SMO objects and collections as Windows Forms tree nodes and fills in their
 * children by reflection. MakeSmoNode picks the node class from the object's runtime type.
 * AddChildren expands a node once: each collection item, and each member holding an SMO object or
 * collection, becomes another SmoNode. Every other member becomes a plain text leaf through
 * AddValues and AddConfiguration. Those recurse into nested values whose declared type lies in a
 * listed namespace. The per-node childrenAdded flag is what makes a second AddChildren call do
 * nothing.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;

namespace DynamicSMOTree
{
    /// <summary>
    /// Base class for SmoObjectNode and SmoCollectionNode, the two basic node types
    /// </summary>
    public abstract class SmoNode : TreeNode
    {
        /// <summary>
        /// A non-SMO member is expanded into nested leaves only when its declared type's namespace
        /// equals one of these strings exactly. Others of that kind are left out entirely.
        /// </summary>
        static string[] SmoNamespaces = new[] { "Microsoft.SqlServer.Management.Smo", "Microsoft.SqlServer.Smo.Management", "Microsoft.SqlServer.Common" };
        /// <summary>
        /// AddChildren never shows properties with these names.
        /// </summary>
        static string[] skipProperties = new[] { "Parent", "Urn", "Properties", "Events" };
        /// <summary>
        /// The wrapped SMO object or collection, set once by the constructor and read by every
        /// member below.
        /// </summary>
        protected object @object;
        /// <summary>
        /// Set by AddChildren only after the whole member walk finishes. AddValues also checks it,
        /// so nested expansion happens only while the node has not yet been filled.
        /// </summary>
        protected bool childrenAdded = false;

        protected static SmoNode MakeSmoNode(object @object)
        {
            // An empty name means the node label gets no " (name)" suffix.
            return MakeSmoNode(@object, string.Empty);
        }

        protected static SmoNode MakeSmoNode(object @object, string name)
        {
            SqlSmoObject sqlSmoObject;
            SmoCollectionBase smoCollection;
            // The check is on the runtime type, so a subclass such as a Database or Table matches.
            // SqlSmoObject itself does not.
            if (@object.GetType().IsSubclassOf(typeof(SqlSmoObject)))
            {
                sqlSmoObject = (SqlSmoObject)@object;
                // Initialized before the node is built, because the constructor and tooltip read
                // the Urn.
                sqlSmoObject.Initialize();
                SmoNode node = new SmoObjectNode(sqlSmoObject, name);
                node.ToolTipText = sqlSmoObject.Urn.Value;
                return node;
            }
            else if (@object.GetType().IsSubclassOf(typeof(AbstractCollectionBase)))
            {
                // The test above is on AbstractCollectionBase, but the cast is to
                // SmoCollectionBase.
                smoCollection = (SmoCollectionBase)@object;
                return new SmoCollectionNode(smoCollection, name);
            }
            // Objects that are neither an SMO object nor a collection get no node.
            return null;
        }

        public void Initialize()
        {
            // Collections have nothing to initialize, so for them this does nothing.
            if (@object is SqlSmoObject)
            {
                var sqlSmoObject = (@object as SqlSmoObject);
                sqlSmoObject.Initialize();
            }
        }

        public Urn Urn
        {
            get
            {
                SqlSmoObject sqlSmoObject = @object as SqlSmoObject;

                if (sqlSmoObject != null)
                {
                    return sqlSmoObject.Urn;
                }
                else
                {
                    // Nodes wrapping a collection have no Urn of their own, so the empty string is
                    // returned, converted to Urn.
                    return string.Empty;
                }
            }
        }

        internal SmoNode(object @object)
        {
            this.@object = @object;
        }

        internal void AddValues(PropertyInfo propertyInfo, object @object)
        {
            AddValues(propertyInfo, @object, this);
        }

        internal void AddValues(FieldInfo fieldInfo, object @object)
        {
            AddValues(fieldInfo, @object, this);
        }

        internal void AddConfiguration(TreeNode parent, Configuration config)
        {
            Type t = typeof(Configuration);
            ConfigProperty configProperty;
            string s;
            TreeNode n;

            // Each property of Configuration whose type is ConfigProperty becomes a "Name:" node,
            // with one "Name: value" leaf under it for every property of that ConfigProperty.
            foreach (var pi1 in t.GetProperties())
            {
                if (pi1.PropertyType == typeof(ConfigProperty))
                {
                    n = parent.Nodes.Add(pi1.Name + ":");
                    configProperty = (ConfigProperty)pi1.GetValue(config, null);
                    foreach (var pi in typeof(ConfigProperty).GetProperties())
                    {
                        s = pi.Name + ": ";
                        try
                        {
                            // A getter that throws, or returns null so that ToString fails, leaves
                            // the leaf reading just "Name: ".
                            s += pi.GetValue(configProperty, null).ToString();
                        }
                        catch
                        {
                        }
                        n.Nodes.Add(s);
                    }
                }
            }
        }

        internal void AddValues(PropertyInfo propertyInfo, object @object, TreeNode tn)
        {

            Type t;
            string s;
            object propertyValue;
            Configuration config;
            TreeNode newNode;

            if (@object != null)
            {
                t = propertyInfo.PropertyType;

                // Configuration values are shown through AddConfiguration, whatever their
                // namespace, and nothing more is done for the property.
                if (t == typeof(Configuration))
                {
                    config = (Configuration)propertyInfo.GetValue(@object, null);
                    newNode = tn.Nodes.Add(propertyInfo.Name + ":");
                    AddConfiguration(newNode, config);
                    return;
                }
                // Enums and other structs count as value types here, so they too become a single
                // "Name: value" leaf.
                if (t.IsSubclassOf(typeof(ValueType)) || t == typeof(string))
                {
                    // Stays as the shown value when the getter throws or returns null.
                    s = "???";
                    try
                    {
                        propertyValue = propertyInfo.GetValue(@object, null);
                        s = propertyValue.ToString();
                    }
                    catch
                    {
                    }
                    tn.Nodes.Add(propertyInfo.Name + ": " + s);
                }
                else
                {
                    if (!childrenAdded)
                    {
                        // The test uses the declared property type, not the runtime type of the
                        // value.
                        if (Array.Exists<string>(SmoNamespaces, @namespace => @namespace == propertyInfo.PropertyType.Namespace))
                        {
                            propertyValue = null;
                            try
                            {
                                propertyValue = propertyInfo.GetValue(@object, null);
                            }
                            catch
                            {
                                // A property whose getter throws gets no node at all.
                                return;     // No access, just leave it be
                            }

                            if (propertyValue != null)
                            {
                                newNode = tn.Nodes.Add(propertyInfo.Name + ":");

                                foreach (var fi in propertyValue.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                                {
                                    try
                                    {
                                        // The value is read first inside the try, so a member
                                        // whose read throws is skipped before AddValues adds any
                                        // leaf for it.
                                        object v = fi.GetValue(propertyValue);
                                        AddValues(fi, propertyValue, newNode);
                                    }
                                    catch
                                    {
                                        // Couldn't get value - just move on
                                    }
                                }

                                // Fields are listed before properties under the new node, and both
                                // come from the value's runtime type.
                                foreach (var pi in propertyValue.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                                {
                                    try
                                    {
                                        object v = pi.GetValue(propertyValue, null);
                                        AddValues(pi, propertyValue, newNode);
                                    }
                                    catch
                                    {
                                        // Couldn't get value - just move on
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        internal void AddValues(FieldInfo fieldInfo, object @object, TreeNode tn)
        {

            Type t;
            string s;
            object fieldValue;
            TreeNode newNode;
            Configuration config;

            if (@object != null)
            {
                t = fieldInfo.FieldType;
                // Same leaf rule as the property version: "Name: value", or "???" when the read
                // fails or yields null.
                if (t.IsSubclassOf(typeof(ValueType)) || t == typeof(string))
                {
                    s = "???";
                    try
                    {
                        fieldValue = fieldInfo.GetValue(@object);
                        s = fieldValue.ToString();
                    }
                    catch
                    {
                    }
                    tn.Nodes.Add(fieldInfo.Name + ": " + s);
                }
                else
                {
                    if (!childrenAdded)
                    {
                        if (Array.Exists<string>(SmoNamespaces, @namespace => @namespace == fieldInfo.FieldType.Namespace))
                        {
                            // Unlike the property version, the "Name:" node is added before the
                            // value is read. A field that throws or holds null therefore leaves an
                            // empty node behind.
                            newNode = tn.Nodes.Add(fieldInfo.Name + ":");

                            fieldValue = null;

                            // Here the Configuration case is reached only when Configuration's
                            // namespace passed the check above.
                            if (t == typeof(Configuration))
                            {
                                config = (Configuration)fieldInfo.GetValue(@object);
                                AddConfiguration(newNode, config);
                            }
                            else
                            {
                                try
                                {
                                    fieldValue = fieldInfo.GetValue(@object);
                                }
                                catch
                                {
                                    return;
                                }

                                if (fieldValue != null)
                                {
                                    foreach (var fi in fieldValue.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                                    {
                                        try
                                        {
                                            object v = fi.GetValue(fieldValue);
                                            AddValues(fi, fieldValue, newNode);
                                        }
                                        catch
                                        {
                                            // Couldn't get value - just move on
                                        }
                                    }

                                    foreach (var pi in fieldValue.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                                    {
                                        try
                                        {
                                            object v = pi.GetValue(fieldValue, null);
                                            AddValues(pi, fieldValue, newNode);
                                        }
                                        catch
                                        {
                                            // Couldn't get value - just move on
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }


        internal void AddChildren()
        {
            if (@object != null)
            {
                if (!childrenAdded)
                {
                    TreeNode tn = this;
                    Type t = @object.GetType();
                    // Collections list their items. Any other object lists its public members.
                    if (t.IsSubclassOf(typeof(SmoCollectionBase)))
                    {
                        if (t == typeof(Microsoft.SqlServer.Management.Nmo.InstanceCollection))
                            return; // skip it!
                        SmoCollectionBase coll = (SmoCollectionBase)@object;

                        foreach (var childObject in coll)
                        {
                            // Items get no name suffix, so an item's label comes from its Urn
                            // alone.
                            tn.Nodes.Add(MakeSmoNode(childObject));
                        }
                    }
                    else
                    {
                        // GetMembers also returns methods, events and constructors. Only
                        // properties and fields are handled, and the rest fall through both casts.
                        foreach (var mi in t.GetMembers())
                        {
                            PropertyInfo pi = mi as PropertyInfo;
                            if (pi != null)
                            {
                                if (Array.Exists<string>(skipProperties, name => pi.Name == name))
                                    continue;
                                Type t1 = pi.PropertyType;
                                // Members declared as an SMO object or collection become
                                // expandable SmoNodes labelled with the member name. Everything
                                // else becomes text leaves under this node.
                                if (t1.IsSubclassOf(typeof(SqlSmoObject)) || t1.IsSubclassOf(typeof(SmoCollectionBase)))
                                {
                                    // This read has no try, so a throwing getter ends the whole
                                    // AddChildren call.
                                    object v = pi.GetValue(@object, null);
                                    if (v != null)
                                    {
                                        tn.Nodes.Add(MakeSmoNode(v, pi.Name));
                                    }
                                }
                                else
                                {
                                    AddValues(pi, @object);
                                }
                            }
                            else
                            {
                                FieldInfo fi = mi as FieldInfo;
                                if (fi != null)
                                {
                                    Type t1 = fi.FieldType;

                                    if (t1.IsSubclassOf(typeof(SqlSmoObject)) || t1.IsSubclassOf(typeof(SmoCollectionBase)))
                                    {
                                        object v = fi.GetValue(@object);
                                        if (v != null)
                                        {
                                            tn.Nodes.Add(MakeSmoNode(v, fi.Name));
                                        }
                                    }
                                    else
                                    {
                                        AddValues(fi, @object);
                                    }
                                }
                            }
                        }
                    }
                    // Set only after the loop completes. If a call ends in an exception, the flag
                    // stays false and a later call walks the members again from the start.
                    childrenAdded = true;
                }
            }
        }
    }

    /// <summary>
    /// A node showing a single SMO object
    /// </summary>
    public class SmoObjectNode : SmoNode
    {
        public SmoObjectNode(SqlSmoObject smoObject, string name)
            : base(smoObject)
        {
            int l;
            XPathExpressionBlock x = smoObject.Urn.XPathExpression[(l = smoObject.Urn.XPathExpression.Length) - 1];
            string end = (l == 1 ? "" : "/") + x.Name;
            // LastIndexOf is used so that an earlier step with the same name does not pick the
            // wrong start.
            base.Text = "\"" + smoObject.Urn.Value.Substring(smoObject.Urn.Value.LastIndexOf(end)) + "\"";
            if (name != string.Empty)
            {
                base.Text = base.Text + " (" + name + ")";
            }
        }

        public override string ToString()
        {
            // Returns the full Urn, not the shortened label shown in the tree.
            return ((SqlSmoObject)@object).Urn.Value;
        }
    }

    /// <summary>
    /// A node showing an SMO collection
    /// </summary>
    public class SmoCollectionNode : SmoNode
    {
        public SmoCollectionNode(SmoCollectionBase smoCollection, string name)
            : base(smoCollection)
        {
            // Labelled with the runtime type name plus the member name, for example
            // DatabaseCollection (Databases).
            base.Text = smoCollection.GetType().Name;
            if (name != string.Empty)
            {
                base.Text = base.Text + " (" + name + ")";
            }
        }

        public override string ToString()
        {
            return base.Text;
        }
    }
}
