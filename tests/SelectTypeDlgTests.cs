/*
 * Tests drive the type-picking dialog, whose tree holds assemblies, then namespaces, then types,
 * and whose find panel lists search matches. SelTypeSample supplies one type of each kind plus a
 * nested class and a COM interface with a CoClass. Each test arms a Drive callback and then opens
 * the dialog with Vee2Net.ShowDotNetSelectTypeDlg over the files given to Program.LayOut. It
 * checks the name and file handed back, the host's help calls, and that Failure is null. The
 * helpers Raise and Search stand for user input on protected handlers.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Agilent.Vee.Vee2NetInterop;
using Xunit;
using static DialogDriver;

namespace SelTypeSample
{
	/// <summary>
	/// Widget has a nested class, shown in the tree as Widget.Part, with full name
	/// SelTypeSample.Widget+Part.
	/// </summary>
	public class Widget { public class Part { } }
	public struct Point3 { public int X; }
	public enum Shade { Dark }
	public interface IShape { }
	/// <summary>
	/// IComShape names ShapeClass as its CoClass; the tree test expects such an interface to be
	/// left out while the class stays.
	/// </summary>
	[ComImport, Guid("5a0f7d6e-54f1-4bd1-9d4b-0c8e2f1a7b11"), CoClass(typeof(ShapeClass))]
	public interface IComShape { }
	public class ShapeClass { }
}

public class SelectTypeDlgTests
{
	static readonly string TestFile = typeof(SelectTypeDlgTests).Assembly.Location;
	/// <summary>
	/// The assembly holding Managed2Vee, which shows as the root "Managed2Vee" when its file is
	/// laid out.
	/// </summary>
	static readonly string HostFile = typeof(Managed2Vee).Assembly.Location;

	/// <summary>
	/// Walks the tree one level per path part by exact text match and returns null at the first
	/// level that lacks it, so tests can assert absence without catching exceptions.
	/// </summary>
	static TreeNode Node(TreeNodeCollection nodes, params string[] path)
	{
		TreeNode node = null;
		foreach (string part in path)
		{
			node = nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == part);
			if (node == null)
				return null;
			nodes = node.Nodes;
		}
		return node;
	}

	static void Raise(Control c, string method, EventArgs e)
	{
		// Calls a protected On* method by reflection in place of real input. DoEvents then runs
		// any messages the handler posted before the test reads the result.
		c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { e });
		Application.DoEvents();
	}

	static void Search(DotNetSelectTypeDlg dlg, string text)
	{
		TextBox box = Find<DotNetFindTextBox>(dlg);
		box.Text = text;
		// Types into the find box and raises a Return key-up, which starts the search.
		Raise(box, "OnKeyUp", new KeyEventArgs(Keys.Return));
	}

	/// <summary>
	/// Flattens each list row into its subitem texts joined by "|", such as
	/// "Widget|SelTypeSample|Vee2Net.Tests" for name, namespace and assembly.
	/// </summary>
	static string[] Rows(DotNetSelectTypeDlg dlg)
	{
		return Find<ListView>(dlg).Items.Cast<ListViewItem>()
			.Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray();
	}

	[Fact]
	public void ChooseType_OkHandsBackQualifiedNameAndFile()
	{
		Vee2Net vee2Net = NewVee2Net();
		string name = null, file = null;
		Drive<DotNetSelectTypeDlg>(dlg =>
		{
			TreeView tree = Find<TreeView>(dlg);
			// One root per file given to LayOut, named by assembly.
			Assert.Equal(new[] { "Managed2Vee", "Vee2Net.Tests" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
			Assert.Same(Node(tree.Nodes, "Vee2Net.Tests", "SelTypeSample", "Widget"), tree.SelectedNode);
			Find<Button>(dlg, "OK").PerformClick();
		});
		// The start path, assembly\namespace\type with backslashes, picks the node selected on
		// opening, so the callback only has to press OK.
		bool chosen = vee2Net.ShowDotNetSelectTypeDlg(Program.LayOut(vee2Net, HostFile, TestFile), @"Vee2Net.Tests\SelTypeSample\Widget", ref name, ref file);
		Assert.Null(Failure);
		Assert.True(chosen);
		Assert.Equal(typeof(SelTypeSample.Widget).AssemblyQualifiedName, name);
		// file is the location of the assembly that holds the chosen type.
		Assert.Equal(TestFile, file);
	}

	[Fact]
	public void FindType_ListsMatchesJumpsAndCloses()
	{
		Vee2Net vee2Net = NewVee2Net();
		string name = null, file = null;
		Drive<DotNetSelectTypeDlg>(dlg =>
		{
			int width = dlg.ClientSize.Width;
			ToolBar bar = Find<ToolBar>(dlg);
			// Toolbar button 1 shows the find panel, which widens the client area by 350.
			Raise(bar, "OnButtonClick", new ToolBarButtonClickEventArgs(bar.Buttons[1]));
			Assert.Equal(width + 350, dlg.ClientSize.Width);
			Search(dlg, "widget");
			// Rows are sorted by length before comparing, so only the set of matches counts;
			// "widget" finds both Widget and Widget.Part regardless of case.
			Assert.Equal(new[] { "Widget|SelTypeSample|Vee2Net.Tests", "Widget.Part|SelTypeSample|Vee2Net.Tests" }, Rows(dlg).OrderBy(r => r.Length));
			ListView list = Find<ListView>(dlg);
			list.Items.Cast<ListViewItem>().First(i => i.Text == "Widget.Part").Selected = true;
			// Double-clicking a row moves the tree selection to that type, so OK then returns
			// Widget.Part.
			Raise(list, "OnDoubleClick", EventArgs.Empty);
			Assert.Equal("Widget.Part", Find<TreeView>(dlg).SelectedNode.Text);
			// A match straight under the assembly, found last, is listed once.
			TypeNode last = (TypeNode)Node(Find<TreeView>(dlg).Nodes, "Vee2Net.Tests").LastNode;
			Search(dlg, last.Text);
			// Exactly one row has this text; a type with no namespace shows a single space in the
			// namespace column.
			Assert.Single(Rows(dlg), last.Text + "| |Vee2Net.Tests");
			// The find panel's button with empty text closes it; the panel is then gone and the
			// width is back to what it was.
			Find<Button>(Find<DotNetFindControl>(dlg), "").PerformClick();
			Assert.Null(Find<DotNetFindControl>(dlg));
			Assert.Equal(width, dlg.ClientSize.Width);
			Find<Button>(dlg, "OK").PerformClick();
		});
		bool chosen = vee2Net.ShowDotNetSelectTypeDlg(Program.LayOut(vee2Net, TestFile), null, ref name, ref file);
		Assert.Null(Failure);
		Assert.True(chosen);
		Assert.Equal(typeof(SelTypeSample.Widget.Part).AssemblyQualifiedName, name);
	}

	[Fact]
	public void Tree_PlacesTypesWithKindsAndHidesComInterfacesThatHaveACoClass()
	{
		Vee2Net vee2Net = NewVee2Net();
		vee2Net.GetSelectTypeDlg(Program.LayOut(vee2Net, HostFile), null);
		// A second call, with the find panel never shown, replaces the tree.
		TreeView tree = Find<TreeView>(vee2Net.GetSelectTypeDlg(Program.LayOut(vee2Net, TestFile), null));
		Assert.Single(tree.Nodes);
		AssemblyNode an = (AssemblyNode)Node(tree.Nodes, "Vee2Net.Tests");
		// ToString gives the assembly's full name, a newline, and "Location: " with its file path.
		Assert.Equal(typeof(SelectTypeDlgTests).Assembly.FullName + Environment.NewLine + "Location: " + TestFile, an.ToString());
		Assert.Equal(AssemblyNode.AssemblyImageIndex, an.ImageIndex);
		Assert.Equal(NamespaceNode.NamespaceImageIndex, Node(tree.Nodes, "Vee2Net.Tests", "SelTypeSample").ImageIndex);
		// Types without a namespace sit straight under the assembly.
		Assert.IsType<TypeNode>(Node(tree.Nodes, "Vee2Net.Tests", "SelectTypeDlgTests"));
		string[] kinds = { "Widget", "Point3", "Shade", "IShape", "Widget.Part", "ShapeClass" };
		TypeNode[] nodes = kinds.Select(k => (TypeNode)Node(tree.Nodes, "Vee2Net.Tests", "SelTypeSample", k)).ToArray();
		// Kind is the word shown for the type; the nested class and the CoClass both read "class".
		Assert.Equal(new[] { "class", "struct", "enum", "interface", "class", "class" }, nodes.Select(n => n.Kind));
		// Only the first four are checked for images, one per kind.
		Assert.Equal(new[] { TypeNode.ClassImageIndex, TypeNode.StructImageIndex, TypeNode.EnumImageIndex, TypeNode.InterfaceImageIndex }, nodes.Take(4).Select(n => n.SelectedImageIndex));
		Assert.Equal("SelTypeSample.Widget+Part", nodes[4].FullName);
		// Assembly holds the file path, not the assembly name.
		Assert.Equal(TestFile, nodes[4].Assembly);
		Assert.Null(Node(tree.Nodes, "Vee2Net.Tests", "SelTypeSample", "IComShape"));
	}

	[Fact]
	public void NamespaceDisablesOk_HelpReachesHost_CancelHandsBackFalse()
	{
		Managed2Vee host = new Managed2Vee();
		Vee2Net vee2Net = NewVee2Net(host);
		string name = null, file = null;
		IntPtr handle = IntPtr.Zero;
		Drive<DotNetSelectTypeDlg>(dlg =>
		{
			TreeView tree = Find<TreeView>(dlg);
			tree.SelectedNode = Node(tree.Nodes, "Vee2Net.Tests", "SelTypeSample");
			// A namespace cannot be chosen, so OK is off and the text box reads "namespace
			// SelTypeSample".
			Assert.False(Find<Button>(dlg, "OK").Enabled);
			Assert.Equal("namespace SelTypeSample", Find<TextBox>(dlg, "namespace SelTypeSample").Text);
			tree.SelectedNode = Node(tree.Nodes, "Vee2Net.Tests", "SelTypeSample", "Shade");
			Assert.True(Find<Button>(dlg, "OK").Enabled);
			Find<Button>(dlg, "Help").PerformClick();
			Find<Button>(dlg, "Type Help").PerformClick();
			// Read while the dialog is open, to match the window handle sent with the Type Help
			// call.
			handle = dlg.Handle;
			Find<Button>(dlg, "Cancel").PerformClick();
		});
		bool chosen = vee2Net.ShowDotNetSelectTypeDlg(Program.LayOut(vee2Net, TestFile), null, ref name, ref file);
		Assert.Null(Failure);
		Assert.False(chosen);
		Assert.Null(name);
		// Two calls in order: Help sends the fixed topic, and Type Help sends the window handle,
		// the file, "T_", the namespace, the type and a null.
		Assert.Equal(new[] { new object[] { "ShowHelp", "net_operations_builder" }, new object[] { "ShowHelp", handle, TestFile, "T_", "SelTypeSample", "Shade", null } }, host.Calls.Cast<object[]>());
	}

	[Fact]
	public void SecondGetSelectTypeDlg_RefreshesTreeAndRerunsSearch()
	{
		Vee2Net vee2Net = NewVee2Net();
		string name = null, file = null;
		Drive<DotNetSelectTypeDlg>(dlg =>
		{
			Raise(Find<ToolBar>(dlg), "OnButtonClick", new ToolBarButtonClickEventArgs(Find<ToolBar>(dlg).Buttons[1]));
			Search(dlg, "Managed2Vee");
			// The test assembly has no type called Managed2Vee, so the list holds a single
			// placeholder row.
			Assert.Equal(new[] { "No type found." }, Rows(dlg));
			// A second GetSelectTypeDlg while the dialog is open swaps the tree to the host
			// assembly and runs the open search again, so the match shows without retyping.
			vee2Net.GetSelectTypeDlg(Program.LayOut(vee2Net, HostFile), null);
			Application.DoEvents();
			Assert.Equal(new[] { "Managed2Vee" }, Find<TreeView>(dlg).Nodes.Cast<TreeNode>().Select(n => n.Text));
			Assert.Equal(new[] { "Managed2Vee|Agilent.Vee.Vee2NetInterop|Managed2Vee" }, Rows(dlg));
			Find<Button>(dlg, "Cancel").PerformClick();
		});
		// The result is not checked; the test rests on the callback's asserts and on Failure.
		vee2Net.ShowDotNetSelectTypeDlg(Program.LayOut(vee2Net, TestFile), null, ref name, ref file);
		Assert.Null(Failure);
	}
}
