// Stand-in for the IVI shared components' interop assemblies (Ivi.SessionFactory.Interop and
// Ivi.ConfigServer.Interop): only the members the library calls. The configuration store is a small
// XML file, <IviStandardRootDir>\Data\IviConfigurationStore.xml, for example:
//   <IviConfigurationStore>
//     <SoftwareModule Name="Dmm" Prefix="Dmm" ProgID="Dmm.Dmm" SupportedInstrumentModels="34401A,34410A" />
//     <DriverSession Name="MyDmm" SoftwareModule="Dmm" IOResourceDescriptor="GPIB0::22::INSTR" />
//   </IviConfigurationStore>
// A session without an IOResourceDescriptor attribute has no hardware asset.
using System.Collections;
using System.IO;
using System.Xml;
using Microsoft.Win32;

namespace Ivi.SessionFactory.Interop
{
    /// <summary>The session factory; the library only uses its assembly as a reference.</summary>
    public class IviSessionFactoryClass { }
}

namespace Ivi.ConfigServer.Interop
{
    public interface IIviHardwareAsset { string IOResourceDescriptor { get; } }
    public interface IIviSoftwareModule { string Name { get; } string Prefix { get; } string ProgID { get; } string SupportedInstrumentModels { get; } }
    public interface IIviDriverSession { string Name { get; } IIviSoftwareModule SoftwareModule { get; } IIviHardwareAsset HardwareAsset { get; } }
    public interface IIviSoftwareModuleCollection : IEnumerable { }
    public interface IIviDriverSessionCollection : IEnumerable { IIviDriverSession this[object name] { get; } }
    public interface IIviConfigStore { string MasterLocation { get; } void Deserialize(string location); IIviSoftwareModuleCollection SoftwareModules { get; } IIviDriverSessionCollection DriverSessions { get; } }

    /// <summary>A hardware asset: the I/O address of an instrument.</summary>
    public class IviHardwareAsset : IIviHardwareAsset
    {
        public string IOResourceDescriptor { get; set; }
    }

    /// <summary>A software module (driver) as listed in the store.</summary>
    public class IviSoftwareModule : IIviSoftwareModule
    {
        public string Name { get; set; }
        public string Prefix { get; set; }
        public string ProgID { get; set; }
        public string SupportedInstrumentModels { get; set; }
    }

    /// <summary>A driver session: a software module joined to a hardware asset.</summary>
    public class IviDriverSession : IIviDriverSession
    {
        public string Name { get; set; }
        public IIviSoftwareModule SoftwareModule { get; set; }
        public IIviHardwareAsset HardwareAsset { get; set; }
    }

    /// <summary>The software modules of the store.</summary>
    public class IviSoftwareModuleCollection : ArrayList, IIviSoftwareModuleCollection { }

    /// <summary>The driver sessions of the store; looked up by name (null when there is none).</summary>
    public class IviDriverSessionCollection : ArrayList, IIviDriverSessionCollection
    {
        IIviDriverSession IIviDriverSessionCollection.this[object name]
        {
            get
            {
                foreach (IIviDriverSession session in this)
                {
                    if (session.Name == (string)name)
                    {
                        return session;
                    }
                }
                return null;
            }
        }
    }

    /// <summary>The configuration store, read from an XML file by <see cref="Deserialize"/>.</summary>
    public class IviConfigStoreClass : IIviConfigStore
    {
        /// <summary>Data\IviConfigurationStore.xml under the folder that HKLM\Software\IVI\IviStandardRootDir names.</summary>
        public string MasterLocation
        {
            get
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\IVI");
                string root = (string)key.GetValue("IviStandardRootDir");
                key.Close();
                return Path.Combine(root, "Data", "IviConfigurationStore.xml");
            }
        }

        /// <summary>Loads the software modules and driver sessions from the file at <paramref name="location"/>.</summary>
        public void Deserialize(string location)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(location);
            m_softwareModules = new IviSoftwareModuleCollection();
            m_driverSessions = new IviDriverSessionCollection();
            Hashtable modulesByName = new Hashtable();
            foreach (XmlElement e in doc.DocumentElement.SelectNodes("SoftwareModule"))
            {
                IviSoftwareModule module = new IviSoftwareModule();
                module.Name = e.GetAttribute("Name");
                module.Prefix = e.GetAttribute("Prefix");
                module.ProgID = e.GetAttribute("ProgID");
                module.SupportedInstrumentModels = e.GetAttribute("SupportedInstrumentModels");
                m_softwareModules.Add(module);
                modulesByName[module.Name] = module;
            }
            foreach (XmlElement e in doc.DocumentElement.SelectNodes("DriverSession"))
            {
                IviDriverSession session = new IviDriverSession();
                session.Name = e.GetAttribute("Name");
                session.SoftwareModule = (IIviSoftwareModule)modulesByName[e.GetAttribute("SoftwareModule")];
                if (e.HasAttribute("IOResourceDescriptor"))
                {
                    IviHardwareAsset asset = new IviHardwareAsset();
                    asset.IOResourceDescriptor = e.GetAttribute("IOResourceDescriptor");
                    session.HardwareAsset = asset;
                }
                m_driverSessions.Add(session);
            }
        }

        public IIviSoftwareModuleCollection SoftwareModules { get { return m_softwareModules; } }

        public IIviDriverSessionCollection DriverSessions { get { return m_driverSessions; } }

        private IviSoftwareModuleCollection m_softwareModules;
        private IviDriverSessionCollection m_driverSessions;
    }
}
