/*
 * Finds IVI-COM instrument drivers in the IVI configuration store and picks a driver entry for an
 * instrument name. FindAllAndPrefixForInstrument reloads the master store. It fills a sorted list
 * with each software module whose ProgID maps to a COM class registered in the IVI driver
 * category, plus each driver session of a listed module. IviComDriverPrefixForInstrument and
 * DriverPrefixes read that list, so FindAllAndPrefixForInstrument must run first.
 * GetIOResourceDescriptor reads the store on its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Win32;

using Ivi.ConfigServer.Interop;
using Ivi.SessionFactory.Interop;

/// <summary>
/// P/Invoke entry points in veerun80.dll; string arguments marshal as ANSI and bool results as
/// 4-byte Win32 BOOL values.
/// </summary>
public class Vee2NetNativeMethod
{
    [DllImport("veerun80.dll", CharSet = CharSet.Ansi)]
    public static extern bool veeUse80DataTypes();

    [DllImport("veerun80.dll", CharSet = CharSet.Ansi)]
    public static extern bool isQuoteStrLegal(string str);
}


/// <summary>
/// Holds one driver's prefix, ProgID and comma-separated supported-model list, fixed at
/// construction.
/// </summary>
public class IviComInfo
{
	public IviComInfo(string prefix, string progId, string supportedModels)
	{
		m_prefix = prefix;
		m_progId = progId;
		m_supportedModels = supportedModels;
	}
	
	public string Prefix
	{
		get
		{
			return m_prefix;
		}
	}
	
	public string ProgId
	{
		get
		{
			return m_progId;
		}
	}
	
	public string SupportedModels
	{
		get
		{
			return m_supportedModels;
		}
	}
	
	private string m_prefix;
	
	private string m_progId;
	
	private string m_supportedModels;
}

/// <summary>
/// Deriving from MarshalByRefObject lets callers in another application domain use an instance
/// through a proxy.
/// </summary>
public class IviComFinder : MarshalByRefObject
{
    /// <summary>
    /// Throws ApplicationException when HKLM\Software\IVI is absent, and keeps IviStandardRootDir,
    /// which is null if that value is missing or not a string.
    /// </summary>
    public IviComFinder()
    {
        m_iviComDrivers = new SortedList();

        IviSessionFactoryClass sessionFactory = new IviSessionFactoryClass();
        IviConfigStoreClass configStoreClass = new IviConfigStoreClass();

        const string regKey = @"Software\IVI";
        RegistryKey key = Registry.LocalMachine.OpenSubKey(regKey);
        if (key == null)
        {
            throw new System.ApplicationException("IVI Share Component is not properly installed.");
        }

        m_iviRootDir = key.GetValue("IviStandardRootDir") as string;
        key.Close();
    }

    /// <summary>
    /// Returns the list's keys rather than the Prefix values: module names and decorated session
    /// names, in sorted order. The array is empty until FindAllAndPrefixForInstrument has run.
    /// </summary>
    public string[] DriverPrefixes
    {
        get
        {
            IList prefixList;
            string[] driverPrefixes = new string[m_iviComDrivers.Count];
            prefixList = m_iviComDrivers.GetKeyList();
            if (prefixList != null)
            {
                prefixList.CopyTo(driverPrefixes, 0);
            }
            return driverPrefixes;
        }
    }

    public string FindAllAndPrefixForInstrument(string productName)
    {
        // A new store deserialized from the master location on each call picks up changes saved
        // since the previous call.
        m_configStore = new IviConfigStoreClass();
        m_configStore.Deserialize(m_configStore.MasterLocation);
        m_iviComDrivers.Clear();

        ///Get all Instruments driver info
        IIviSoftwareModuleCollection softwareModules = null;
        softwareModules = m_configStore.SoftwareModules;
        IIviSoftwareModule softwareModuleDriver = null;
        string progID = null;
        if (softwareModules != null)
        {
            IEnumerator softwareModuleEnumerator = softwareModules.GetEnumerator();
            while (softwareModuleEnumerator.MoveNext())
            {
                softwareModuleDriver = (IIviSoftwareModule)softwareModuleEnumerator.Current;
                progID = softwareModuleDriver.ProgID;
                // Modules whose ProgID doesn't resolve to a COM class in the IVI driver category
                // are skipped.
                if (IsSoftwareModuleIviCom(progID) == true)
                {
                    // SortedList.Add throws ArgumentException if two accepted modules share a
                    // Name, which ends the scan.
                    IviComInfo driverInfo = new IviComInfo(softwareModuleDriver.Prefix, progID,
                            softwareModuleDriver.SupportedInstrumentModels);
                    // The list is cleared above, so each call lists the store afresh.
                    m_iviComDrivers.Add(softwareModuleDriver.Name, driverInfo);
                }
            }
        }

        IIviDriverSessionCollection driverSessions = null;

        driverSessions = m_configStore.DriverSessions;
        IIviDriverSession driverSession = null;
        string iviPrefix;
        string softwareModuleName;
        IviComInfo sessionDriverInfo;
        /// add the specific session names to the driver list
        if (driverSessions != null)
        {
            IEnumerator driverSessionEnumerator = driverSessions.GetEnumerator();
            while (driverSessionEnumerator.MoveNext())
            {
                driverSession = (IIviDriverSession)driverSessionEnumerator.Current;
                if ((driverSession != null) && (driverSession.SoftwareModule != null))
                {
                    softwareModuleName = driverSession.SoftwareModule.Name;
                    iviPrefix = driverSession.SoftwareModule.Prefix;
                    // A session is added only when its module was accepted above; the indexer
                    // gives null for unknown names.
                    if (m_iviComDrivers[softwareModuleName] != null)
                    {
                        sessionDriverInfo = new IviComInfo(iviPrefix, driverSession.SoftwareModule.ProgID, driverSession.SoftwareModule.SupportedInstrumentModels);
                        // The suffix keeps session keys apart from module names, and
                        // GetIOResourceDescriptor strips it again; session "DMM1" becomes key
                        // "DMM1 - Session Name".
                        m_iviComDrivers.Add(driverSession.Name + " - Session Name", sessionDriverInfo);
                    }
                }
            }
        }
        // With an empty product name the list is still refreshed, but null is returned.
        if (!String.IsNullOrEmpty(productName))
        {
            /// see if there's a driver for this instrument product
            return IviComDriverPrefixForInstrument(productName);
        }
        else
        {
            return null;
        }
        
    }

    /// <summary>
    /// Returns the first entry, in list order, for which "I" plus the entry names an interface the
    /// type implements; entry "VeeFoo" matches IVeeFoo and yields "Foo". Type.GetType gives null
    /// for a name it can't resolve, and the GetInterface call then throws.
    /// </summary>
    public string GetClsCompInterfaceFromType(ArrayList clsCompAPIs, string assemblyQualifiedName)
    {
        string iFaceName;
        Type t = Type.GetType(assemblyQualifiedName);
        for (int i = 0; i < clsCompAPIs.Count; ++i)
        {
            iFaceName = (string)clsCompAPIs[i];
            if (t.GetInterface("I" + iFaceName) != null)
            {
                return iFaceName.Substring("Vee".Length);  // return everything after "Vee"
            }
        }
        // Null when no listed interface is implemented, including for an empty list.
        return null;
    }

    /// <summary>
    /// Treats the argument as a driver session name and returns that session's hardware asset
    /// descriptor. Returns null when the sessions, the session or its asset is null.
    /// </summary>
    public string GetIOResourceDescriptor(string driverPrefix)
    {
        m_configStore = new IviConfigStoreClass();
        m_configStore.Deserialize(m_configStore.MasterLocation);

        if (driverPrefix.EndsWith(" - Session Name"))
        {  // strip off suffix added to distinguish instrument-specific sessions from classic 'drivers'.
            driverPrefix = driverPrefix.Substring(0, driverPrefix.Length - " - Session Name".Length);
        }
        IIviDriverSessionCollection driverSessions = m_configStore.DriverSessions;
        if (driverSessions != null)
        {
            IIviDriverSession driverSession = driverSessions[driverPrefix];
            if (driverSession != null)
            {
                IIviHardwareAsset hardwareAsset = driverSession.HardwareAsset;
                if (hardwareAsset != null)
                {
                    return hardwareAsset.IOResourceDescriptor;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Takes the first entry, in key order, that has a trimmed supported model which the instrument
    /// name ends with, ignoring case. For example, models "34401A, 34410A" and name "scope 34410a"
    /// match on "34410a". The list must first be filled by FindAllAndPrefixForInstrument.
    /// </summary>
    public string IviComDriverPrefixForInstrument(string instrumentName)
    {
        string computedIviPrefix = null;
        bool matchFound = false;
        string lowerName = instrumentName.ToLower();

        IList driverSessions = m_iviComDrivers.GetValueList();
        for (int i = 0; i < driverSessions.Count; i++)
        {
            IviComInfo iviCominfo = (IviComInfo)driverSessions[i];
            string[] supportedModels = iviCominfo.SupportedModels.Split(',');
            for (int j = 0; j < supportedModels.Length; j++)
            {
                // An empty entry (an empty list or a trailing comma) names no model.
                string supportedModel = supportedModels[j].Trim();
                if (supportedModel.Length > 0 && lowerName.EndsWith(supportedModel.ToLower()))
                {
                    matchFound = true;
                    computedIviPrefix = iviCominfo.Prefix;
                    break;
                }
            }
            if (matchFound)
            {
                break;
            }
        }
        // Falls back to substring matching on the list's keys, which yields a key name, or an
        // empty string if nothing matches. An empty instrument name always reaches this point and
        // throws ArgumentNullException.
        if (computedIviPrefix == null || computedIviPrefix.Length == 0 || matchFound == false)
        {
            computedIviPrefix =
                PrefixForModelInfo(DriverPrefixes, instrumentName, false);
        }
        return computedIviPrefix;
    }




    /// <summary>
    /// A null or empty ProgID, or one with no registered COM class, counts as not IVI-COM. The "B"
    /// format gives the braced GUID form used as registry key names.
    /// </summary>
    private static bool IsSoftwareModuleIviCom(string progID)
    {
        bool ret = false;
        if (string.IsNullOrEmpty(progID))
        {
            return ret;
        }
        System.Type type = System.Type.GetTypeFromProgID(progID, false);
        if (type == null)
        {
            return ret;
        }
        Guid guid = type.GUID;
        ret = IsComObjectAnIviDriver(guid.ToString("B"));
        return ret;
    }

    /// <summary>
    /// True only if HKCR\CLSID\{clsid}\Implemented Categories has a subkey for the IVI driver
    /// category; opened keys are closed before returning.
    /// </summary>
    private static bool IsComObjectAnIviDriver(string clsid)
    {
        const string comClassesRoot = @"CLSID\";
        const string impCatString = @"Implemented Categories\";

        bool driverStatus = false;

        RegistryKey clsidKey = Registry.ClassesRoot.OpenSubKey(comClassesRoot + clsid);
        if (clsidKey != null)
        {
            RegistryKey catKey = clsidKey.OpenSubKey(impCatString + s_iviDriverCatId);
            if (catKey != null)
            {
                driverStatus = true;
                catKey.Close();
            }
            clsidKey.Close();
        }

        return driverStatus;
    }

    /// <summary>
    /// Tries looser searches in turn: the whole lowercased name, then the name cut after its last
    /// digit, then that cut before its first digit. For example, "abc34401a" tries "abc34401a",
    /// "abc34401", then "34401". A cut that changes nothing is not retried. With strict set, only
    /// the first search runs.
    /// </summary>
    private static string PrefixForModelInfo(string[] prefixList,
            string instrName, bool strict)
    {
        string prefix;
        string lowerName;

        if (prefixList == null)
        {
            throw new ArgumentNullException("prefixList");
        }
        if (string.IsNullOrEmpty(instrName))
        {
            throw new ArgumentNullException("instrName");
        }

        lowerName = instrName.ToLower();
        prefix = ArrayLookUp(prefixList, lowerName, strict);
        if ((prefix.Length == 0) && (!strict))
        {
            string stripName;
            stripName = StripTrailingAlpha(lowerName);
            if (stripName.Length != lowerName.Length)
            {
                prefix = ArrayLookUp(prefixList, stripName, false);
            }
            if (prefix.Length == 0)
            {
                string leadStrip;
                leadStrip = StripLeadingAlpha(stripName);
                if (leadStrip.Length != stripName.Length)
                {
                    prefix = ArrayLookUp(prefixList, leadStrip, false);
                }
            }
        }
        return prefix;
    }

    /// <summary>
    /// Drops characters after the last digit; a name without digits is returned unchanged.
    /// </summary>
    private static string StripTrailingAlpha(string name)
    {
        string retval = name;
        int index;
        char[] delims = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
        index = name.LastIndexOfAny(delims);
        if (index >= 0)
        {
            retval = name.Substring(0, index + 1);
        }
        return retval;
    }

    /// <summary>
    /// Drops characters before the first digit; unchanged if it starts with a digit or has none.
    /// </summary>
    private static string StripLeadingAlpha(string name)
    {
        string retval = name;
        int index;
        char[] delims = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
        index = name.IndexOfAny(delims);
        if (index > 0)
        {
            retval = name.Substring(index);
        }
        return retval;
    }

    /// <summary>
    /// Returns the first entry, in its own case, whose lowercase form contains the name, or with
    /// strict set starts with it. Returns an empty string for an empty name or no match. Only
    /// entries are lowercased, so the name must already be lowercase.
    /// </summary>
    private static string ArrayLookUp(string[] nameList, string name, bool strict)
    {
        string retval = string.Empty;
        if (name.Length > 0)
        {
            for (int i = 0; i < nameList.Length; i++)
            {
                string s = nameList[i];
                int index = s.ToLower().IndexOf(name);
                if (index >= 0)
                {
                    if ((strict == false) || (index == 0))
                    {
                        retval = s;
                        break;
                    }
                }
            }
        }
        return retval;
    }

    /// <summary>
    /// Category checked under each COM class's Implemented Categories key.
    /// </summary>
    static private string s_iviDriverCatId = "{47ED5152-A398-11D4-BA58-000064657374}";

    static BindingFlags s_getPropertyFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty;
    static BindingFlags s_invokeMethodFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod;

    IIviConfigStore m_configStore;
    private string m_iviRootDir = null;

    /// <summary>
    /// Maps module names and decorated session names to IviComInfo; FindAllAndPrefixForInstrument
    /// fills it.
    /// </summary>
    private SortedList m_iviComDrivers = null;
}
