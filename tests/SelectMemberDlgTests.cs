/*
 * Tests drive the member-picking dialog for a .NET type through its tree of members and check what
 * it hands back. Each test arms a Drive callback that selects a node and presses a button. It then
 * shows the dialog directly or through Vee2Net.ShowDotNetSelectMemberDlg, and checks the member
 * string, the prefix and the set and static flags. Calc supplies one member of each kind. IDriver,
 * ISub and IInner form a chain of interface-typed properties for the branch case.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Agilent.Vee.Vee2NetInterop;
using Xunit;
using static DialogDriver;

public class SelectMemberDlgTests
{
    /// <summary>
    /// Fixture with one member of each kind the dialog lists: a constructor, two Add overloads told
    /// apart only by parameter types, a static method, a read-write and a get-only property, an
    /// event with empty accessors, and a public field.
    /// </summary>
    public class Calc
    {
        public Calc(string name) { }
        public int Add(int a, int b) { return a + b; }
        public double Add(double a, double b) { return a + b; }
        public static int Twice(int x) { return 2 * x; }
        public int Count { get; set; }
        public string Name { get { return ""; } }
        public event EventHandler Changed { add { } remove { } }
        public int Field;
    }
    /// <summary>
    /// IDriver.Sub returns ISub and ISub.Inner returns IInner, so with isIVICOM the tree opens Sub,
    /// then Inner, to reach Measure, and the prefix built on the way is "Sub.Inner.".
    /// </summary>
    public interface IInner { int Measure(int channel); }
    public interface ISub { IInner Inner { get; } void Reset(); }
    public interface IDriver { ISub Sub { get; } string Model { get; } }

    // Selects the node below parent (the root when null) whose text starts with start and ends with end.
    static TreeNode Select(Form f, TreeNode parent, string start, string end = "")
    {
        TreeView tv = Find<TreeView>(f);
        // tv.Nodes[0] is taken as the root, and the type's members are its children; the tests
        // below read the member list from the same place.
        TreeNodeCollection nodes = parent == null ? tv.Nodes[0].Nodes : parent.Nodes;
        // First throws when nothing matches, so a wrong prefix fails the test here instead of
        // picking another node; the end text is what separates the (Get) and (Set) nodes of one
        // property.
        TreeNode n = nodes.Cast<TreeNode>().First(x => x.Text.StartsWith(start) && x.Text.EndsWith(end));
        // Setting SelectedNode takes the place of a user click; the tests read the OK button state
        // and the text box only after it.
        tv.SelectedNode = n;
        return n;
    }

    /// <summary>
    /// Arms the next DotNetSelectMemberDlg to pick the first top-level node matching start and end
    /// and then press OK, so the following show call ends with that member chosen.
    /// </summary>
    static void Choose(string start, string end = "")
    {
        Drive<DotNetSelectMemberDlg>(f => { Select(f, null, start, end); Find<Button>(f, "OK").PerformClick(); });
    }

    [Fact]
    public void ShowSelectMember_HandsBackTheChoiceAndReopensWithIt()
    {
        Vee2Net v = NewVee2Net();
        string mi = null, prefix = null;
        bool isSet = true, isStatic = true;
        // Armed before the show call, because the dialog is modal and the call returns only once
        // the callback has pressed OK.
        Choose("Int32 Add(");
        // A zero first argument asks for a new dialog built from the type name and assembly path.
        // The non-zero handle returned is a GCHandle that the second call passes back in place of
        // the type and path.
        IntPtr h = v.ShowDotNetSelectMemberDlg(IntPtr.Zero, typeof(Calc).AssemblyQualifiedName, typeof(Calc).Assembly.Location, false, ref mi, ref prefix, ref isSet, ref isStatic, null);
        Assert.NotEqual(IntPtr.Zero, h);
        // MethodInfo.ToString gives "Int32 Add(Int32, Int32)" here, which is how the int overload
        // is told from the double one.
        Assert.Equal(typeof(Calc).GetMethod("Add", new[] { typeof(int), typeof(int) }).ToString(), mi);
        Assert.Equal("", prefix);
        Assert.False(isSet);
        Assert.False(isStatic);

        string shownAgain = null;
        Drive<DotNetSelectMemberDlg>(f =>
        {
            // Read before a new pick is made: the reopened dialog must still show the earlier
            // choice as selected.
            shownAgain = Find<TreeView>(f).SelectedNode.Text;
            Select(f, null, "Count", "(Set)");
            Find<Button>(f, "OK").PerformClick();
        });
        // Passing h with a null type and path reuses the same dialog, and the same handle comes
        // back.
        Assert.Equal(h, v.ShowDotNetSelectMemberDlg(h, null, null, false, ref mi, ref prefix, ref isSet, ref isStatic, null));
        Assert.StartsWith("Int32 Add(", shownAgain);
        Assert.Equal(typeof(Calc).GetProperty("Count").ToString(), mi);
        Assert.True(isSet);
        // The test frees the GCHandle itself once it is done with the dialog.
        GCHandle.FromIntPtr(h).Free();
    }

    // Each kind of choice (constructor, overload, static method, property get and set, event,
    // field) hands back the MemberInfo string the Edit-Member dialog finds it by; a property
    // with both accessors shows twice, a get-only one once.
    [Fact]
    public void EachKindOfMember_GivesItsMemberInfoString_SetAndStaticFlags()
    {
        // Built directly rather than through Vee2Net, so one dialog instance is shown once per
        // case and its properties are read after each close.
        DotNetSelectMemberDlg dlg = new DotNetSelectMemberDlg(NewVee2Net(), typeof(Calc), null, false, null, null);
        TreeNodeCollection members = Find<TreeView>(dlg).Nodes[0].Nodes;
        Assert.Equal(2, members.Cast<TreeNode>().Count(n => n.Text.StartsWith("Count ")));
        Assert.Equal(1, members.Cast<TreeNode>().Count(n => n.Text.StartsWith("Name ")));
        // Each tuple holds the node text prefix, the node text suffix, the reflected member whose
        // ToString the dialog must return, and the expected IsSet and IsStaticMember. The double
        // overload is listed under the host type name Real64.
        var cases = new[]
        {
            Tuple.Create("CreateInstance(", "", (System.Reflection.MemberInfo)typeof(Calc).GetConstructor(new[] { typeof(string) }), false, false),
            Tuple.Create("Real64 Add(", "", (System.Reflection.MemberInfo)typeof(Calc).GetMethod("Add", new[] { typeof(double), typeof(double) }), false, false),
            Tuple.Create("Int32 Twice(", "", (System.Reflection.MemberInfo)typeof(Calc).GetMethod("Twice"), false, true),
            Tuple.Create("Count ", "(Get)", (System.Reflection.MemberInfo)typeof(Calc).GetProperty("Count"), false, false),
            Tuple.Create("Count ", "(Set)", (System.Reflection.MemberInfo)typeof(Calc).GetProperty("Count"), true, false),
            Tuple.Create("System.Void Changed(", "", (System.Reflection.MemberInfo)typeof(Calc).GetEvent("Changed"), false, false),
            Tuple.Create("Field ", "", (System.Reflection.MemberInfo)typeof(Calc).GetField("Field"), false, false),
        };
        foreach (var c in cases)
        {
            // Called inside the loop so that every ShowDialog has a pick armed.
            Choose(c.Item1, c.Item2);
            Assert.Equal(DialogResult.OK, dlg.ShowDialog());
            Assert.Equal(c.Item3.ToString(), dlg.MemberInfoStr);
            Assert.Equal(c.Item4, dlg.IsSet);
            Assert.Equal(c.Item5, dlg.IsStaticMember);
            // The prefix stays empty for a plain class; only interface-typed branches under
            // isIVICOM add one.
            Assert.Equal("", dlg.Prefix);
        }
        dlg.Dispose();
    }

    // With isIVICOM an interface-typed property is a branch: it cannot be chosen (OK stays off,
    // a double click does not close), it opens to its interface's members, and the prefix holds
    // the property path. Without isIVICOM the same property is a plain get.
    [Fact]
    public void IviDriver_SubObjectsOpenAndGivePrefix()
    {
        Vee2Net v = NewVee2Net();
        // The fourth argument, true, is isIVICOM, which turns interface-typed properties into
        // branches.
        DotNetSelectMemberDlg dlg = new DotNetSelectMemberDlg(v, typeof(IDriver), null, true, null, null);
        bool okOnBranch = true, stillOpen = false;
        Drive<DotNetSelectMemberDlg>(f =>
        {
            TreeNode sub = Select(f, null, "Sub");
            okOnBranch = Find<Button>(f, "OK").Enabled;
            // OnDoubleClick is protected, so reflection raises it as a real double click would;
            // the form still being visible afterwards shows that a branch does not close the
            // dialog.
            typeof(TreeView).GetMethod("OnDoubleClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(Find<TreeView>(f), new object[] { EventArgs.Empty });
            stillOpen = f.Visible;
            // Each level is expanded before its children are searched, as a user would do.
            sub.Expand();
            TreeNode inner = Select(f, sub, "Inner");
            inner.Expand();
            Select(f, inner, "Int32 Measure(");
            Find<Button>(f, "OK").PerformClick();
        });
        Assert.Equal(DialogResult.OK, dlg.ShowDialog());
        Assert.False(okOnBranch);
        Assert.True(stillOpen);
        Assert.Equal(typeof(IInner).GetMethod("Measure").ToString(), dlg.MemberInfoStr);
        // The prefix is the property path to the object that owns Measure, dot-terminated.
        Assert.Equal("Sub.Inner.", dlg.Prefix);
        dlg.Dispose();

        dlg = new DotNetSelectMemberDlg(v, typeof(IDriver), null, false, null, null);
        Choose("Sub ", "(Get)");
        Assert.Equal(DialogResult.OK, dlg.ShowDialog());
        Assert.Equal(typeof(IDriver).GetProperty("Sub").ToString(), dlg.MemberInfoStr);
        Assert.Equal("", dlg.Prefix);
        dlg.Dispose();
    }

    // The box shows the member string when there is no documentation; Help reaches the host with
    // the dialog's help context; Cancel hands back nothing and leaves the caller's values alone.
    [Fact]
    public void DocBoxHelpAndCancel()
    {
        // The host records each call it receives in host.Calls as an object array of name and
        // arguments, checked below.
        Managed2Vee host = new Managed2Vee();
        Vee2Net v = NewVee2Net(host);
        string mi = "before", prefix = "p";
        bool isSet = true, isStatic = true;
        string nodeText = null, boxText = null, tag = null;
        Drive<DotNetSelectMemberDlg>(f =>
        {
            nodeText = Select(f, null, "Int32 Twice(").Text;
            boxText = Find<TextBox>(f).Text;
            // The form's Tag holds the help context that the Help button is expected to send.
            tag = (string)f.Tag;
            Find<Button>(f, "Help").PerformClick();
            Find<Button>(f, "Cancel").PerformClick();
        });
        // The path names no file, yet the callback still finds Calc's Twice, so the type is found
        // from its assembly-qualified name; Cancel makes the call return IntPtr.Zero.
        IntPtr h = v.ShowDotNetSelectMemberDlg(IntPtr.Zero, typeof(Calc).AssemblyQualifiedName, "/nonexistent/Calc.dll", false, ref mi, ref prefix, ref isSet, ref isStatic, null);
        Assert.Equal(IntPtr.Zero, h);
        Assert.Equal(nodeText, boxText);
        Assert.Equal(new object[] { "ShowHelp", tag }, (object[])Assert.Single(host.Calls));
        Assert.NotNull(tag);
        Assert.Equal("before", mi);
        Assert.Equal("p", prefix);
        Assert.True(isSet && isStatic);
    }
}
