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

namespace BuildFixtures
{
    public enum Shade { Red = 2, Green = 5 }

    public interface IGauge { int Level { get; } }

    public class Gauge : IGauge
    {
        public Gauge() { }
        public Gauge(int level) { Level = level; }
        public int Level { get; set; }
        public string Label { get { return "gauge"; } }
        public int Broken { get { throw new InvalidOperationException(); } }
        public Shade Color { get; set; }
        public double Scale = 1.5;
        public const int Max = 10;
        public static int Count;
        public event EventHandler Changed;
        public int Set(bool on, ref int level, out string label) { label = "x"; return 0; }
        public static int Twice(int x) { return 2 * x; }
        public void Raise() { Changed(this, EventArgs.Empty); }
    }

    public class Knob : Control { }

    public class Dial
    {
        public int Level { get; set; }
        public IGauge Partner { get; set; }
    }
}

public class BuildJobsTests
{
    static readonly string TestDll = typeof(BuildJobsTests).Assembly.Location;

    static Vee2Net NewVee2Net()
    {
        return new Vee2Net(new Managed2Vee(), typeof(Managed2Vee).Assembly.Location);
    }

    static IntPtr Unk(object o) { return Marshal.GetIUnknownForObject(o); }
    static IntPtr Handle(object o) { return GCHandle.ToIntPtr(GCHandle.Alloc(o)); }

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
        Vee2Net vee2Net = NewVee2Net();
        Assert.Null(vee2Net.GetImages());
        Assert.Null(vee2Net.GetToolBarImages());

        vee2Net.RawImages = new ArrayList { Png(16, Color.Red, Color.Red), Png(16, Color.Blue, Color.Blue) };
        vee2Net.RawToolBarImages = new ArrayList { Png(16, Color.Green, Color.Yellow) };
        ImageList images = vee2Net.GetImages();
        Assert.Equal(2, images.Images.Count);
        Assert.Same(images, vee2Net.GetImages());

        // The toolbar background, sampled at (1, 1), turns transparent; other colours stay.
        Bitmap tool = (Bitmap)vee2Net.GetToolBarImages().Images[0];
        Assert.Equal(0, tool.GetPixel(5, 5).A);
        Assert.Equal(255, tool.GetPixel(0, 0).A);

