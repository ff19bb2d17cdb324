/*
 * Tests IviComFinder against a temporary IVI root folder. The constructor notes whether
 * HKLM\Software\IVI existed and what IviStandardRootDir held, points that value at a new temporary
 * folder and writes a configuration store there; Dispose puts the key back as it was and deletes
 * the folder. WriteStore rewrites the whole store each time it is called, so a test can change the
 * module's ProgID or the session address after the finder is made.
 */
using System;
using System.Collections;
using System.IO;
using Microsoft.Win32;
using Xunit;

/// <summary>An interface named like a class-compliant API, for GetClsCompInterfaceFromType.</summary>
public interface IVeeScope { }

/// <summary>A driver class that implements <see cref="IVeeScope"/>.</summary>
public class ScopeDriver : IVeeScope { }

/// <summary>
/// The IVI-COM driver finder, against a configuration store in a temporary IVI root folder that
/// HKLM\Software\IVI\IviStandardRootDir names for the time of each test.
/// </summary>
public class IviComFinderTests : IDisposable
{
    const string IviKey = @"Software\IVI";
    /// <summary>
    /// The Guid suffix gives each test instance its own folder, so one test's store never meets
    /// another's.
    /// </summary>
    readonly string m_root = Path.Combine(Path.GetTempPath(), "ivi-" + Guid.NewGuid().ToString("N"));
    readonly bool m_hadKey;
    readonly object m_oldRoot;

    public IviComFinderTests()
    {
        using (RegistryKey old = Registry.LocalMachine.OpenSubKey(IviKey))
        {
            // m_hadKey and m_oldRoot let Dispose undo exactly what the constructor changes: it
            // deletes the whole key when none existed, else restores the old value or removes it
            // when there was none.
            m_hadKey = old != null;
            m_oldRoot = old == null ? null : old.GetValue("IviStandardRootDir");
        }
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(IviKey))
        {
            key.SetValue("IviStandardRootDir", m_root);
        }
        // Each test starts from a store whose module has an empty ProgID and whose session MyDmm
        // is at GPIB0::22::INSTR.
        WriteStore("", "GPIB0::22::INSTR");
    }

    public void Dispose()
    {
        if (!m_hadKey)
        {
            // The false argument means no exception when the key is already gone, as after
            // ConstructorWithoutIviKeyThrows.
            Registry.LocalMachine.DeleteSubKeyTree(IviKey, false);
        }
        else
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(IviKey))
            {
                if (m_oldRoot == null) key.DeleteValue("IviStandardRootDir", false);
                else key.SetValue("IviStandardRootDir", m_oldRoot);
            }
        }
        // Recursive, so the Data folder and the store file go with it.
        Directory.Delete(m_root, true);
    }

    void WriteStore(string progId, string address)
    {
        Directory.CreateDirectory(Path.Combine(m_root, "Data"));
        // The store always holds module Dmm and two sessions: MyDmm with an IOResourceDescriptor
        // and Bare without one.
        File.WriteAllText(Path.Combine(m_root, "Data", "IviConfigurationStore.xml"),
            "<IviConfigurationStore>" +
            "<SoftwareModule Name='Dmm' Prefix='AgDmm' ProgID='" + progId + "' SupportedInstrumentModels='34401A, 34410A'/>" +
            "<DriverSession Name='MyDmm' SoftwareModule='Dmm' IOResourceDescriptor='" + address + "'/>" +
            "<DriverSession Name='Bare' SoftwareModule='Dmm'/>" +
            "</IviConfigurationStore>");
    }

    [Fact]
    public void FindsDriversAndSessionAddress()
    {
        IviComFinder finder = new IviComFinder();
        // A module without a ProgID is no IVI-COM driver: nothing is listed, so no prefix is found.
        Assert.Equal("", finder.FindAllAndPrefixForInstrument("Agilent 34401A"));
        Assert.Empty(finder.DriverPrefixes);
        Assert.Equal("GPIB0::22::INSTR", finder.GetIOResourceDescriptor("MyDmm - Session Name"));
    }

    [Fact]
    public void ConstructorWithoutIviKeyThrows()
    {
        Registry.LocalMachine.DeleteSubKeyTree(IviKey, false);
        Assert.Throws<ApplicationException>(() => new IviComFinder());
    }

    [Fact]
    public void SessionAddressIsReadFreshByNameOrListName()
    {
        IviComFinder finder = new IviComFinder();
        Assert.Equal("GPIB0::22::INSTR", finder.GetIOResourceDescriptor("MyDmm"));
        Assert.Null(finder.GetIOResourceDescriptor("Unknown - Session Name"));
        Assert.Null(finder.GetIOResourceDescriptor("Bare"));   // a session without a hardware asset
        // The finder was made before this rewrite, so the new address is only returned if the
        // store is read again on each lookup.
        WriteStore("", "TCPIP0::dmm::INSTR");
        Assert.Equal("TCPIP0::dmm::INSTR", finder.GetIOResourceDescriptor("MyDmm - Session Name"));
    }

    [Fact]
    public void FindAllReturnsNullForNoNameAndAsksComForProgIds()
    {
        IviComFinder finder = new IviComFinder();
        Assert.Null(finder.FindAllAndPrefixForInstrument(""));
        // A module's ProgID is looked up as a COM class, which Mono cannot do (no COM activation).
        WriteStore("AgDmm.AgDmm", "GPIB0::22::INSTR");
        Assert.Throws<NotImplementedException>(() => finder.FindAllAndPrefixForInstrument("34401A"));
    }

    [Fact]
    public void PrefixForEmptyInstrumentNameThrows()
    {
        Assert.Throws<ArgumentNullException>(() => new IviComFinder().IviComDriverPrefixForInstrument(""));
    }

    [Fact]
    public void ClsCompInterfaceIsNamedWithoutVee()
    {
        IviComFinder finder = new IviComFinder();
        ArrayList apis = new ArrayList { "VeeDmm", "VeeScope" };
        // ScopeDriver implements IVeeScope, which matches the listed VeeScope, and Scope is that
        // name without Vee; the test class implements only IDisposable, so nothing matches and the
        // result is null.
        Assert.Equal("Scope", finder.GetClsCompInterfaceFromType(apis, typeof(ScopeDriver).AssemblyQualifiedName));
        Assert.Null(finder.GetClsCompInterfaceFromType(apis, typeof(IviComFinderTests).AssemblyQualifiedName));
    }
}
