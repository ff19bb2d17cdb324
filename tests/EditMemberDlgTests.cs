/*
 * Drives the edit-member dialog through Vee2Net.ShowDotNetEditMemberDlg against the EditFixtures
 * members and checks the code lines and terminal lists it hands back through ref arguments. Each
 * test arms DialogDriver.Drive before calling, because the call returns only after the dialog has
 * closed, and the timer's action is what fills the property grid and clicks the buttons. Result
 * collects the outputs, and Terminals flattens the four parallel terminal lists into one string so
 * that a whole list can be compared in one assert.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Agilent.Vee.Vee2NetInterop;
using Xunit;
using static DialogDriver;

namespace EditFixtures
{
    /// <summary>
    /// Fixture members, one for each signature form the tests pass as memberInfoStr: a constructor,
    /// a static method, out and ref parameters, a property, an indexer, optional parameters, an
    /// Image parameter and a sub-object.
    /// </summary>
    public class Calc
    {
        public Calc(string name, int size) { }
        public static int Add(int a, int b) { return a + b; }
        public bool TryParse(string s, out double value, ref int[] counts) { value = 0; return true; }
        public int Count { get { return 0; } set { } }
        public string this[int index] { get { return null; } }
        public void Enable(bool on, bool fast = true) { }
        public void Show(Image picture, string title = "T") { }
        public Driver Sub { get { return null; } }
    }

    /// <summary>
    /// Reached through Calc.Sub with prefix "Sub."; in the expected code ResourceName takes the
    /// address string as a constant, IdQuery becomes asVariantBool(1) and Reset becomes
    /// asVariantBool(0).
    /// </summary>
    public class Driver
    {
        public void Initialize(string ResourceName, bool IdQuery, bool Reset, string OptionString) { }
    }
}

public class EditMemberDlgTests
{
    class Result
    {
        /// <summary>
        /// Names goes in as the terminal names given and comes back as those the call returns,
        /// since it is passed by ref.
        /// </summary>
        public bool Ok, Nop;
        public ArrayList Code, Names, Dirs, Types, Shapes;
        /// <summary>
        /// Expects Names, Dirs, Types and Shapes to have the same length; each terminal becomes
        /// "name dir type shape; ", for example "b In Int32 Scalar; ".
        /// </summary>
        public string Terminals()
        {
            string s = "";
            for (int i = 0; i < Names.Count; i++)
                s += Names[i] + " " + Dirs[i] + " " + Types[i] + " " + Shapes[i] + "; ";
            return s;
        }
    }

    /// <summary>
    /// values holds name/value pairs for the property grid, and button holds comma-separated
    /// captions clicked in order, for example "Help,Cancel".
    /// </summary>
    static Result Show(Vee2Net vee2Net, string memberInfoStr, string button, string[] values = null, ArrayList paramStrList = null, ArrayList terminalNames = null, string prefix = "", string addrString = null, bool isSet = false, bool isStatic = false)
    {
        Drive<DotNetEditMemberDlg>(dialog =>
        {
            // Steps by two over the pairs, so values must have an even length.
            for (int i = 0; values != null && i < values.Length; i += 2)
                ((PropertyTable)Find<PropertyGrid>(dialog).SelectedObject)[values[i]] = values[i + 1];
            foreach (string text in button.Split(','))
                Find<Button>(dialog, text).PerformClick();
        });
        Result r = new Result();
        r.Names = terminalNames;
        // r.Names is passed in as terminalNames, so a caller can reopen the dialog with names it
        // got back earlier.
        r.Ok = vee2Net.ShowDotNetEditMemberDlg(typeof(EditFixtures.Calc).AssemblyQualifiedName, null, memberInfoStr, paramStrList, prefix, addrString, true, false, isSet, isStatic,
            ref r.Nop, ref r.Code, ref r.Names, ref r.Dirs, ref r.Types, ref r.Shapes, null);
        return r;
    }

    [Fact]
    public void StaticMethodWithOneConstantAndOneTerminal()
    {
        // Setting a to 3 makes it a constant, so only b stays an input terminal, and the return
        // value becomes the Result output.
        Result r = Show(NewVee2Net(), "Int32 Add(Int32, Int32)", "OK", new[] { "a", "3" }, isStatic: true);
        Assert.True(r.Ok);
        Assert.False(r.Nop);
        Assert.Equal(new[] { "Result = EditFixtures.Calc.Add(3, b);" }, r.Code.ToArray());
        Assert.Equal("b In Int32 Scalar; Result Out Int32 Scalar; ", r.Terminals());
    }

    [Fact]
    public void ChangedParameterCanBeResetToItsStartingValue()
    {
        Drive<DotNetEditMemberDlg>(dialog =>
        {
            PropertyTable table = (PropertyTable)Find<PropertyGrid>(dialog).SelectedObject;
            PropertyDescriptorCollection specs = TypeDescriptor.GetProperties(table);
            table["a"] = "3";
            // Only a parameter whose value has changed can be reset; b was never touched.
            Assert.True(specs["a"].CanResetValue(table));
            Assert.False(specs["b"].CanResetValue(table));
            specs["a"].ResetValue(table);
            Find<Button>(dialog, "OK").PerformClick();
        });
        bool nop = false;
        ArrayList code = null, names = null, dirs = null, types = null, shapes = null;
        Assert.True(NewVee2Net().ShowDotNetEditMemberDlg(typeof(EditFixtures.Calc).AssemblyQualifiedName, null, "Int32 Add(Int32, Int32)", null, "", null, false, false, false, true,
            ref nop, ref code, ref names, ref dirs, ref types, ref shapes, null));
        // An assert that fails inside the dialog action is caught by Drive and kept in Failure
        // rather than thrown, so it is checked here after the dialog has closed.
        Assert.Null(Failure);
        Assert.Equal(new[] { "Result = EditFixtures.Calc.Add(a, b);" }, code.ToArray());
    }

    [Theory]
    [InlineData("Boolean TryParse(System.String, Double ByRef, Int32[] ByRef)", "", false, "Result = instance.TryParse(s, value, counts);")]
    [InlineData("Int32 Count", "", true, "instance.Count = Count;")]
    [InlineData("System.String Item [Int32]", "", false, "Result = instance.Item(index);")]
    [InlineData("Void .ctor(System.String, Int32)", "", false, "Result = CreateInstance(\"Vee2Net.Tests\", \"EditFixtures.Calc\", name, size);")]
    [InlineData("Void Initialize(System.String, Boolean, Boolean, System.String)", "Sub.", false, "instance.Sub.Initialize(\"GPIB0::22::INSTR\", asVariantBool(1), asVariantBool(0), OptionString);")]
    public void CodeLineForms(string memberInfoStr, string prefix, bool isSet, string expected)
    {
        // The address string is given only to the row with a prefix; the other rows pass null.
        Result r = Show(NewVee2Net(), memberInfoStr, "OK", prefix: prefix, addrString: prefix.Length > 0 ? "GPIB0::22::INSTR" : null, isSet: isSet);
        Assert.Equal(new[] { expected }, r.Code.ToArray());
    }

    [Fact]
    public void TerminalsOfObjectOutParametersAndResult()
    {
        // Inputs are listed before outputs: the ref parameter counts appears on both sides, the
        // out parameter value only as an output, and instance comes first as the object input.
        Result r = Show(NewVee2Net(), "Boolean TryParse(System.String, Double ByRef, Int32[] ByRef)", "OK");
        Assert.Equal("instance In EditFixtures.Calc Scalar; s In Text Scalar; counts In Int32 Array; "
            + "value Out Real64 Scalar; counts Out Int32 Array; Result Out System.Boolean Scalar; ", r.Terminals());
        // The object of a driver's sub-object member is still the driver; a constructor has none.
        r = Show(NewVee2Net(), "Void Initialize(System.String, Boolean, Boolean, System.String)", "OK", prefix: "Sub.", addrString: "x");
        Assert.Equal("instance In EditFixtures.Calc Scalar; OptionString In Text Scalar; ", r.Terminals());
        // A constructor has no instance input; once name is set to a constant, size is the only
        // input left.
        r = Show(NewVee2Net(), "Void .ctor(System.String, Int32)", "OK", new[] { "name", "\"w\"" });
        Assert.Equal("size In Int32 Scalar; Result Out EditFixtures.Calc Scalar; ", r.Terminals());
    }

    [Fact]
    public void VariantSupportLineOnlyForBoolTerminals()
    {
        // A Boolean terminal gets a conversion line ahead of the call, while the unset optional
        // fast appears as the constant asVariantBool(1).
        Result r = Show(NewVee2Net(), "Void Enable(Boolean, Boolean)", "OK");
        Assert.Equal(new[] { "on = asVariantBool(on);", "instance.Enable(on, asVariantBool(1));" }, r.Code.ToArray());
        // With on set to a constant and fast to a terminal, the conversion line moves to fast.
        r = Show(NewVee2Net(), "Void Enable(Boolean, Boolean)", "OK", new[] { "on", "asVariantBool(0)", "fast", "fast" });
        Assert.Equal(new[] { "fast = asVariantBool(fast);", "instance.Enable(asVariantBool(0), fast);" }, r.Code.ToArray());
    }

    [Fact]
    public void ReopenedWithItsParamStrListAndTerminalNames()
    {
        // The same Vee2Net is reused, so the reopened dialog runs on the same host as the first
        // one.
        Vee2Net vee2Net = NewVee2Net();
        Result first = Show(vee2Net, "Int32 Add(Int32, Int32)", "OK", new[] { "a", "3", "b", "x" }, isStatic: true);
        // Reopening with the first run's parameter strings and terminal names must give the same
        // code and the same terminals.
        Result again = Show(vee2Net, "Int32 Add(Int32, Int32)", "OK", null, new ArrayList(new[] { "3", "x" }), first.Names, isStatic: true);
        Assert.Equal(first.Code.ToArray(), again.Code.ToArray());
        Assert.Equal(first.Terminals(), again.Terminals());
        // An image keeps its file name, which goes into the code as a constant.
        Result image = Show(vee2Net, "Void Show(System.Drawing.Image, System.String)", "OK", null, new ArrayList(new[] { "\"C:\\\\p\\\\a.png\"", "t" }));
        Assert.Equal(new[] { "instance.Show(\"C:\\\\p\\\\a.png\", t);" }, image.Code.ToArray());
        Assert.Equal("instance In EditFixtures.Calc Scalar; t In Text Scalar; ", image.Terminals());
    }

    [Fact]
    public void NopHelpAndCancel()
    {
        Managed2Vee host = new Managed2Vee();
        Vee2Net vee2Net = NewVee2Net(host);
        // NOP still returns true but sets Nop and gives no code lines.
        Result nop = Show(vee2Net, "Int32 Add(Int32, Int32)", "NOP", isStatic: true);
        Assert.True(nop.Ok);
        Assert.True(nop.Nop);
        Assert.Empty(nop.Code);
        ArrayList kept = new ArrayList(new[] { "x" });
        // Cancel returns false, leaves Code null and hands back the very list that was passed in;
        // Help reaches the host as one ShowHelp call.
        Result cancel = Show(vee2Net, "Int32 Add(Int32, Int32)", "Help,Cancel", terminalNames: kept, isStatic: true);
        Assert.False(cancel.Ok);
        Assert.Null(cancel.Code);
        Assert.Same(kept, cancel.Names);
        Assert.Equal(new object[] { "ShowHelp", "net_operations_builder" }, (object[])Assert.Single(host.Calls));
    }
}