        vee2Net.RawImages = new ArrayList { Png(16, Color.Red, Color.Red) };
        Assert.NotSame(images, vee2Net.GetImages());
        Assert.Single(vee2Net.GetImages().Images);
    }

    [Fact]
    public void TypesAreLoadedAndNamed()
    {
        Vee2Net vee2Net = NewVee2Net();
        string assemblyName = typeof(BuildFixtures.Gauge).Assembly.GetName().Name;
        IntPtr typeUnk = vee2Net.LoadType("buildfixtures.gauge", new ArrayList { "mscorlib", assemblyName });
        Assert.Same(typeof(BuildFixtures.Gauge), Marshal.GetObjectForIUnknown(typeUnk));
        Assert.Throws<TypeLoadException>(() => vee2Net.LoadType("BuildFixtures.Gauge", new ArrayList()));

        Assert.Same(typeof(int), Marshal.GetObjectForIUnknown(vee2Net.GetIUnknownFromType(Handle(typeof(int)))));
        Assert.Equal(typeof(int).AssemblyQualifiedName, vee2Net.GetAssemblyQualifiedName("system.int32"));
        Assert.Null(vee2Net.GetAssemblyQualifiedName("No.Such.Type"));
        Assert.Equal(typeof(BuildFixtures.Gauge).AssemblyQualifiedName, vee2Net.GetAssemblyQualifiedNameFromIUnknown(Unk(new BuildFixtures.Gauge())));
        Assert.Null(vee2Net.GetAssemblyQualifiedNameFromIUnknown(IntPtr.Zero));
    }

    [Fact]
    public void ControlsAreHostedInAContainer()
    {
        Vee2Net vee2Net = NewVee2Net();
        IntPtr container = vee2Net.CreateContainerControl();
        Panel panel = (Panel)Marshal.GetObjectForIUnknown(container);
        panel.Size = new Size(120, 80);
        BuildFixtures.Knob knob = new BuildFixtures.Knob();
        IntPtr control = Unk(knob);

        Assert.True(vee2Net.AddControlToContainer(container, control));
        Assert.Same(panel, knob.Parent);
        Assert.True(knob.Site.DesignMode);
        vee2Net.SetControlDesignMode(false);
        Assert.False(knob.Site.DesignMode);

        vee2Net.UpdateControlExtent(container, control);
        Assert.Equal(new Size(120, 80), vee2Net.GetControlExtent(control));

        // A form can't be a child control: Add throws, the site stays unset.
        Form form = new Form();
        Assert.False(vee2Net.AddControlToContainer(container, Unk(form)));
        Assert.Null(form.Site);

        Assert.True(vee2Net.RemoveControlFromContainer(container, control));
        Assert.Empty(panel.Controls);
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
        BuildFixtures.Dial dial = new BuildFixtures.Dial();
        PropertyGrid grid = null;
        string caution = null;
        OnTimer(delegate
        {
            grid = (PropertyGrid)Application.OpenForms[Application.OpenForms.Count - 1].Controls[0];
            grid.SelectedGridItem = FindItem(grid.SelectedGridItem, "Level");
            // A property that can't round-trip through a string or bytes brings up the caution.
            OnTimer(delegate
            {
                Form box = Application.OpenForms[Application.OpenForms.Count - 1];
                caution = box.Text;
                box.Close();
            });
            grid.SelectedGridItem = FindItem(grid.SelectedGridItem, "Partner");
            // The grid raises this when the user changes a value.
            vee2Net.PropGrid_PropertyValueChanged(grid, null);
            ((Button)grid.Parent.Controls[1].Controls[0]).PerformClick();
        });
        Assert.True(vee2Net.ShowPropertyDialog(Unk(dial), "dial1"));
        Assert.Same(dial, grid.SelectedObject);
        Assert.Equal("dial1 Properties", grid.Parent.Text);
        Assert.Equal("VEE Caution", caution);

        // Nothing edited in the next showing: false.
        OnTimer(delegate { ((Button)grid.Parent.Controls[1].Controls[0]).PerformClick(); });
        Assert.False(vee2Net.ShowPropertyDialog(Unk(dial), "dial1"));
    }

    static void OnTimer(Action action)
    {
        Timer timer = new Timer { Interval = 300 };
        timer.Tick += delegate { timer.Stop(); action(); };
        timer.Start();
    }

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
        BuildFixtures.Gauge gauge = new BuildFixtures.Gauge();
        IntPtr window;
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
        IntPtr gauge = Unk(new BuildFixtures.Gauge());
        Assert.True(vee2Net.CastComObjToDotNetObj(gauge, Handle(typeof(BuildFixtures.IGauge))));
    }

    [Fact]
    public void AssembliesAreRead()
    {
        AssemblyReflector reflector = NewVee2Net().GetAssemblyReflector();
        ManagedAssemblyInfo basic = reflector.QueryBasicAssemblyInfoFromFile(TestDll);
        Assert.Equal(TestDll, basic.FileName);
        Assert.Equal("Vee2Net.Tests", basic.Name);
        Assert.Null(reflector.QueryBasicAssemblyInfoFromFile(Path.Combine(Path.GetTempPath(), "none.dll")));

        // Files named Vee2Net* (this one too) are left out of a folder's list.
        ArrayList folder = reflector.QueryBasicAssemblyInfosFromDirectory(Path.GetDirectoryName(TestDll));
        Assert.Contains(folder.Cast<ManagedAssemblyInfo>(), i => i.Name == "Managed2Vee");
        Assert.DoesNotContain(folder.Cast<ManagedAssemblyInfo>(), i => i.Name.StartsWith("Vee2Net"));

        string displayName = typeof(BuildJobsTests).Assembly.FullName;
        ManagedAssemblyInfo[] references = reflector.QueryBasicReferencedAssemblyInfos(displayName, false);
        ManagedAssemblyInfo[] iviReferences = reflector.QueryBasicReferencedAssemblyInfos(displayName, true);
        Assert.Contains(references, i => i.Name == "Vee2Net");
        Assert.Equal(references.Length + 1, iviReferences.Length);
        Assert.Equal(typeof(Ivi.SessionFactory.Interop.IviSessionFactoryClass).Assembly.GetName().Name, iviReferences[references.Length].Name);
        Assert.Null(reflector.QueryBasicReferencedAssemblyInfos("No.Such.Assembly", false));

        reflector.LoadAssembly(displayName, TestDll);
        ManagedAssemblyInfo advanced = reflector.QueryAdvancedAssemblyInfo(displayName, TestDll);
        Assert.Contains("BuildFixtures", advanced.Namespaces.Cast<string>());
        Assert.Equal(TypeKind.Enum, Info(advanced, "BuildFixtures.Shade").TypeKind);
        Assert.Equal(TypeKind.Interface, Info(advanced, "BuildFixtures.IGauge").TypeKind);
        ManagedTypeInfo gauge = Info(advanced, "BuildFixtures.Gauge");
        Assert.Equal(TypeKind.Class, gauge.TypeKind);
        Assert.Same(typeof(BuildFixtures.Gauge), GCHandle.FromIntPtr(gauge.Type).Target);
        Assert.False(gauge.ClassInfo.IsControl);
        Assert.Equal(new[] { "Changed" }, gauge.ClassInfo.EventNames);
        Assert.True(Info(advanced, "BuildFixtures.Knob").ClassInfo.IsControl);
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
}
