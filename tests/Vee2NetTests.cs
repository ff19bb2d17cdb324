/*
 * Tests cover the rest of Vee2Net and its AssemblyReflector. They check image lists built from raw
 * PNG bytes, type loading and naming, hosting Windows Forms controls in a container, the property
 * dialog and embedded property grid, and the reading of assemblies and members in the host's type
 * names. They also check watch-window reads and writes, tracking of unresolved assemblies, and
 * copying assemblies to a folder. Vee2NetFixtures supplies the types these run against. Objects
 * cross either as IUnknown pointers from Unk or as GCHandle pointers from Handle, the two forms
 * the API takes.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Agilent.Vee.Vee2NetInterop;
using Xunit;
using static DialogDriver;

namespace Vee2NetFixtures
{
    /// <summary>
    /// Green is 5: setting Color to "Green" returns 5, and the member string reads "Green = 5".
    /// </summary>
    public enum Shade { Red = 2, Green = 5 }

    public interface IGauge { int Level { get; } }

    /// <summary>
    /// One member of each kind the reflector sorts: two constructors, a read-write, a get-only and
    /// a throwing property, an enum property, a field, a constant, a static field, an event, a
    /// method with ref and out parameters, and a static method.
    /// </summary>
    public class Gauge : IGauge
    {
        public Gauge() { }
        public Gauge(int level) { Level = level; }
        public int Level { get; set; }
        public string Label { get { return "gauge"; } }
        /// <summary>
        /// The watch window is expected to show a fixed error text for this getter instead of
        /// failing.
        /// </summary>
        public int Broken { get { throw new InvalidOperationException(); } }
        public Shade Color { get; set; }
        public double Scale = 1.5;
        public const int Max = 10;
        public static int Count;
        public event EventHandler Changed;
        /// <summary>
        /// ref and out both read as ByRef in the member strings.
        /// </summary>
        public int Set(bool on, ref int level, out string label) { label = "x"; return 0; }
        public static int Twice(int x) { return 2 * x; }
        public void Raise() { Changed(this, EventArgs.Empty); }
    }

    /// <summary>
    /// A Control subclass, so the reflector marks it IsControl and it can be put in a container.
    /// </summary>
    public class Knob : Control { }

    /// <summary>
    /// Partner is typed as the interface IGauge, the property that brings up the caution in the
    /// property dialog test.
    /// </summary>
    public class Dial
    {
        public int Level { get; set; }
        public IGauge Partner { get; set; }
    }
}

public class Vee2NetTests
{
    static readonly string TestDll = typeof(Vee2NetTests).Assembly.Location;

    static IntPtr Unk(object o) { return Marshal.GetIUnknownForObject(o); }
    /// <summary>
    /// Allocates a GCHandle and returns its IntPtr form, used where the API takes a handle to a
    /// Type.
    /// </summary>
    static IntPtr Handle(object o) { return GCHandle.ToIntPtr(GCHandle.Alloc(o)); }

    /// <summary>
    /// Builds a size x size PNG filled with background, with one spot pixel at (0, 0), and returns
    /// its bytes in the form the raw image lists take.
    /// </summary>
    static byte[] Png(int size, Color background, Color spot)
    {
        using (Bitmap bitmap = new Bitmap(size, size))
        using (MemoryStream stream = new MemoryStream())
        {
            for (int x = 0; x < size; x++)
                for (int y = 0; y < size; y++)
                    bitmap.SetPixel(x, y, background);
            bitmap.SetPixel(0, 0, spot);
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            return stream.ToArray();
        }
    }

    [Fact]
    public void ImageListsAreBuiltFromRawBytesAndCachedUntilReplaced()
    {
        Vee2Net vee2Net = new Vee2Net(new Managed2Vee(), typeof(Managed2Vee).Assembly.Location);
        // Before any raw images are set, both lists are null.
        Assert.Null(vee2Net.GetImages());
        Assert.Null(vee2Net.GetToolBarImages());

        vee2Net.RawImages = new ArrayList { Png(16, Color.Red, Color.Red), Png(16, Color.Blue, Color.Blue) };
        vee2Net.RawToolBarImages = new ArrayList { Png(16, Color.Green, Color.Yellow) };
        ImageList images = vee2Net.GetImages();
        Assert.Equal(2, images.Images.Count);
        // The built list is kept and returned again until its raw list is replaced.
        Assert.Same(images, vee2Net.GetImages());

        // The toolbar background, sampled at (1, 1), turns transparent; other colours stay.
        Bitmap tool = (Bitmap)vee2Net.GetToolBarImages().Images[0];
        // (5, 5) holds the green background sampled at (1, 1), so it gets alpha 0; (0, 0) holds
        // the yellow spot and stays opaque.
        Assert.Equal(0, tool.GetPixel(5, 5).A);
        Assert.Equal(255, tool.GetPixel(0, 0).A);

        vee2Net.RawImages = new ArrayList { Png(16, Color.Red, Color.Red) };
        // Replacing RawImages drops the kept list; the new one has a single image.
        Assert.NotSame(images, vee2Net.GetImages());
        Assert.Single(vee2Net.GetImages().Images);
    }

    [Fact]
    public void TypesAreLoadedAndNamed()
    {
        Vee2Net vee2Net = NewVee2Net();
        string assemblyName = typeof(Vee2NetFixtures.Gauge).Assembly.GetName().Name;
        // The lower-case name is looked up in the listed assemblies; with an empty list nothing is
        // found and TypeLoadException is thrown.
        IntPtr typeUnk = vee2Net.LoadType("vee2netfixtures.gauge", new ArrayList { "mscorlib", assemblyName });
        Assert.Same(typeof(Vee2NetFixtures.Gauge), Marshal.GetObjectForIUnknown(typeUnk));
        Assert.Throws<TypeLoadException>(() => vee2Net.LoadType("Vee2NetFixtures.Gauge", new ArrayList()));

        // GetIUnknownFromType takes a GCHandle pointer and returns the same Type as IUnknown.
        Assert.Same(typeof(int), Marshal.GetObjectForIUnknown(vee2Net.GetIUnknownFromType(Handle(typeof(int)))));
        Assert.Equal(typeof(int).AssemblyQualifiedName, vee2Net.GetAssemblyQualifiedName("system.int32"));
        // Lookup ignores case, and an unknown name gives null rather than an exception.
        Assert.Null(vee2Net.GetAssemblyQualifiedName("No.Such.Type"));
        Assert.Equal(typeof(Vee2NetFixtures.Gauge).AssemblyQualifiedName, vee2Net.GetAssemblyQualifiedNameFromIUnknown(Unk(new Vee2NetFixtures.Gauge())));
        Assert.Null(vee2Net.GetAssemblyQualifiedNameFromIUnknown(IntPtr.Zero));
    }

    [Fact]
    public void ControlsAreHostedInAContainer()
    {
        Vee2Net vee2Net = NewVee2Net();
        // The container comes back as the IUnknown of a Panel.
        IntPtr container = vee2Net.CreateContainerControl();
        Panel panel = (Panel)Marshal.GetObjectForIUnknown(container);
        panel.Size = new Size(120, 80);
        Vee2NetFixtures.Knob knob = new Vee2NetFixtures.Knob();
        IntPtr control = Unk(knob);

        // Adding gives the control a site in design mode; SetControlDesignMode(false) then turns
        // design mode off for it.
        Assert.True(vee2Net.AddControlToContainer(container, control));
        Assert.Same(panel, knob.Parent);
        Assert.True(knob.Site.DesignMode);
        vee2Net.SetControlDesignMode(false);
        Assert.False(knob.Site.DesignMode);

        vee2Net.UpdateControlExtent(container, control);
        // After UpdateControlExtent the control's extent reads back as the panel's 120 x 80.
        Assert.Equal(new Size(120, 80), vee2Net.GetControlExtent(control));

        // A form can't be a child control: Add throws, the site stays unset.
        Form form = new Form();
        Assert.False(vee2Net.AddControlToContainer(container, Unk(form)));
        Assert.Null(form.Site);

        Assert.True(vee2Net.RemoveControlFromContainer(container, control));
        Assert.Empty(panel.Controls);
        // DisposeDotNetControl disposes the control. TryDisposeDotNetObject disposes a disposable
        // object and also takes a plain object without throwing.
        vee2Net.DisposeDotNetControl(control);
        Assert.True(knob.IsDisposed);
        vee2Net.TryDisposeDotNetObject(Unk(form));
        Assert.True(form.IsDisposed);
        vee2Net.TryDisposeDotNetObject(Unk(new object()));
    }

    [Fact]
    public void PropertyDialogWarnsOfUnsavedPropertiesAndReportsEdits()
    {
        Vee2Net vee2Net = NewVee2Net();
        Vee2NetFixtures.Dial dial = new Vee2NetFixtures.Dial();
        PropertyGrid grid = null;
        string caution = null;
        Drive<Form>(dialog =>
        {
            // Controls[0] of the dialog is the grid, and Controls[1] holds the button pressed to
            // close it.
            grid = (PropertyGrid)dialog.Controls[0];
            grid.SelectedGridItem = FindItem(grid.SelectedGridItem, "Level");
            // A property that can't round-trip through a string or bytes brings up the caution.
            Drive<Form>(box =>
            {
                caution = box.Text;
                box.Close();
            });
            // Selecting Partner, the interface-typed property, is what shows the caution box armed
            // just above.
            grid.SelectedGridItem = FindItem(grid.SelectedGridItem, "Partner");
            // The grid raises this when the user changes a value.
            vee2Net.PropGrid_PropertyValueChanged(grid, null);
            ((Button)grid.Parent.Controls[1].Controls[0]).PerformClick();
        });
        // Returns true because a value was changed during this showing; the title is the given
        // name followed by " Properties".
        Assert.True(vee2Net.ShowPropertyDialog(Unk(dial), "dial1"));
        Assert.Same(dial, grid.SelectedObject);
        Assert.Equal("dial1 Properties", grid.Parent.Text);
        Assert.Equal("VEE Caution", caution);

        // Nothing edited in the next showing: false.
        Drive<Form>(dialog => ((Button)grid.Parent.Controls[1].Controls[0]).PerformClick());
        Assert.False(vee2Net.ShowPropertyDialog(Unk(dial), "dial1"));
    }

    /// <summary>
    /// Climbs to the grid's root item, then searches depth-first by label, returning null when no
    /// item carries it.
    /// </summary>
    static GridItem FindItem(GridItem item, string label)
    {
        while (item.Parent != null)
            item = item.Parent;
        return FindBelow(item, label);
    }

    static GridItem FindBelow(GridItem item, string label)
    {
        if (item.Label == label)
            return item;
        foreach (GridItem child in item.GridItems)
        {
            GridItem found = FindBelow(child, label);
            if (found != null)
                return found;
        }
        return null;
    }

    [Fact]
    public unsafe void EmbeddedPropertyGridShowsTheObject()
    {
        Vee2Net vee2Net = NewVee2Net();
        Vee2NetFixtures.Gauge gauge = new Vee2NetFixtures.Gauge();
        IntPtr window;
        // The grid's window handle is written through a pointer, which is why the test is unsafe.
        // The grid is placed at x 5, y 6 with size 200 x 300, and the returned value is a GCHandle
        // to the PropertyGrid that the test frees.
        IntPtr handle = vee2Net.GetPropertyGrid(&window, Unk(gauge), 5, 6, 200, 300);
        PropertyGrid grid = (PropertyGrid)GCHandle.FromIntPtr(handle).Target;
        Assert.Equal(grid.Handle, window);
        Assert.Same(gauge, grid.SelectedObject);
        Assert.Equal(new Rectangle(5, 6, 200, 300), grid.Bounds);
        GCHandle.FromIntPtr(handle).Free();
    }

    [Fact]
    public void ComObjectIsCheckedAgainstAnInterface()
    {
        Vee2Net vee2Net = NewVee2Net();
        IntPtr gauge = Unk(new Vee2NetFixtures.Gauge());
        // The interface is given as a GCHandle to its Type; Gauge implements IGauge, so the check
        // passes.
        Assert.True(vee2Net.CastComObjToDotNetObj(gauge, Handle(typeof(Vee2NetFixtures.IGauge))));
    }

    [Fact]
    public void AssembliesAreRead()
    {
        AssemblyReflector reflector = NewVee2Net().GetAssemblyReflector();
        // Basic info reads a file's name and path; a file that is not there gives null.
        ManagedAssemblyInfo basic = reflector.QueryBasicAssemblyInfoFromFile(TestDll);
        Assert.Equal(TestDll, basic.FileName);
        Assert.Equal("Vee2Net.Tests", basic.Name);
        Assert.Null(reflector.QueryBasicAssemblyInfoFromFile(Path.Combine(Path.GetTempPath(), "none.dll")));

        // Files named Vee2Net* (this one too) are left out of a folder's list.
        ArrayList folder = reflector.QueryBasicAssemblyInfosFromDirectory(Path.GetDirectoryName(TestDll));
        Assert.Contains(folder.Cast<ManagedAssemblyInfo>(), i => i.Name == "Managed2Vee");
        Assert.DoesNotContain(folder.Cast<ManagedAssemblyInfo>(), i => i.Name.StartsWith("Vee2Net"));

        string displayName = typeof(Vee2NetTests).Assembly.FullName;
        // With the flag true, the list gains one entry at its end, the IVI session factory interop
        // assembly.
        ManagedAssemblyInfo[] references = reflector.QueryBasicReferencedAssemblyInfos(displayName, false);
        ManagedAssemblyInfo[] iviReferences = reflector.QueryBasicReferencedAssemblyInfos(displayName, true);
        Assert.Contains(references, i => i.Name == "Vee2Net");
        Assert.Equal(references.Length + 1, iviReferences.Length);
        Assert.Equal(typeof(Ivi.SessionFactory.Interop.IviSessionFactoryClass).Assembly.GetName().Name, iviReferences[references.Length].Name);
        Assert.Null(reflector.QueryBasicReferencedAssemblyInfos("No.Such.Assembly", false));

        // The assembly is loaded first, then queried for its namespaces and per-type info keyed by
        // full type name.
        reflector.LoadAssembly(displayName, TestDll);
        ManagedAssemblyInfo advanced = reflector.QueryAdvancedAssemblyInfo(displayName, TestDll);
        Assert.Contains("Vee2NetFixtures", advanced.Namespaces.Cast<string>());
        Assert.Equal(TypeKind.Enum, Info(advanced, "Vee2NetFixtures.Shade").TypeKind);
        Assert.Equal(TypeKind.Interface, Info(advanced, "Vee2NetFixtures.IGauge").TypeKind);
        ManagedTypeInfo gauge = Info(advanced, "Vee2NetFixtures.Gauge");
        Assert.Equal(TypeKind.Class, gauge.TypeKind);
        // Type is a GCHandle pointer to the reflected Type.
        Assert.Same(typeof(Vee2NetFixtures.Gauge), GCHandle.FromIntPtr(gauge.Type).Target);
        Assert.False(gauge.ClassInfo.IsControl);
        Assert.Equal(new[] { "Changed" }, gauge.ClassInfo.EventNames);
        Assert.True(Info(advanced, "Vee2NetFixtures.Knob").ClassInfo.IsControl);
    }

    static ManagedTypeInfo Info(ManagedAssemblyInfo assemblyInfo, string name)
    {
        return (ManagedTypeInfo)assemblyInfo.ManagedTypeInfos[name];
    }

    [Fact]
    public void UnresolvedAssembliesAreCollectedWhileTheHandlerIsInstalled()
    {
        AssemblyReflector reflector = NewVee2Net().GetAssemblyReflector();
        reflector.InstallResolveEventHandler("Skipped.One");
        Assert.Throws<FileNotFoundException>(() => System.Reflection.Assembly.Load("Missing.One"));
        Assert.Throws<FileNotFoundException>(() => System.Reflection.Assembly.Load("Skipped.One"));
        Assert.Throws<FileNotFoundException>(() => System.Reflection.Assembly.Load("Missing.One"));
        Assert.Equal(new[] { "Missing.One" }, reflector.UnresolvedAssemblies.Cast<string>());
        reflector.UninstallResolveEventHandler();
        Assert.Null(reflector.UnresolvedAssemblies);
    }

    /// <summary>
    /// Returns the first member with the name whose kind contains every flag bit asked for, so
    /// Method | Static finds Twice.
    /// </summary>
    static ManagedBrowseInfo Browse(ArrayList members, string name, MemberKind kind)
    {
        foreach (ManagedBrowseInfo member in members)
            if (member.Name == name && (member.MemberKind & kind) == kind)
                return member;
        return null;
    }

    [Fact]
    public void MembersAreBrowsedAndDescribedInTheHostsWords()
    {
        AssemblyReflector reflector = NewVee2Net().GetAssemblyReflector();
        ArrayList members = reflector.QueryAssemblyBrowseInfo(Handle(typeof(Vee2NetFixtures.Gauge)));
        Assert.Null(reflector.QueryAssemblyBrowseInfo(IntPtr.Zero));
        ManagedBrowseInfo ctor = Browse(members, ".ctor", MemberKind.Ctor);
        ManagedBrowseInfo set = Browse(members, "Set", MemberKind.Method);
        ManagedBrowseInfo twice = Browse(members, "Twice", MemberKind.Method | MemberKind.Static);
        ManagedBrowseInfo level = Browse(members, "Level", MemberKind.Get | MemberKind.Set);
        ManagedBrowseInfo changed = Browse(members, "Changed", MemberKind.Event);
        ManagedBrowseInfo scale = Browse(members, "Scale", MemberKind.Field);
        Assert.NotNull(Browse(members, "Max", MemberKind.Const | MemberKind.Static));
        // Label, get-only, has just Get, while Level holds Get and Set in a single entry.
        Assert.Equal(MemberKind.Get, Browse(members, "Label", MemberKind.Get).MemberKind);
        // Property accessor methods are not listed as methods.
        Assert.Null(Browse(members, "get_Level", MemberKind.Method));

        // true gives the declaration form and false the call form, which ends in ";".
        Assert.Equal("CreateInstance(\"Vee2Net.Tests\", \"Vee2NetFixtures.Gauge\" )", reflector.QueryMemberString(ctor.MemberInfo, ctor.MemberKind, true));
        // Host type names appear: Int32, Text for string and Real64 for double; ref and out both
        // read ByRef, while bool stays System.Boolean.
        Assert.Equal("Int32 Set(System.Boolean on, ByRef Int32 level, ByRef Text label)", reflector.QueryMemberString(set.MemberInfo, set.MemberKind, true));
        Assert.Equal("Set(on, ByRef level, ByRef label);", reflector.QueryMemberString(set.MemberInfo, set.MemberKind, false));
        Assert.Equal("Level As Int32", reflector.QueryMemberString(level.MemberInfo, level.MemberKind, true));
        Assert.Equal("Scale As Real64", reflector.QueryMemberString(scale.MemberInfo, scale.MemberKind, true));
        Assert.Equal("Twice(x);", reflector.QueryMemberString(twice.MemberInfo, twice.MemberKind, false));
        Assert.Equal("Int32", reflector.QueryMemberTypeString(level.MemberInfo, level.MemberKind));
        Assert.Equal("on = asVariantBool(on);\n", reflector.AddVariantSupportFunctions(set.MemberInfo));
        Assert.Equal("System.EventHandler", reflector.QueryMemberType(changed.MemberInfo));
        Assert.Equal("System.Double", reflector.QueryMemberType(scale.MemberInfo));

        ArrayList enumMembers = reflector.QueryAssemblyBrowseInfo(Handle(typeof(Vee2NetFixtures.Shade)));
        ManagedBrowseInfo green = Browse(enumMembers, "Green", MemberKind.Enum);
        Assert.Equal("Green = 5", reflector.QueryMemberString(green.MemberInfo, green.MemberKind, true));

        IntPtr hasReturn = Marshal.AllocHGlobal(1);
        Marshal.WriteByte(hasReturn, 1);
        // hasReturn is a native byte that the call writes; EventHandler returns void, so it is set
        // to 0.
        ArrayList eventParameters = reflector.QueryEventParameters(changed.MemberInfo, changed.MemberKind, hasReturn);
        Assert.Equal(new[] { "sender", "e" }, eventParameters.Cast<ManagedParameterInfo>().Select(p => p.Name));
        Assert.Equal(0, Marshal.ReadByte(hasReturn));
        Marshal.FreeHGlobal(hasReturn);

        // The two flags must fit the member: Twice with true, true and Scale with false, false are
        // found, Scale with false, true is not; "twice" is matched regardless of case.
        Assert.Equal("System.Int32", reflector.GetMemberTypeName("Vee2Net.Tests", "Vee2NetFixtures.Gauge", "twice", true, true));
        Assert.Equal("System.Double", reflector.GetMemberTypeName("Vee2Net.Tests", "Vee2NetFixtures.Gauge", "Scale", false, false));
        Assert.Null(reflector.GetMemberTypeName("Vee2Net.Tests", "Vee2NetFixtures.Gauge", "Scale", false, true));
        // Event parameter types come back as the assembly's simple name, a comma, and the type's
        // full name.
        Assert.Equal(new[] { "mscorlib,System.Object", "mscorlib,System.EventArgs" }, reflector.GetEventParameters("Vee2Net.Tests", "Vee2NetFixtures.Gauge", "Changed").Cast<string>());
        Assert.Equal(typeof(Vee2NetFixtures.Gauge).AssemblyQualifiedName, reflector.GetTypeNameFromTypeIntPtr(Handle(typeof(Vee2NetFixtures.Gauge))));
        Assert.Null(reflector.GetTypeNameFromTypeIntPtr(IntPtr.Zero));
        Assert.Equal(typeof(Vee2NetFixtures.Gauge).AssemblyQualifiedName, reflector.GetAssemblyQualifiedTypeName("vee2netfixtures.GAUGE", typeof(Vee2NetFixtures.Gauge).Assembly.FullName));
        // float is supported and decimal is not; the element-type form also accepts arrays of
        // supported types.
        Assert.True(reflector.IsDataTypeSupportedByVEE(typeof(float)));
        Assert.False(reflector.IsDataTypeSupportedByVEE(typeof(decimal)));
        Assert.True(reflector.IsDataTypeOrElementTypeSupportedByVEE(typeof(string[])));
        Assert.False(reflector.IsDataTypeOrElementTypeSupportedByVEE(typeof(decimal[])));

    }

    [Fact]
    public void WatchWindowReadsAndSetsPropertiesAndFields()
    {
        AssemblyReflector reflector = NewVee2Net().GetAssemblyReflector();
        Vee2NetFixtures.Gauge gauge = new Vee2NetFixtures.Gauge(3);
        IntPtr unk = Unk(gauge);
        ArrayList items = reflector.GetDotNetObjectPropertiesFromNativeInterface(unk);
        // The items are flat: first the read-only Root for the object, then one per property and
        // field.
        WatchWindowItemInfo root = (WatchWindowItemInfo)items[0];
        Assert.Equal("Root", root.NodeName);
        Assert.True(root.ReadOnly);
        WatchWindowItemInfo label = items.Cast<WatchWindowItemInfo>().Single(i => i.NodeName == "Label");
        Assert.Equal("gauge", label.NodeValue);
        Assert.True(label.ReadOnly);
        WatchWindowItemInfo broken = items.Cast<WatchWindowItemInfo>().Single(i => i.NodeName == "Broken");
        Assert.Equal("Error: can not obtain value", broken.NodeValue);
        WatchWindowItemInfo scale = items.Cast<WatchWindowItemInfo>().Single(i => i.NodeName == "Scale");
        Assert.True(scale.IsField);
        Assert.Equal("System.Double", scale.NodeType);
        // A boxed enum value yields only the root item.
        Assert.Single(reflector.GetDotNetObjectPropertiesFromNativeInterface(Unk(Vee2NetFixtures.Shade.Red)));

        // Return values checked per member: 1 for the int property, 5 for the enum property, 4 for
        // the double field and -1 for a name not found.
        Assert.Equal(1, reflector.SetValueToDotNetObject(unk, "Level", "9"));
        Assert.Equal(9, gauge.Level);
        Assert.Equal(5, reflector.SetValueToDotNetObject(unk, "Color", "Green"));
        Assert.Equal(Vee2NetFixtures.Shade.Green, gauge.Color);
        Assert.Equal(4, reflector.SetValueToDotNetObject(unk, "Scale", "2.25"));
        Assert.Equal(-1, reflector.SetValueToDotNetObject(unk, "Nothing", "1"));
        object shade = Vee2NetFixtures.Shade.Red;
        // With a null name the boxed enum itself is set, and the same box reads Green afterwards.
        Assert.Equal(5, reflector.SetValueToDotNetObject(Unk(shade), null, "Green"));
        Assert.Equal(Vee2NetFixtures.Shade.Green, shade);

        // Reads give the value as text. An empty name gives the object's ToString, an unknown name
        // gives null, and a null property value gives an empty string.
        Assert.Equal("9", reflector.GetValueFromDotNetObject(unk, "Level", "."));
        Assert.Equal("2.25", reflector.GetValueFromDotNetObject(unk, "Scale", "."));
        Assert.Equal(gauge.ToString(), reflector.GetValueFromDotNetObject(unk, "", "."));
        Assert.Null(reflector.GetValueFromDotNetObject(unk, "Nothing", "."));
        Assert.Equal("", reflector.GetValueFromDotNetObject(Unk(new Vee2NetFixtures.Dial()), "Partner", "."));

        // Enum names come from the object itself when the name is null, or from a named enum
        // property; an int property gives null.
        Assert.Equal(new[] { "Red", "Green" }, reflector.GetEnumNames(Unk(shade), null));
        Assert.Equal(new[] { "Red", "Green" }, reflector.GetEnumNames(unk, "Color"));
        Assert.Null(reflector.GetEnumNames(unk, "Level"));
    }

    [Fact]
    public void AssemblyIsCopiedUnlessUpToDateAndRemoved()
    {
        // A new folder per run, so files from other runs do not get in the way.
        string folder = Path.Combine(Path.GetTempPath(), "copy" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string source = Path.Combine(folder, "Lib.dll");
        string target = Path.Combine(folder, "out");
        Directory.CreateDirectory(target);
        File.WriteAllText(source, "one");
        string copied = null;
        // The ref overload reports where the copy was written.
        Assert.True(Vee2NetUtils.CopyAssemblyToDirectory(target, source, false, ref copied));
        Assert.Equal(Path.Combine(target, "Lib.dll"), copied);
        Assert.Equal("one", File.ReadAllText(copied));

        // Same time and length: up to date, not copied again.
        File.WriteAllText(source, "two");
        // With equal write times and equal lengths ("one" and "two" are both three bytes) the copy
        // counts as current and is kept.
        File.SetLastWriteTime(source, new DateTime(2020, 1, 1));
        File.SetLastWriteTime(copied, new DateTime(2020, 1, 1));
        Assert.True(Vee2NetUtils.CopyAssemblyToDirectory(target, source));
        Assert.Equal("one", File.ReadAllText(copied));
        // "three" is five bytes, so the length differs and the file is copied again.
        File.WriteAllText(source, "three");
        Assert.True(Vee2NetUtils.CopyAssemblyToDirectory(target, source));
        Assert.Equal("three", File.ReadAllText(copied));

        // A missing source gives false.
        Assert.False(Vee2NetUtils.CopyAssemblyToDirectory(target, Path.Combine(folder, "Missing.dll")));
        // Removal deletes the copy in the target folder and leaves the source alone.
        Vee2NetUtils.RemoveAssemblyFromDirectory(target, source);
        Assert.False(File.Exists(copied));
        Assert.True(File.Exists(source));
        Directory.Delete(folder, true);
    }
}
