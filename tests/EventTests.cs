/*
 * Tests Vee2NetEvent: AddToEvent connects a source object's events to named host user functions,
 * and every raised event reaches Managed2Vee.CallVeeUserFunction. Each recorded call holds the
 * name, the event name, idNPort, the argument values, their VARIANT type tags and the by-ref
 * flags, in that order.
 */
using System;
using System.Runtime.InteropServices;
using Agilent.Vee.Vee2NetInterop;
using Xunit;
using static DialogDriver;

public delegate void MovedHandler(int x, string name);

public class EventSource
{
    public event EventHandler Changed;
    public event MovedHandler Moved;
    public void RaiseChanged() { if (Changed != null) Changed(this, EventArgs.Empty); }
    public void RaiseMoved(int x, string name) { if (Moved != null) Moved(x, name); }
}

public delegate void AskHandler(out string answer);

public class AskingSource
{
    public event AskHandler Asked;
    public string Ask() { string answer = "unset"; if (Asked != null) Asked(out answer); return answer; }
}

/// <summary>
/// Has the same event name as EventSource but is a different type, so two source types get hooked
/// in one process.
/// </summary>
public class OtherEventSource
{
    public event MovedHandler Moved;
    public void RaiseMoved(int x, string name) { if (Moved != null) Moved(x, name); }
}

/// <summary>Events call back into the host through a bridge compiled in memory.</summary>
public class EventTests
{
    Managed2Vee m_host = new Managed2Vee();
    Vee2NetEvent m_events;

    public EventTests() { m_events = NewVee2Net(m_host).GetVee2NetEvent(); }

    /// <summary>
    /// Passes the source's Type as a GCHandle pointer together with the source's IUnknown; idNPort
    /// comes back unchanged as the third entry of each call.
    /// </summary>
    bool Add(object source, int idNPort, params string[] userFuncNames)
    {
        IntPtr type = GCHandle.ToIntPtr(GCHandle.Alloc(source.GetType()));
        return m_events.AddToEvent(type, Marshal.GetIUnknownForObject(source), new IntPtr(idNPort), userFuncNames);
    }

    object[] Call(int index) { return (object[])m_host.Calls[index]; }

    [Fact]
    public void AddToEvent_RaisedEventsReachTheHostUntilRemoved()
    {
        EventSource source = new EventSource();
        Assert.True(Add(source, 42, "uf_Changed", "uf_Moved"));
        source.RaiseMoved(3, "abc");
        source.RaiseChanged();
        Assert.Equal(2, m_host.Calls.Count);
        // Only the first four entries are compared; the type tags and by-ref flags are checked in
        // the next test.
        Assert.Equal(new object[] { "CallVeeUserFunction", "Moved", new IntPtr(42), new object[] { 3, "abc" } }, new ArraySegment<object>(Call(0), 0, 4));
        Assert.Equal("Changed", Call(1)[1]);
        Assert.True(m_events.RemoveFromEvent(Marshal.GetIUnknownForObject(source)));
        source.RaiseMoved(3, "abc");
        source.RaiseChanged();
        Assert.Equal(2, m_host.Calls.Count);
    }

    [Fact]
    public void EventArguments_SupportedTypesAsTheyAreOthersAsIUnknown()
    {
        EventSource source = new EventSource();
        // Names without the uf_ prefix hook their events as well.
        Add(source, 1, "Changed", "Moved");
        source.RaiseChanged();
        source.RaiseMoved(5, "s");
        object[] changedArgs = (object[])Call(0)[3];
        Assert.Same(source, changedArgs[0]);
        Assert.Same(EventArgs.Empty, changedArgs[1]);
        // Both object arguments go out as VT_UNKNOWN, while the int and the string keep VT_I4 and
        // VT_BSTR and are not by reference.
        Assert.Equal(new short[] { 13, 13 }, Call(0)[4]); // VT_UNKNOWN
        Assert.Equal(new short[] { 3, 8 }, Call(1)[4]); // VT_I4, VT_BSTR
        Assert.Equal(new int[] { 0, 0 }, Call(1)[5]);
    }

    [Fact]
    public void AddToEvent_UnmatchedNamesSkippedAndTwoSourceTypesInOneProcess()
    {
        EventSource first = new EventSource();
        OtherEventSource second = new OtherEventSource();
        Assert.True(Add(first, 1, "uf_Moved"));
        // A name that matches no event is skipped, and AddToEvent still returns true.
        Assert.True(Add(second, 2, "uf_NoSuchEvent", "uf_Moved"));
        first.RaiseMoved(1, "a");
        second.RaiseMoved(2, "b");
        Assert.Equal(new IntPtr(1), Call(0)[2]);
        Assert.Equal(new object[] { 2, "b" }, Call(1)[3]);
        Assert.Equal(new IntPtr(2), Call(1)[2]);
        Assert.True(m_events.RemoveFromEvent(Marshal.GetIUnknownForObject(second)));
        second.RaiseMoved(2, "b");
        Assert.Equal(2, m_host.Calls.Count);
        // A second removal of the same source returns false, and so does an add with a zero type
        // pointer.
        Assert.False(m_events.RemoveFromEvent(Marshal.GetIUnknownForObject(second)));
        Assert.False(m_events.AddToEvent(IntPtr.Zero, Marshal.GetIUnknownForObject(second), IntPtr.Zero, new string[0]));
    }

    [Fact]
    public void Bridge_CompilesForOutParametersBesideADynamicAssembly()
    {
        // Defines a dynamic assembly first, so the bridge has to be compiled while one is loaded.
        System.Reflection.Emit.AssemblyBuilder.DefineDynamicAssembly(new System.Reflection.AssemblyName("Dynamic"), System.Reflection.Emit.AssemblyBuilderAccess.Run);
        AskingSource source = new AskingSource();
        Assert.True(Add(source, 7, "uf_Asked"));
        // The out slot goes empty and by reference; the host wrote nothing back, so it reads null.
        Assert.Null(source.Ask());
        Assert.Equal(new object[] { null }, Call(0)[3]);
        // The out argument goes out as VT_EMPTY and flagged as by reference.
        Assert.Equal(new short[] { 0 }, Call(0)[4]);
        Assert.Equal(new int[] { 1 }, Call(0)[5]);
    }
}
