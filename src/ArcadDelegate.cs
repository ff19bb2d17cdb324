/*
 * Declares three serializable delegate types for progress reports, searching a tree-node
 * collection for text, and property-spec events.
 */
using System;
using System.Windows.Forms;

[Serializable]
public delegate void ShowProgressHandler(object sender, ShowProgressArgs e);

[Serializable]
public delegate void FindDelegate(TreeNodeCollection nodes, string findText);

[Serializable]
public delegate void PropertySpecEventHandler(object sender, PropertySpecEventArgs e);
