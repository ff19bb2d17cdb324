/*
 * Tests call Vee2Net's value-passing entry points the way a native caller would. Arguments and
 * results travel in unmanaged VARIANT buffers built with Marshal, objects go as IUnknown pointers,
 * and the host records help requests. ValuesSample supplies a constructor, property, field,
 * indexer, ref parameter, DateTime result and static method to reach by name. xUnit makes a new
 * instance per test and disposes it, so each test's buffers are freed at its end.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using Agilent.Vee.Vee2NetInterop;
using Xunit;
using static DialogDriver;

public class ValuesSample
{
    public int Count;
    public ValuesSample() { }
    public ValuesSample(int count, string name) { Count = count; Name = name; }
    public string Name { get; set; }
    public int Add(int a, int b) { return a + b; }
    public void Twice(ref int x) { x *= 2; }
    public int this[int i] { get { return i * 10; } }
    public DateTime When() { return new DateTime(2020, 1, 2, 3, 4, 5); }
    public static string Hello(string s) { return "hi " + s; }
}

/// <summary>Help, CreateInstance, InvokeMember and ConvertToClrType with native VARIANTs.</summary>
public class ValuesTests : IDisposable
{
    Managed2Vee m_host = new Managed2Vee();
    Vee2Net m_vee2Net;
    /// <summary>
    /// Each AllocHGlobal block a test makes, freed together in Dispose.
    /// </summary>
    ArrayList m_free = new ArrayList();

    public ValuesTests() { m_vee2Net = NewVee2Net(m_host); }

    public void Dispose()
    {
        foreach (IntPtr p in m_free) Marshal.FreeHGlobal(p);
    }

    IntPtr Variant(object value)
    {
        // 24 bytes holds a VARIANT on 64-bit, where it is larger than on 32-bit, so one size
        // serves both.
        IntPtr p = Marshal.AllocHGlobal(24);
        m_free.Add(p);
        // A null value gives an empty VARIANT, used as a blank slot for results.
        Marshal.GetNativeVariantForObject(value, p);
        return p;
    }

    static IntPtr Unk(object o) { return Marshal.GetIUnknownForObject(o); }

    /// <summary>
    /// Turns each argument into a VARIANT, passes the target as IUnknown, and reads the return
    /// VARIANT back. The counts are vars.Length in-arguments and zero output slots. wFlags is ref
    /// because the call can rewrite it, as the Item test shows.
    /// </summary>
    object Invoke(object target, ref short wFlags, string name, params object[] args)
    {
        IntPtr[] vars = Array.ConvertAll(args, Variant);
        IntPtr ret = Variant(null);
        string returnTypeName = null;
        m_vee2Net.InvokeMember(IntPtr.Zero, null, Unk(target), IntPtr.Zero, ref wFlags, name, vars, vars.Length, 0, ret, ref returnTypeName);
        return Marshal.GetObjectForNativeVariant(ret);
    }

    /// <summary>
    /// wFlags values used: 1 for a method call, 2 for a get and 4 for a set, the COM
    /// DISPATCH_METHOD, DISPATCH_PROPERTYGET and DISPATCH_PROPERTYPUT values.
    /// </summary>
    object Invoke(object target, short wFlags, string name, params object[] args) { return Invoke(target, ref wFlags, name, args); }

    object Convert(Type type, object hostValue)
    {
        // The target type goes as IUnknown and the value as a VARIANT; the converted object comes
        // back as an IUnknown.
        return Marshal.GetObjectForIUnknown(m_vee2Net.ConvertToClrType(Unk(type), Variant(hostValue), true));
    }

    [Fact]
    public void ShowHelp_BothOverloadsReachTheHost()
    {
        m_vee2Net.ShowHelp("topic");
        m_vee2Net.ShowHelp(new IntPtr(7), "asm", "Method", "Ns", "Cls", "Run");
        Assert.Equal(new object[] { "ShowHelp", "topic" }, (object[])m_host.Calls[0]);
        Assert.Equal(new object[] { "ShowHelp", new IntPtr(7), "asm", "Method", "Ns", "Cls", "Run" }, (object[])m_host.Calls[1]);
    }

    [Fact]
    public void CreateInstance_FromVariantArgumentsUsesOnlyTheInArgs()
    {
        IntPtr[] args = { Variant(3), Variant("a"), Variant("ignored") };
        // Three VARIANTs but a count of 2: only the first two become constructor arguments,
        // matching ValuesSample(int, string), and "valuessample" still finds the type.
        IntPtr unk = m_vee2Net.CreateInstance(typeof(ValuesSample).Assembly.FullName, "valuessample", args, 2);
        ValuesSample made = (ValuesSample)Marshal.GetObjectForIUnknown(unk);
        Assert.Equal(3, made.Count);
        Assert.Equal("a", made.Name);
    }

    [Fact]
    public void InvokeMember_MethodReturnGoesIntoTheReturnVariant()
    {
        // "add" in lower case still finds Add; 2 + 3 comes back as 5.
        Assert.Equal(5, Invoke(new ValuesSample(), 1, "add", 2, 3));
    }

    [Fact]
    public void InvokeMember_PropertyAndFieldSetThenGet()
    {
        ValuesSample s = new ValuesSample();
        // Set (4) works on both a property and a field, and the name is matched in any case.
        Invoke(s, 4, "Name", "b");
        Invoke(s, 4, "count", 9);
        Assert.Equal("b", s.Name);
        Assert.Equal("b", Invoke(s, 2, "name"));
        Assert.Equal(9, Invoke(s, 2, "Count"));
    }

    [Fact]
    public void InvokeMember_ItemCallIsServedAsIndexedGet()
    {
        short wFlags = 1;
        // "Item" called as a method is served as the indexer get: 7 gives 7 * 10 = 70, and wFlags
        // comes back as 2.
        Assert.Equal(70, Invoke(new ValuesSample(), ref wFlags, "Item", 7));
        Assert.Equal(2, wFlags);
    }

    [Fact]
    public void InvokeMember_ByRefArgumentWrittenIntoItsOutputSlot()
    {
        // The native int that the by-ref VARIANT points at, holding 21.
        IntPtr cell = Marshal.AllocHGlobal(8);
        m_free.Add(cell);
        Marshal.WriteInt32(cell, 21);
        IntPtr byRef = Variant(null);
        Marshal.WriteInt16(byRef, 0x4003); // VT_BYREF | VT_I4
        // The VARIANT's data field starts at offset 8, after vt and three reserved words.
        Marshal.WriteIntPtr(byRef, 8, cell);
        IntPtr outSlot = Variant(null);
        IntPtr ret = Variant(null);
        short wFlags = 1;
        string returnTypeName = null;
        // One in-argument and one output slot: the doubled value, 42, is expected in outSlot.
        m_vee2Net.InvokeMember(IntPtr.Zero, null, Unk(new ValuesSample()), IntPtr.Zero, ref wFlags, "Twice", new IntPtr[] { byRef, outSlot }, 1, 1, ret, ref returnTypeName);
        Assert.Equal(42, Marshal.GetObjectForNativeVariant(outSlot));
        Assert.Null(Marshal.GetObjectForNativeVariant(ret)); // a void method leaves the return VARIANT empty
    }

    [Fact]
    public void InvokeMember_DateTimeGoesOutAsHostSecondsAndComesBack()
    {
        // A DateTime result leaves as a double count of host seconds, and converting it back
        // yields the same DateTime.
        object seconds = Invoke(new ValuesSample(), 1, "When");
        Assert.IsType<double>(seconds);
        Assert.Equal(new ValuesSample().When(), Convert(typeof(DateTime), seconds));
    }

    [Fact]
    public void InvokeStaticMember_OnATypeFromIUnknown()
    {
        IntPtr ret = Variant(null);
        short wFlags = 1;
        string returnTypeName = null;
        // The type itself is passed as IUnknown, so no instance is needed for a static call.
        m_vee2Net.InvokeStaticMember(Unk(typeof(ValuesSample)), ref wFlags, "Hello", new IntPtr[] { Variant("x") }, 1, 0, ret, ref returnTypeName);
        Assert.Equal("hi x", Marshal.GetObjectForNativeVariant(ret));
    }

    [Fact]
    public void InvokeMember_UnknownNameRaisesMissingMember()
    {
        // Covers a method call with no arguments, one with an argument, and a get.
        Assert.ThrowsAny<MissingMemberException>(() => Invoke(new ValuesSample(), 1, "Nope"));
        Assert.ThrowsAny<MissingMemberException>(() => Invoke(new ValuesSample(), 1, "Nope", 1));
        Assert.ThrowsAny<MissingMemberException>(() => Invoke(new ValuesSample(), 2, "Nope"));
    }

    [Fact]
    public void ConvertToClrType_Scalar()
    {
        Assert.Equal(42, Convert(typeof(int), "42"));
    }

    [Fact]
    public void ConvertToClrType_EnumByNameAndByNumber()
    {
        Assert.Equal(DayOfWeek.Friday, Convert(typeof(DayOfWeek), "Friday"));
        // Converts both by name and by the underlying number, 5 being Friday's value in DayOfWeek.
        Assert.Equal(DayOfWeek.Friday, Convert(typeof(DayOfWeek), 5));
    }

    [Fact]
    public void ConvertToClrType_TwoDimensionalArrayKeepsItsShape()
    {
        // The element type is int and the value a 2x3 double array, so the result is int[2,3] in
        // the same row order: [1,0] is 4 and [0,2] is 3.
        int[,] result = (int[,])Convert(typeof(int), new double[,] { { 1, 2, 3 }, { 4, 5, 6 } });
        Assert.Equal(new[] { 2, 3 }, new[] { result.GetLength(0), result.GetLength(1) });
        Assert.Equal(4, result[1, 0]);
        Assert.Equal(3, result[0, 2]);
    }

    [Fact]
    public void ConvertToClrType_HostTimeToDateTime()
    {
        // 172801 seconds gives one second past DateTime.MinValue, so host second 172800, two days,
        // falls on MinValue; adding 86400 moves a day on. Arrays convert element by element.
        Assert.Equal(new DateTime(1, 1, 1, 0, 0, 1), Convert(typeof(DateTime), 172801.0));
        DateTime[] times = (DateTime[])Convert(typeof(DateTime), new double[] { 172800.0 + 86400.0 });
        Assert.Equal(new DateTime(1, 1, 2), times[0]);
    }

    [Fact]
    public void IsConvertToClrTypeSupported_ScalarsYesArraysAndPointersNo()
    {
        // The flag tells whether the IUnknown is a Type (true) or an instance whose type is
        // checked (false).
        Assert.True(m_vee2Net.IsConvertToClrTypeSupported(Unk(typeof(DayOfWeek)), true));
        Assert.True(m_vee2Net.IsConvertToClrTypeSupported(Unk("an instance"), false));
        // Arrays, IntPtr and plain classes are reported as not convertible.
        Assert.False(m_vee2Net.IsConvertToClrTypeSupported(Unk(typeof(int[])), true));
        Assert.False(m_vee2Net.IsConvertToClrTypeSupported(Unk(typeof(IntPtr)), true));
        Assert.False(m_vee2Net.IsConvertToClrTypeSupported(Unk(new ValuesSample()), false));
    }
}
