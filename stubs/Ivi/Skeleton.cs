// SKELETON, replaced by the IVI issue.
namespace Ivi.SessionFactory.Interop { public class IviSessionFactoryClass { } }
namespace Ivi.ConfigServer.Interop
{
    public interface IIviHardwareAsset { string IOResourceDescriptor { get; } }
    public interface IIviSoftwareModule { string Name { get; } string Prefix { get; } string ProgID { get; } string SupportedInstrumentModels { get; } }
    public interface IIviDriverSession { string Name { get; } IIviSoftwareModule SoftwareModule { get; } IIviHardwareAsset HardwareAsset { get; } }
    public interface IIviSoftwareModuleCollection : System.Collections.IEnumerable { }
    public interface IIviDriverSessionCollection : System.Collections.IEnumerable { IIviDriverSession this[object name] { get; } }
    public interface IIviConfigStore { string MasterLocation { get; } void Deserialize(string location); IIviSoftwareModuleCollection SoftwareModules { get; } IIviDriverSessionCollection DriverSessions { get; } }
    public class IviConfigStoreClass : IIviConfigStore
    {
        public string MasterLocation { get { throw new System.NotImplementedException(); } }
        public void Deserialize(string location) { throw new System.NotImplementedException(); }
        public IIviSoftwareModuleCollection SoftwareModules { get { throw new System.NotImplementedException(); } }
        public IIviDriverSessionCollection DriverSessions { get { throw new System.NotImplementedException(); } }
    }
}
