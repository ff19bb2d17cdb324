using System;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using System.Collections;
using System.Collections.Specialized;
using System.Drawing.Design;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using Ivi.SessionFactory.Interop;


/// <summary>
/// Exposes reflection and type-library import to the host through remoting, since it derives from
/// MarshalByRefObject. It also serves as the notify sink that TypeLibConverter calls back into
/// through ResolveRef while it converts a type library.
/// </summary>
public class AssemblyReflector : MarshalByRefObject, ITypeLibImporterNotifySink  {
	
	/// <summary>
	/// Keyed by type library GUID string followed by "major.minor" (for example GUID text + "1.0").
	/// ResolveRef and ImportTypeLibrary must build the key the same way for cache hits to occur.
	/// </summary>
	Hashtable m_loadedAssemblies;
	/// <summary>
	/// Keyed by type library name. It is also used to detect a second library with the same name,
	/// which then gets a versioned file name.
	/// </summary>
	Hashtable m_loadedAssembliesByName;
	TypeLibConverter m_typeLibConverter;
	ArrayList m_generatedAssemblyFiles;
	ArrayList m_unresolvedAssemblies;
	string	m_skippedAssembly;

	/// <summary>
	/// This runs once, on first use of the class. It creates a session factory instance only to
	/// find the interop assembly that defines it, and it is appended to the referenced assemblies
	/// of IVI-COM drivers.
	/// </summary>
	static Assembly m_iviSessionFactoryAssembly = new IviSessionFactoryClass().GetType().Assembly; 
	static Type m_tControl = typeof(System.Windows.Forms.Control);
	static Type m_tForm = typeof(System.Windows.Forms.Form);
	static Type m_tUserControl = typeof(System.Windows.Forms.UserControl);
	static Type m_tMdiClient = typeof(System.Windows.Forms.MdiClient);
			
	public AssemblyReflector()
	{
		m_loadedAssemblies = new Hashtable();
		m_loadedAssembliesByName = new Hashtable();
		m_typeLibConverter = new TypeLibConverter();
		m_generatedAssemblyFiles = new ArrayList();
	}
	
	override public Object InitializeLifetimeService()
	{
		// A null lease gives the remoted instance an unlimited lifetime, so the proxy held by the
		// host is never disconnected by lease expiry.
		return null;
	}
	
	
	//**************************************************************************
	//** Properties
	//**************************************************************************
	public ArrayList GeneratedAssemblyFiles {
		get { return m_generatedAssemblyFiles; }
	}
	
	public ArrayList UnresolvedAssemblies {
		get { return m_unresolvedAssemblies; }
	}

	//**************************************************************************
	//** Accessible Methods Back to VEE
	//**************************************************************************

	//**************************************************************************
	//** Query Basic Assembly Info
	//**************************************************************************
	/// <summary>
    /// This method takes a filename, and returns a basic ManagedAssemblyInfo
    /// object that contains fields that can be  determined without examining all the types contained within the assembly
	/// </summary>
	/// <param name="fileName"></param>
	/// <returns></returns>
	public ManagedAssemblyInfo QueryBasicAssemblyInfoFromFile(String fileName) {			
		Assembly assembly = null;
		ManagedAssemblyInfo managedAssemblyInfo;
		
		try {
			// On any load failure the method returns null, so callers such as the directory scan
			// just skip the file.
			assembly = Assembly.LoadFrom(fileName);
		}
		catch (Exception) {
			return null;
		}
		// Get basic info
		managedAssemblyInfo = QueryBasicAssemblyInfo(assembly);
		
		// Fill in file name
		managedAssemblyInfo.FileName = fileName;
		
		return managedAssemblyInfo;
	}
	

	/// <summary>
    /// This method takes a System.Reflection.Assembly and returns a basic ManagedAssemblyInfo
    /// object that contains fields that can be  determined without examining all the types contained within the assembly
	/// </summary>
	/// <param name="assembly"></param>
	/// <returns></returns>
	public ManagedAssemblyInfo QueryBasicAssemblyInfo(Assembly assembly) {
		// Create a new ManagedAssemblyInfo object to hold return information
		ManagedAssemblyInfo managedAssemblyInfo = new ManagedAssemblyInfo();
		
		managedAssemblyInfo.IsInGAC = assembly.GlobalAssemblyCache;
		
		// Get file assembly title
		object[] atts = assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
		if (atts.Length > 0)
			managedAssemblyInfo.Title = ((AssemblyTitleAttribute)(atts[0])).Title;
		
		// Get assembly description
		atts = assembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
		if (atts.Length > 0)
			managedAssemblyInfo.Description = ((AssemblyDescriptionAttribute)(atts[0])).Description;
		
		// Get assembly name
		managedAssemblyInfo.Name = assembly.GetName().Name;
		
		// Get display name
		managedAssemblyInfo.DisplayName = assembly.FullName;
		
		// Find all imported COM componenets and get their GUID
		atts = assembly.GetCustomAttributes(typeof(ImportedFromTypeLibAttribute), false);
		if (atts.Length > 0) {
			atts = assembly.GetCustomAttributes(typeof(GuidAttribute), false);
			if (atts.Length > 0) {
				// Wraps the GUID in braces, for example "{00020430-0000-0000-C000-000000000046}".
				// It is set only for assemblies imported from a type library that also carry a
				// GuidAttribute.
				managedAssemblyInfo.Guid = "{" + ((GuidAttribute)(atts[0])).Value;
				managedAssemblyInfo.Guid += "}";
			}
		}
		
		// Determine whether this is a Primary Interop Assembly (PIA)
		atts = assembly.GetCustomAttributes(typeof(PrimaryInteropAssemblyAttribute), false);
		if (atts.Length > 0) {
			managedAssemblyInfo.IsPrimaryInterop = true;
		}
								
		return managedAssemblyInfo;
	}

	/// <summary>
	/// This method takes a directory path and basically calls QueryBasicAssemblyInfoFromFile on each of the dll and exe files
	/// in that directory	
	/// </summary>
	/// <param name="directoryPath"></param>
	/// <returns></returns>
	public ArrayList QueryBasicAssemblyInfosFromDirectory(String directoryPath) {
		string fileNameLowerCase;
		ManagedAssemblyInfo managedAssemblyInfo;					
		ArrayList managedAssemblyInfoArray = new ArrayList();

		string [] fileNames = Directory.GetFiles(directoryPath);
		for (int i=0; i< fileNames.Length; i++) {
			fileNameLowerCase = Path.GetFileName(fileNames[i]).ToLower();
			// Remove any files that start with Vee2Net, or VeeRun, or VeeGen
			if (fileNameLowerCase.EndsWith(".dll") || fileNameLowerCase.EndsWith(".exe")) {
				// Files beginning with vee2net, veerun or veegen are never listed. The comparison
				// is done on the lower-cased file name only.
				if (!fileNameLowerCase.StartsWith("vee2net") && !fileNameLowerCase.StartsWith("veerun") && 
					!fileNameLowerCase.StartsWith("veegen")) {
					managedAssemblyInfo = QueryBasicAssemblyInfoFromFile(fileNames[i]);

					if (managedAssemblyInfo != null) {
						managedAssemblyInfoArray.Add(managedAssemblyInfo);
					}
				}
			}
		}
		
		return managedAssemblyInfoArray;
	}



	/// <summary>
	/// Looks up the assembly for the referenced display name and calls QueryBasicAssemblyInfo for each of the
	///  referenced assemblies
	/// </summary>
	/// <param name="displayName"></param>
	/// <param name="isIVICOM"></param>
	/// <returns></returns>
	public ManagedAssemblyInfo[] QueryBasicReferencedAssemblyInfos(String displayName, [MarshalAs(UnmanagedType.U1)] bool isIVICOM) {
		Assembly referencedAssembly = null;
		AssemblyName[] referencedAssemblyNames;
		ManagedAssemblyInfo[] managedAssemblyInfoArray = null;
		Exception loadException = null;
		int i;
				
		try {
			referencedAssemblyNames = Assembly.Load(displayName).GetReferencedAssemblies();
			
			// Check and see if need to add an extra reference to session factory assembly
			if (!isIVICOM) {
				// IVI-COM drivers get one extra slot, which holds the session factory assembly
				// after the referenced assemblies.
				managedAssemblyInfoArray = new ManagedAssemblyInfo[referencedAssemblyNames.Length];
			}
			else {
				managedAssemblyInfoArray = new ManagedAssemblyInfo[referencedAssemblyNames.Length+1];
			}
						
			for (i=0; i < referencedAssemblyNames.Length; i++) {
				// Note that we'll have to do a Load here due to some inconsistencies 
				// in the display names vs. Assembly names.
				referencedAssembly = Assembly.Load(referencedAssemblyNames[i].FullName);
				managedAssemblyInfoArray[i] = QueryBasicAssemblyInfo(referencedAssembly);
			}
			
			if (isIVICOM) {
				// After the loop i equals the number of references, so this fills the extra last
				// slot.
				managedAssemblyInfoArray[i] = QueryBasicAssemblyInfo(m_iviSessionFactoryAssembly);
			}
			
			return managedAssemblyInfoArray;
		}
		catch (Exception e) {
			// Any load failure among the references returns null for the whole list rather than a
			// partial array.
			loadException = e;
		}
						
		return null;
	}
	
	public Assembly AssemblyResolveEventHandler(Object sender, ResolveEventArgs args) {
		// Each unresolved name is recorded once, except the skipped one. Returning null leaves the
		// load failing, so this handler only collects names.
		if ((m_unresolvedAssemblies.IndexOf(args.Name) < 0) && (String.Compare(args.Name, m_skippedAssembly) != 0))
			m_unresolvedAssemblies.Add(args.Name);
		return null;
	}
			
	public void InstallResolveEventHandler(string skippedAssembly) {

		// Each install starts a fresh list. After uninstall UnresolvedAssemblies returns null.
		m_unresolvedAssemblies = new ArrayList();
		m_skippedAssembly = skippedAssembly;
		// Install and uninstall must be paired. Each install adds another subscription to the
		// AppDomain event.
		AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(this.AssemblyResolveEventHandler);
	}
	
	public void UninstallResolveEventHandler() {
				
		m_unresolvedAssemblies = null;
		m_skippedAssembly = null;
		AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(this.AssemblyResolveEventHandler);
	}
		
	public void LoadAssembly(string displayName, string assemblyFileName) {
		Assembly assembly;
		try {
			assembly = Assembly.Load(displayName);
		}
		catch (FileNotFoundException) {
			try {
				// When loading by display name finds no file, the assembly is copied into the
				// application base directory and the load is tried once more. Copy failures are
				// ignored so the second load reports the error.
				Vee2NetUtils.CopyAssemblyToDirectory(AppDomain.CurrentDomain.BaseDirectory, assemblyFileName);
			}
			catch (Exception) {
			}
			
			try {
				assembly = Assembly.Load(displayName);
			}
			catch (FileLoadException) {
				throw;
			}
		}
	}
		
	public ManagedAssemblyInfo QueryAdvancedAssemblyInfo(string displayName, string assemblyFileName) {
		Assembly assembly = null;
		Exception newException = null;
		
		// Load the Assembly from the display name
		try {
			assembly = Assembly.Load(displayName);
		}
		catch (FileNotFoundException) {
			try {
				Vee2NetUtils.CopyAssemblyToDirectory(AppDomain.CurrentDomain.BaseDirectory, assemblyFileName);
			}
			catch (Exception e) {
				newException = e;
			}
			
			try {
				assembly = Assembly.Load(displayName);
			}
			catch (FileLoadException) {
				// If the copied file cannot be loaded, it is removed from the base directory
				// before the exception is rethrown.
				Vee2NetUtils.RemoveAssemblyFromDirectory(AppDomain.CurrentDomain.BaseDirectory, assemblyFileName);
				throw;
			}
			catch (FileNotFoundException) {
				// Last ditch effort to find the assembly - if we couldn't find it by the displayName,
				// then try it with the simple assemblyFileName.
				String justFileName = Path.GetFileName(assemblyFileName);
				// As a last resort the bare file name is tried in the base directory with
				// LoadFile. If that file is missing, the FileNotFoundException is rethrown.
				String fullFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, justFileName);
				if (File.Exists(fullFileName)) {
					assembly = Assembly.LoadFile(fullFileName);
				}
				else {
					throw;
				}
			}

		}
		
		// Create a new ManagedAssemblyInfo object to hold return information
		ManagedAssemblyInfo managedAssemblyInfo = new ManagedAssemblyInfo();
		managedAssemblyInfo.DisplayName = displayName;
		managedAssemblyInfo.Name = assembly.GetName().Name;
		object [] atts;
		
		// Get file assembly title
		atts = assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
		if (atts.Length > 0)
			managedAssemblyInfo.Title = ((AssemblyTitleAttribute)(atts[0])).Title;
		
		// Get assembly description
		atts = assembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
		if (atts.Length > 0)
			managedAssemblyInfo.Description = ((AssemblyDescriptionAttribute)(atts[0])).Description;
		
		Type[]		types;
		types = assembly.GetTypes();
		
		if (types == null) {
			return managedAssemblyInfo;
		}
		

		// Store off array of ManagedElement objects for each type in the assembly
		managedAssemblyInfo.ManagedTypeInfos = new SortedList();
		int methodCount;
		for (int i=0; i < types.Length; i++) {
			// Skip generic types --
			if (types[i].IsGenericType)
				continue;
			
			// Ignore all non-public types
			if (!types[i].IsPublic && !types[i].IsNestedPublic)
				continue;
			
			// Ignore public nested types contained in non-public classes
			if (types[i].IsNestedPublic && !(types[i].DeclaringType.IsPublic || types[i].DeclaringType.IsNestedPublic))
				continue;				
			
			// Ignore types with names starting with _
			if (types[i].Name.StartsWith("_"))
				continue;
			
			// Do some namespace analysis - first add the fully qualified namespace to the array
			String typeNamespace = types[i].Namespace;
			if ((typeNamespace != null) && !typeNamespace.StartsWith("_")) {
				// Split the namespace up at '.' to find the top level namespace
				char[] splitChars = new char[1];
				splitChars[0] = '.';
				String[] splitNamespace = typeNamespace.Split(splitChars);
				
				if ((splitNamespace != null) && (splitNamespace.Length > 0)) {
					// Add the top level namespace to the TopLevelNamespaces array					
					if (!managedAssemblyInfo.TopLevelNamespaces.Contains(splitNamespace[0])) {
						// Namespaces and top-level namespaces are each recorded once. For "A.B.C"
						// the top level is "A".
						managedAssemblyInfo.TopLevelNamespaces.Add(splitNamespace[0]);
					}
				}
				
				// Add the fully qualified namespace to the Namespaces array
				if (!managedAssemblyInfo.Namespaces.Contains(typeNamespace)) {
					managedAssemblyInfo.Namespaces.Add(typeNamespace);
				}
			}
			
			// If this type is an enumerated type, we'll add it as an enum type and skip the remaining checks in this loop
			if ( (!types[i].IsClass && !types[i].IsValueType) || types[i].IsEnum) {
				if (!types[i].Equals(Type.GetType("System.Enum"))) {
					if (types[i].IsInterface) {
						ManagedTypeInfo managedTypeInfo = new ManagedTypeInfo(TypeKind.Interface);
						managedTypeInfo.Name = types[i].FullName;					
						// Every GCHandle.Alloc here creates a normal handle that keeps the Type
						// alive until FreeGCHandle is called with the same pointer. The receiver
						// of ManagedTypeInfos owns those handles.
						IntPtr pInterfaceInfo = (IntPtr)GCHandle.Alloc(types[i]);
						managedTypeInfo.Type = pInterfaceInfo;
						// SortedList.Add throws on a duplicate FullName, so each type name must be
						// unique within the assembly.
						managedAssemblyInfo.ManagedTypeInfos.Add(managedTypeInfo.Name, managedTypeInfo);
					}
					else if (types[i].IsEnum) {
						ManagedTypeInfo managedTypeInfo = new ManagedTypeInfo(TypeKind.Enum);
						managedTypeInfo.Name = types[i].FullName;					
						IntPtr pEnumInfo = (IntPtr)GCHandle.Alloc(types[i]);
						managedTypeInfo.Type = pEnumInfo;
						managedAssemblyInfo.ManagedTypeInfos.Add(managedTypeInfo.Name, managedTypeInfo);
					}
					continue;
				}
			}
						
			ManagedTypeInfo managedClassInfo;
			
			// Initialize ManagedElement and add to list
			if (types[i].IsValueType) {
				managedClassInfo = new ManagedTypeInfo(TypeKind.Struct);
			}
			else {
				managedClassInfo = new ManagedTypeInfo(TypeKind.Class);
			}			
			ManagedClassInfo classInfo = new ManagedClassInfo();
			managedClassInfo.Name = types[i].FullName;
			IntPtr pClassInfo = (IntPtr)GCHandle.Alloc(types[i]);
			managedClassInfo.Type = pClassInfo;
			managedClassInfo.ClassInfo = classInfo;
			
			// Only concrete Control types with a public parameterless constructor count as
			// controls. Forms and the base Control, UserControl and MdiClient types are excluded.
			if ((!types[i].IsAbstract) && (m_tControl.IsAssignableFrom(types[i])) && (!m_tForm.IsAssignableFrom(types[i])) &&
					(!types[i].Equals(m_tControl)) && (!types[i].Equals(m_tUserControl)) &&
					(!types[i].Equals(m_tMdiClient))  &&  (types[i].GetConstructor(Type.EmptyTypes) != null)) {				
				classInfo.IsControl = true;
			}
			else {
				classInfo.IsControl = false;
			}
			
			// Store off event names
			EventInfo[] evInfos = types[i].GetEvents();
			methodCount = evInfos.Length;
			if (methodCount != 0) {
				String [] eventNames = new String[methodCount];
				for (int j=0; j < evInfos.Length; j++) {
					eventNames[j] = evInfos[j].Name;
				}
				classInfo.EventNames = eventNames;
			}
			else {
				// A type with no events gets null here, not an empty array.
				classInfo.EventNames = null;
			}

			managedAssemblyInfo.ManagedTypeInfos.Add(managedClassInfo.Name, managedClassInfo);
		}
		
		return managedAssemblyInfo;
	}

	/// <summary>
	/// Find all available methods and properties in the given Type
	/// </summary>
	/// <param name="type"></param>
	/// <param name="detailLevel"></param>
	/// <returns></returns>
	public ArrayList QueryAssemblyBrowseInfo(Type type, DetailLevel detailLevel, [MarshalAs(UnmanagedType.U1)] bool editorBrowsableOnly) {
		MethodInfo[] methodInfos;
		BindingFlags bindingFlags;
		FieldInfo[] fieldInfos;
		PropertyInfo[] propertyInfos;
		
		object[]	tempAttributes;
				
		ArrayList memberInfos = new ArrayList();
		
		// Get constructors
		if (detailLevel != DetailLevel.Advanced) {
			ConstructorInfo[] constructorInfos = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public);
			for (int j=0; j < constructorInfos.Length; j++) {
				if ((constructorInfos[j].Name.StartsWith("_")) ||
					constructorInfos[j].IsGenericMethod ||
					constructorInfos[j].IsGenericMethodDefinition) {
					continue;
				}
				
				// If this isn't an EditorBrowsable API then don't store it
				if (editorBrowsableOnly) {
					tempAttributes = constructorInfos[j].GetCustomAttributes(typeof(EditorBrowsableAttribute), false);
					if (tempAttributes.Length > 0) {
						if (((EditorBrowsableAttribute)tempAttributes[0]).State == EditorBrowsableState.Never) {
							continue;
						}
					}
				}

				ManagedBrowseInfo managedBrowseInfo = new ManagedBrowseInfo();
				managedBrowseInfo.Name = constructorInfos[j].Name;
				// The handle is returned to the caller inside ManagedBrowseInfo and must be
				// released through FreeGCHandle, or the member info stays rooted.
				IntPtr pCtorInfo = (IntPtr)GCHandle.Alloc(constructorInfos[j]);
				managedBrowseInfo.MemberInfo = pCtorInfo;
				
				managedBrowseInfo.MemberKind = MemberKind.Ctor;
				
				memberInfos.Add(managedBrowseInfo);
			}
		}
		
		// Actively return if detail level is ctor
		if (detailLevel == DetailLevel.Ctor) {
			return memberInfos;
		}
			
		// Get methods
		bindingFlags = BindingFlags.Instance | BindingFlags.Public;
						
		// Restrict to only declared members if this detail level happens to be advanced - don't
		// restrict it in other detail levels, because the methods from advanced tracks the COM IDispatch
		// exposure.
		if (detailLevel == DetailLevel.Advanced) {
			bindingFlags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public;
		}
		
		methodInfos = type.GetMethods(bindingFlags);
		for (int i=0; i < methodInfos.Length; i++) {
			if (methodInfos[i].Name.StartsWith("_") ||
				methodInfos[i].IsGenericMethod ||
				methodInfos[i].IsGenericMethodDefinition) {
				continue;
			}
			
			// If this isn't an EditorBrowsable API then don't store it
			if (editorBrowsableOnly) {
				tempAttributes = methodInfos[i].GetCustomAttributes(typeof(EditorBrowsableAttribute), false);
				if (tempAttributes.Length > 0) {
					if (((EditorBrowsableAttribute)tempAttributes[0]).State == EditorBrowsableState.Never) {
						continue;
					}
				}
			}

			// For some reason, we see some special named methods that are in the form op_<MethodName
			// We'll ignore those, but will allow operator methods
			if ((!methodInfos[i].IsSpecialName) || methodInfos[i].Name.StartsWith("op_")) {

				ManagedBrowseInfo managedBrowseInfo = new ManagedBrowseInfo();
				managedBrowseInfo.Name = methodInfos[i].Name;
				IntPtr pMethodInfo = (IntPtr)GCHandle.Alloc(methodInfos[i]);
				managedBrowseInfo.MemberInfo = pMethodInfo;

				managedBrowseInfo.MemberKind = MemberKind.Method;
									
				memberInfos.Add(managedBrowseInfo);
			}
		}

		// Get static methods
		bindingFlags = BindingFlags.Static | BindingFlags.Public;
						
		// Restrict to only declared members if this detail level happens to be advanced - don't
		// restrict it in other detail levels, because the methods from advanced tracks the COM IDispatch
		// exposure.
		if (detailLevel == DetailLevel.Advanced) {
			bindingFlags = BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public;
		}
		
		methodInfos = type.GetMethods(bindingFlags);
		for (int i=0; i < methodInfos.Length; i++) {
			if (methodInfos[i].Name.StartsWith("_") ||
				methodInfos[i].IsGenericMethod ||
				methodInfos[i].IsGenericMethodDefinition) {
				continue;
			}
			
			// If this isn't an EditorBrowsable API then don't store it
			if (editorBrowsableOnly) {
				tempAttributes = methodInfos[i].GetCustomAttributes(typeof(EditorBrowsableAttribute), false);
				if (tempAttributes.Length > 0) {
					if (((EditorBrowsableAttribute)tempAttributes[0]).State == EditorBrowsableState.Never) {
						continue;
					}
				}
			}

			// For some reason, we see some special named methods that are in the form op_<MethodName
			// We'll ignore those, but will allow operator methods
			if ((!methodInfos[i].IsSpecialName) || methodInfos[i].Name.StartsWith("op_")) {

				ManagedBrowseInfo managedBrowseInfo = new ManagedBrowseInfo();
				managedBrowseInfo.Name = methodInfos[i].Name;
				IntPtr pMethodInfo = (IntPtr)GCHandle.Alloc(methodInfos[i]);
				managedBrowseInfo.MemberInfo = pMethodInfo;

				managedBrowseInfo.MemberKind = MemberKind.Method | MemberKind.Static;
									
				memberInfos.Add(managedBrowseInfo);
			}
		}
		// Get properties
		bindingFlags = BindingFlags.Instance | BindingFlags.Public;

		// Restrict to only declared members if this detail level happens to be advanced - don't
		// restrict it in other detail levels, because the methods from advanced tracks the COM IDispatch
		// exposure.
		if (detailLevel == DetailLevel.Advanced) {
			bindingFlags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public;
		}
		

		propertyInfos = type.GetProperties(bindingFlags);
		for (int i=0; i < propertyInfos.Length; i++) {
			// Filter out properties that start with _
			if (propertyInfos[i].Name.StartsWith("_")) {
				continue;
			}

			// If this isn't an EditorBrowsable API then don't store it
			if (editorBrowsableOnly) {
				tempAttributes = propertyInfos[i].GetCustomAttributes(typeof(EditorBrowsableAttribute), false);
				if (tempAttributes.Length > 0) {
					if (((EditorBrowsableAttribute)tempAttributes[0]).State == EditorBrowsableState.Never) {
						continue;
					}
				}
			}

			ManagedBrowseInfo managedBrowseInfo = new ManagedBrowseInfo();
			managedBrowseInfo.Name = propertyInfos[i].Name;
			IntPtr pPropInfo = (IntPtr)GCHandle.Alloc(propertyInfos[i]);
			managedBrowseInfo.MemberInfo = pPropInfo;

			// Store off the ManagedProperty.Kind
			if (propertyInfos[i].CanRead) {
				managedBrowseInfo.MemberKind = MemberKind.Get;
			}
			if (propertyInfos[i].CanWrite) {
				managedBrowseInfo.MemberKind |= MemberKind.Set;
			}
						
			memberInfos.Add(managedBrowseInfo);
		}
		
		// Get static properties
		bindingFlags = BindingFlags.Static | BindingFlags.Public;

		// Restrict to only declared members if this detail level happens to be advanced - don't
		// restrict it in other detail levels, because the methods from advanced tracks the COM IDispatch
		// exposure.
		if (detailLevel == DetailLevel.Advanced) {
			bindingFlags = BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public;
		}
		

		propertyInfos = type.GetProperties(bindingFlags);
		for (int i=0; i < propertyInfos.Length; i++) {
			// Filter out properties that start with _
			if (propertyInfos[i].Name.StartsWith("_")) {
				continue;
			}

			// If this isn't an EditorBrowsable API then don't store it
			if (editorBrowsableOnly) {
				tempAttributes = propertyInfos[i].GetCustomAttributes(typeof(EditorBrowsableAttribute), false);
				if (tempAttributes.Length > 0) {
					if (((EditorBrowsableAttribute)tempAttributes[0]).State == EditorBrowsableState.Never) {
						continue;
					}
				}
			}

			ManagedBrowseInfo managedBrowseInfo = new ManagedBrowseInfo();
			managedBrowseInfo.Name = propertyInfos[i].Name;
			IntPtr pPropInfo = (IntPtr)GCHandle.Alloc(propertyInfos[i]);
			managedBrowseInfo.MemberInfo = pPropInfo;

			// Store off the ManagedProperty.Kind
			managedBrowseInfo.MemberKind = MemberKind.Static;
			if (propertyInfos[i].CanRead) {
				managedBrowseInfo.MemberKind |= MemberKind.Get;
			}
			if (propertyInfos[i].CanWrite) {
				managedBrowseInfo.MemberKind |= MemberKind.Set;
			}
						
			memberInfos.Add(managedBrowseInfo);
		}

		// Get events
		bindingFlags = BindingFlags.Instance | BindingFlags.Public;

		// Restrict to only declared members if this detail level happens to be advanced - don't
		// restrict it in other detail levels, because the methods from advanced tracks the COM IDispatch
		// exposure.
		if (detailLevel == DetailLevel.Advanced) {
			bindingFlags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public;
		}
		
		EventInfo[] eventInfos = type.GetEvents(bindingFlags);
		for (int i=0; i < eventInfos.Length; i++) {
			// Filter out events that start with _
			if (eventInfos[i].Name.StartsWith("_")) {
				continue;
			}

			// If this isn't an EditorBrowsable API then don't store it
			if (editorBrowsableOnly) {
				tempAttributes = eventInfos[i].GetCustomAttributes(typeof(EditorBrowsableAttribute), false);
				if (tempAttributes.Length > 0) {
					if (((EditorBrowsableAttribute)tempAttributes[0]).State == EditorBrowsableState.Never) {
						continue;
					}
				}
			}

			ManagedBrowseInfo managedBrowseInfo = new ManagedBrowseInfo();
			managedBrowseInfo.Name = eventInfos[i].Name;
			IntPtr pEventInfo = (IntPtr)GCHandle.Alloc(eventInfos[i]);
			managedBrowseInfo.MemberInfo = pEventInfo;

			managedBrowseInfo.MemberKind = MemberKind.Event;

			memberInfos.Add(managedBrowseInfo);
		}
		
		// Get non-static fields
		bindingFlags = BindingFlags.Instance | BindingFlags.Public;

		// Restrict to only declared members if this detail level happens to be advanced - don't
		// restrict it in other detail levels, because the methods from advanced tracks the COM IDispatch
		// exposure.
		if (detailLevel == DetailLevel.Advanced) {
			bindingFlags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public;
		}

		fieldInfos = type.GetFields(bindingFlags);
		for (int i=0; i < fieldInfos.Length; i++) {
			// Filter out fields that start with _
			if (fieldInfos[i].Name.StartsWith("_")) {
				continue;
			}
			
			// If this isn't an EditorBrowsable API then don't store it
			if (editorBrowsableOnly) {
				tempAttributes = fieldInfos[i].GetCustomAttributes(typeof(EditorBrowsableAttribute), false);
				if (tempAttributes.Length > 0) {
					if (((EditorBrowsableAttribute)tempAttributes[0]).State == EditorBrowsableState.Never) {
						continue;
					}
				}
			}

			ManagedBrowseInfo managedBrowseInfo = new ManagedBrowseInfo();
			managedBrowseInfo.Name = fieldInfos[i].Name;
			IntPtr pFieldInfo = (IntPtr)GCHandle.Alloc(fieldInfos[i]);
			managedBrowseInfo.MemberInfo = pFieldInfo;
					
			if (fieldInfos[i].IsInitOnly || fieldInfos[i].IsLiteral) {
				managedBrowseInfo.MemberKind = MemberKind.Const;
			}
			else {
				managedBrowseInfo.MemberKind = MemberKind.Field;
			}
			
			// XDCR methods can't be variables (or constants) 
			if ((managedBrowseInfo.Name.EndsWith("_")) == false) {
				memberInfos.Add(managedBrowseInfo);
			}
			else {
				((GCHandle)pFieldInfo).Free();
			}
		}
		
		// Get static fields
		bindingFlags = BindingFlags.Static | BindingFlags.Public;

		// Restrict to only declared members if this detail level happens to be advanced - don't
		// restrict it in other detail levels, because the methods from advanced tracks the COM IDispatch
		// exposure.
		if (detailLevel == DetailLevel.Advanced) {
			bindingFlags = BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public;
		}

		fieldInfos = type.GetFields(bindingFlags);
		for (int i=0; i < fieldInfos.Length; i++) {
			// Filter out fields that start with _
			if (fieldInfos[i].Name.StartsWith("_")) {
				continue;
			}
			
			// If this isn't an EditorBrowsable API then don't store it
			if (editorBrowsableOnly) {
				tempAttributes = fieldInfos[i].GetCustomAttributes(typeof(EditorBrowsableAttribute), false);
				if (tempAttributes.Length > 0) {
					if (((EditorBrowsableAttribute)tempAttributes[0]).State == EditorBrowsableState.Never) {
						continue;
					}
				}
			}

			ManagedBrowseInfo managedBrowseInfo = new ManagedBrowseInfo();
			managedBrowseInfo.Name = fieldInfos[i].Name;
			IntPtr pFieldInfo = (IntPtr)GCHandle.Alloc(fieldInfos[i]);
			managedBrowseInfo.MemberInfo = pFieldInfo;
					
			// Static fields of an enum type are its values and are marked Enum instead of Const or
			// Field.
			if (type.IsEnum) {
				managedBrowseInfo.MemberKind = MemberKind.Enum;
			}
			else {
				if (fieldInfos[i].IsInitOnly || fieldInfos[i].IsLiteral) {
					managedBrowseInfo.MemberKind = MemberKind.Const;
				}
				else {
					managedBrowseInfo.MemberKind = MemberKind.Field;
				}
				managedBrowseInfo.MemberKind |= MemberKind.Static;
			}
			
			memberInfos.Add(managedBrowseInfo);
		}
				
		return memberInfos;
	}

	/// <summary>
	/// Generates a list of available member info's from the type associated with the given pointer
	/// </summary>
	/// <param name="intPtrType"></param>
	/// <returns></returns>
	public ArrayList QueryAssemblyBrowseInfo(IntPtr intPtrType) {
		if (intPtrType == System.IntPtr.Zero) {
			return null;
		}
		
		Type type;
		// The pointer must come from one of the GCHandle.Alloc calls in this class and must not
		// have been freed yet.
		GCHandle typeHandle = (GCHandle)intPtrType;
		type = (Type)typeHandle.Target;
		
		// Uses Basic detail with no EditorBrowsable filtering.
		return QueryAssemblyBrowseInfo(type, DetailLevel.Basic, false);
	}
	
	public string QueryMemberString(MemberInfo memberInfo, MemberKind memberKind, [MarshalAs(UnmanagedType.U1)] bool withTypes) {	
		StringBuilder sb = new StringBuilder();
		
		// Optionally add the return type 
		if (withTypes) {
			if ((memberKind & MemberKind.Method) != 0) {
				MethodInfo methodInfo = (MethodInfo)memberInfo;
				sb.Append(GetStringForKnownType(methodInfo.ReturnType));
				sb.Append(" ");
			}
			else if ((memberKind & MemberKind.Event) != 0) {
				MethodInfo methodInfo;
				methodInfo = ((EventInfo)memberInfo).EventHandlerType.GetMethod("Invoke");
				sb.Append(GetStringForKnownType(methodInfo.ReturnType));
				sb.Append(" ");
			}           
		}
		
		// Append member name
		if ((memberKind & MemberKind.Ctor) != 0) {
			// Constructors are shown under the name CreateInstance.
			sb.Append("CreateInstance");
		}
		else {			
			sb.Append(memberInfo.Name);			
		}
		
		// Add parameters, if this isn't a field or property		
		if (((memberKind & MemberKind.Field) == 0) && ((memberKind & MemberKind.Const) == 0) && ((memberKind & MemberKind.Enum) == 0)) {
			String paramString = QueryParametersString(memberInfo, memberKind, withTypes);
			if (paramString != null) {
				sb.Append(paramString);
			}
			
			if (!withTypes) {
				sb.Append(";");
				return sb.ToString();
			}
		}
		else if (!withTypes) {
			return sb.ToString();
		}

		// Add the type name for properties, fields and constants
		if (((memberKind & MemberKind.Get) != 0) || 
			((memberKind & MemberKind.Set) != 0)) {
			PropertyInfo propInfo = (PropertyInfo)memberInfo; 
			sb.Append(" As ");
			sb.Append(GetStringForKnownType(propInfo.PropertyType));
		}
		else if (((memberKind & MemberKind.Field) != 0) || ((memberKind & MemberKind.Const) != 0)) {
			FieldInfo fieldInfo = (FieldInfo)memberInfo;
			sb.Append(" As ");
			sb.Append(GetStringForKnownType(fieldInfo.FieldType));
		}
					
		// Optionally append constant ordinal
		if (withTypes) {        
			if ((memberKind & MemberKind.Enum) != 0) {
				FieldInfo enumFieldInfo = memberInfo.DeclaringType.GetField(memberInfo.Name, BindingFlags.Static | BindingFlags.Public | BindingFlags.GetField);
				if (enumFieldInfo != null) {
					// Enum values are shown as Int32, for example "Red = 2". An enum whose values
					// do not fit in Int32 makes Convert.ToInt32 throw.
					sb.Append (String.Format(" = {0}", Convert.ToInt32(enumFieldInfo.GetValue(null))));
				}
			}
		}
		
		return sb.ToString();
	}
	
	public string QueryMemberString(System.IntPtr pMemberInfo, MemberKind memberKind, [MarshalAs(UnmanagedType.U1)] bool withTypes) {
		MemberInfo memberInfo;
		GCHandle memberHandle = (GCHandle)pMemberInfo;
		memberInfo = (MemberInfo)memberHandle.Target;

		return QueryMemberString(memberInfo, memberKind, withTypes);
	}

	
	/// <summary>
	/// Returns the String representation of the Property's data type - used to resolve the VEE Property's
	/// data type
	/// </summary>
	/// <param name="pMemberInfo"></param>
	/// <param name="memberKind"></param>
	/// <returns></returns>
	public string QueryMemberTypeString(IntPtr pMemberInfo, MemberKind memberKind) {		
		PropertyInfo propertyInfo;
		GCHandle memberHandle = (GCHandle)pMemberInfo;
		propertyInfo = (PropertyInfo)((MemberInfo)(memberHandle.Target));

		return GetStringForKnownType(propertyInfo.PropertyType);
	}

	/// <summary>
	/// The host's name for a type, as the member strings write it (Int32, Real64, Text, ...).
	/// </summary>
	public string QueryTypeString(Type type) {
		return GetStringForKnownType(type);
	}

	/// <summary>
	/// Return an arraylist of ManagedParameterInfo's for the given pMemberInfo, which is assumed to be an
	/// EventInfo.  Also, sets an out boolean that says whether there's any explicit return type
	/// </summary>
	public unsafe ArrayList QueryEventParameters(IntPtr pMemberInfo, MemberKind memberKind, IntPtr hasRetValIntPtr) {
		GCHandle memberHandle = (GCHandle)pMemberInfo;
		EventInfo eventInfo = (EventInfo)((MemberInfo)(memberHandle.Target));
		
		// The pointer must address a writable one-byte bool. It is cleared first and set only when
		// Invoke returns something other than void.
		bool* hasRetVal = (bool*) hasRetValIntPtr.ToPointer();
		*hasRetVal = false;	
		
		MethodInfo methodInfo = eventInfo.EventHandlerType.GetMethod("Invoke");

		ParameterInfo[] parameters;
		parameters = methodInfo.GetParameters();
		ArrayList returnList = new ArrayList();

		for (int paramCount = 0; paramCount < parameters.Length; paramCount++) {
			ManagedParameterInfo managedParameterInfo = new ManagedParameterInfo();
			// A parameter counts as an output if it is by-reference or marked out.
			if ((parameters[paramCount].ParameterType.IsByRef) || (parameters[paramCount].IsOut)) {
				managedParameterInfo.IsOut = true;
			}
			managedParameterInfo.Name = parameters[paramCount].Name;
			returnList.Add(managedParameterInfo);
		}

		if ((methodInfo.ReturnType != null) && (!methodInfo.ReturnType.Equals(Type.GetType("System.Void")))) {
			*hasRetVal = true;
		}

		return returnList;
	}
		
	public string AddVariantSupportFunctions(IntPtr pMemberInfo) {		
		GCHandle memberHandle = (GCHandle)pMemberInfo;
		MemberInfo memberInfo = (MemberInfo)(memberHandle.Target);
		
		StringBuilder sb = new StringBuilder();
		ParameterInfo[] parameters = ((MethodBase)memberInfo).GetParameters();
		
		for (int j=0; j < parameters.Length; j++) {
			if (parameters[j].ParameterType.Equals(typeof(bool))) {
				// Emits one line per bool parameter, for example "flag = asVariantBool(flag);\n".
				sb.AppendFormat("{0} = asVariantBool({0});\n", parameters[j].Name);
			}
		}
		
		return sb.ToString();
	}

	public string GetTypeNameFromTypeIntPtr(IntPtr intPtrType) {
		try {
			Type type = null;
			if (intPtrType != System.IntPtr.Zero) {
				GCHandle intPtrTypeHandle = (GCHandle)intPtrType;
				type = (Type)intPtrTypeHandle.Target;
			}
			return type.AssemblyQualifiedName;
		}
		catch (Exception) {
			return null;
		}
	}
	
	public string GetAssemblyQualifiedTypeName(String typeName, String assemblyDisplayName) {
		
		// The type name is matched without regard to case, and null is returned when it is absent.
		// Assembly.Load still throws if the assembly cannot be loaded.
		Type type = Assembly.Load(assemblyDisplayName).GetType(typeName, false, true);
		if (type != null) {
			return type.AssemblyQualifiedName;
		}
		else {
			return null;
		}
		
	}
	
	/// <summary>
	/// Frees a handle produced by GCHandle.Alloc in this class. Freeing the same pointer twice, or
	/// one not made by Alloc, is invalid.
	/// </summary>
	public void FreeGCHandle(IntPtr pGCHandle) {
		GCHandle gcHandle = (GCHandle)pGCHandle;
		gcHandle.Free();
	}
		
	//**************************************************************************
	//** ITypeLibImporterNotifySink Inteface methods
	//**************************************************************************
	public virtual void ReportEvent(ImporterEventKind eventKind, int code, string msg) {
	}
		
	public virtual Assembly ResolveRef(object typeLib) {
		UCOMITypeLib pITypeLib;
		Assembly ass;
		String guidAndVersionList;
		String primaryInteropAssemblyName=null;
		String primaryInteropAssemblyCodeBase=null;
		String typeName;

		primaryInteropAssemblyCodeBase = null;

		pITypeLib = typeLib as UCOMITypeLib;
		
		// First we compute a guidAndVersion string, and check our HashTable to see
		// if we've already imported this type library.

		// Get the guid
		Guid libIdGuid = Marshal.GetTypeLibGuid(pITypeLib);

		// Uses the same format as Version.ToString(2) in ImportTypeLibrary, for example "1.0", so
		// assemblies imported earlier are found here.
		guidAndVersionList = libIdGuid.ToString() + GetTypeLibVersion(pITypeLib);

		ass = m_loadedAssemblies[guidAndVersionList] as Assembly;

		if (ass != null)
			return ass;
		
		// Next we'll check to see if this TypeLib has a Primary Interop Assembly
		// already registered.
		if (GetPrimaryInteropAssembly(pITypeLib, ref primaryInteropAssemblyCodeBase, ref primaryInteropAssemblyName)) {
			// A registered PIA is preferred over generating a new interop assembly.
			return LoadPrimaryInteropAssembly(primaryInteropAssemblyCodeBase, primaryInteropAssemblyName);
		}

		// This coclass has no registered PIA.  We're going to import the type library
		// ourselves.
		
		typeName = null;
		bool bPrimaryInterop = false;
		// Neither ref result is used here. Only the returned assembly goes back to the converter.
		return ImportTypeLibrary(pITypeLib, ref bPrimaryInterop, ref typeName);
	}
	
	
	//**************************************************************************
	//** Other insulate methods for VEE
	//**************************************************************************
	[return: MarshalAs(UnmanagedType.U1)]
	public bool IsDataTypeSupportedByVEE(Type type) {
		if (!type.Equals(typeof(bool)) &&
			!type.Equals(typeof(byte)) &&
			!type.Equals(typeof(double)) &&
			!type.Equals(typeof(short)) &&
			!type.Equals(typeof(int)) &&
			!type.Equals(typeof(long)) &&
			!type.Equals(typeof(float)) &&
			!type.Equals(typeof(string))) {
			return false;
		}

		return true;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool IsDataTypeOrElementTypeSupportedByVEE(Type type) {
		if (IsDataTypeSupportedByVEE(type)) {
			return true;
		} else {
			if (type.IsArray && IsDataTypeSupportedByVEE(type.GetElementType())) {
				return true;
			}
		}

		return false;
	}
	
	/// <summary>
	/// Returns the return type of a MemberInfo, depending on it's MemberKind (property, method, or event)
	/// </summary>
	/// <param name="Info"></param>
	/// <returns></returns>
	public string QueryMemberType(MemberInfo Info) {
		if (Info.MemberType == MemberTypes.Event) {
			return ((EventInfo)Info).EventHandlerType.ToString();
		}
		else if (Info.MemberType == MemberTypes.Field) {
			return ((FieldInfo)Info).FieldType.FullName;
		}
		else if (Info.MemberType == MemberTypes.Method) {
			return ((MethodInfo)Info).ReturnType.FullName;
		}
		else if (Info.MemberType == MemberTypes.NestedType || Info.MemberType == MemberTypes.TypeInfo) {
			return ((Type)Info).FullName;
		}
		else if (Info.MemberType == MemberTypes.Property) {
			return ((PropertyInfo)Info).PropertyType.ToString();
		}
		
		return null;
	}
		
	public string QueryMemberType(System.IntPtr pMemberInfo) {
		MemberInfo memberInfo;
		GCHandle memberHandle = (GCHandle)pMemberInfo;
		memberInfo = ((MemberInfo)(memberHandle.Target));

		return QueryMemberType(memberInfo);
	}
	
	public string GetMemberTypeName(string assemblyName, string typeName, string memberName, [MarshalAs(UnmanagedType.U1)] bool isStaticOnly, [MarshalAs(UnmanagedType.U1)] bool isMethod) {
		MemberInfo memberInfo = null;
		Assembly[] asses = AppDomain.CurrentDomain.GetAssemblies();
		
		Type type = null;
		for (int i=0; i < asses.Length; i++) {
			Assembly ass = asses[i];
			if (ass.GetName().Name == assemblyName) {
				// Only the first loaded assembly whose simple name matches is searched.
				type = ass.GetType(typeName);
				break;
			}
		}
		
		if (type != null) {

			BindingFlags bindingFlags = BindingFlags.IgnoreCase | BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy;
			if (!isStaticOnly) {
				bindingFlags = BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy;
			}
						
			MemberInfo[] memberInfos;
						
			// Use Member property to pickup inherited members as well
			memberInfos = type.GetMember(memberName, bindingFlags);
			
			int i;
			for (i=0; i < memberInfos.Length; i++) {
				
				memberInfo = memberInfos[i];
				
				int foundIt;
				
				// A method, or a property named "item" in any case (an indexer), counts as
				// method-like.
				if ((memberInfo.MemberType == MemberTypes.Method) || 
					((memberInfo.MemberType == MemberTypes.Property) && 
					 (String.Compare(memberName, "item", true) == 0))) {
					foundIt = 1;
				}
				else {
					foundIt = 0;
				}

				// The XOR is zero when isMethod agrees with foundIt, so the first member of the
				// requested kind is taken.
				if (((isMethod ? 1 : 0) ^ foundIt) == 0) {
					break;
				}
			}
			
			// First see if we've found a match
			if (i < memberInfos.Length) {
				// If this is a readonly property, then we should skip it
				if ((memberInfo.MemberType == MemberTypes.Property) && !((PropertyInfo)memberInfo).CanRead) {
					return null;
				}

				return QueryMemberType(memberInfo);
			}					
		}
						
		return null;
	}
	
	public StringCollection GetEventParameters(string assemblyName, string typeName, string eventName) {
		Assembly[] asses = AppDomain.CurrentDomain.GetAssemblies();
		
		Type type = null;
		for (int i=0; i < asses.Length; i++) {
			Assembly ass = asses[i];
			if (ass.GetName().Name == assemblyName) {
				type = ass.GetType(typeName);
				break;
			}
		}
		
		if (type != null) {
			EventInfo eventInfo = type.GetEvent(eventName);
			if (eventInfo != null) {
				ParameterInfo[] pinfos = eventInfo.EventHandlerType.GetMethod("Invoke").GetParameters();
				StringCollection stringCollection = new StringCollection();
				for (int i=0; i < pinfos.Length; i++) {
					ParameterInfo pInfo = pinfos[i];
					// Each entry is "AssemblySimpleName,TypeName", for example
					// "mscorlib,System.Int32".
					stringCollection.Add(pInfo.ParameterType.Assembly.GetName().Name + "," + pInfo.ParameterType.ToString());
				}

				return stringCollection;
			}
		}

		return null;
	}

				
	/// <summary>
	/// Given a Native IUnknown interface to a .NET (class or value) type, associated objects for this IUnknown interface, 
	/// and return the information as WatchWindowItemInfo objects in an ArrayList
	/// </summary>
	public ArrayList GetDotNetObjectPropertiesFromNativeInterface(IntPtr pUnkIntPtr) {
		Object dotNetObject = Marshal.GetObjectForIUnknown(pUnkIntPtr);
		if (dotNetObject == null) {
			return new ArrayList();
		}

		// Special case the return for dotNetObject of Enum.  In this case we simply
		// want to return the ToString of the dotNetObject, which will be the same as
		// the string for the enum.
		if (dotNetObject.GetType().IsEnum || dotNetObject.GetType().Equals(typeof(String)) || dotNetObject.GetType().Equals(typeof(decimal)) || dotNetObject.GetType().Equals(typeof(DateTime)) || dotNetObject.GetType().IsPrimitive) {
			WatchWindowItemInfo basic = new WatchWindowItemInfo("Root", dotNetObject.ToString(), 
				dotNetObject.GetType().ToString(), false, false);
			ArrayList returnList = new ArrayList();
			returnList.Add(basic);
			return returnList;			
		}

		ArrayList watchWindowItemInfos = new ArrayList();

		// The root item of a composite object is marked expandable, and its members follow it in
		// the list.
		WatchWindowItemInfo rootWatchWindowItemInfo = new WatchWindowItemInfo("Root", dotNetObject.ToString(), 
			dotNetObject.GetType().ToString(), true, false);
		watchWindowItemInfos.Add(rootWatchWindowItemInfo);
		
		// Get all properties that are readable
		string valueString;
		string errorValueString = "Error: can not obtain value";
		BindingFlags allBindingFlags = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public;
		PropertyInfo[] properties = dotNetObject.GetType().GetProperties(allBindingFlags);
		for (int i=0; i < properties.Length; i++) {
			// Only enumerate the readable properties - it's possible to return here, but is it really economical 
			// given that it's unlikely that anyone would write a watch window write that writes properties
			// designed to be a set-only property.
			if (properties[i].CanRead) {
				try {
					Object val = properties[i].GetValue(dotNetObject, null);
					// Properties without a setter are reported read-only.
					byte isReadOnly = (byte)((properties[i].CanWrite) ? 0 : 1);
					if (val != null) {
						valueString = val.ToString();
					}
					else {
						valueString = "";
					}
					
					WatchWindowItemInfo wwii = new WatchWindowItemInfo(properties[i].Name, valueString, properties[i].PropertyType.ToString(), isReadOnly!=0, false);
					watchWindowItemInfos.Add(wwii);
				}
				catch (Exception) {
					// A getter that throws still produces an entry with an error text, marked
					// read-only.
					WatchWindowItemInfo wwii = new WatchWindowItemInfo(properties[i].Name, errorValueString,
						properties[i].PropertyType.ToString(), true, false);
					watchWindowItemInfos.Add(wwii);
				}
			}
		}
		
		// Get all fields
		FieldInfo[] fieldInfos = dotNetObject.GetType().GetFields(allBindingFlags);
		for (int i=0; i < fieldInfos.Length; i++) {
			try {
				Object val = fieldInfos[i].GetValue(dotNetObject);
				if (val != null) {
					valueString = val.ToString();
				}
				else {
					valueString = "";
				}
				// The last argument marks the entry as a field rather than a property.
				WatchWindowItemInfo wwii = new WatchWindowItemInfo(fieldInfos[i].Name, valueString, fieldInfos[i].FieldType.ToString(), false, true);
				watchWindowItemInfos.Add(wwii);
			}
			catch (Exception) {
				WatchWindowItemInfo wwii = new WatchWindowItemInfo(fieldInfos[i].Name, errorValueString,
					fieldInfos[i].FieldType.ToString(), true, true);
				watchWindowItemInfos.Add(wwii);
			}			
		}
		
		return watchWindowItemInfos;
	}
		
	/// <summary>
	/// Given a Native IUnknown interface to a type (class or value), and name of field (property or field), 
	/// set the value of that Field to the given string.
	/// Returns -1 if the set fails.  If the set is sucessful, returns back the length of the resulting string, thus
	/// allowing the caller to confirm that the set was sucessful, yet still know the exact string.
	/// </summary>
	public int SetValueToDotNetObject(IntPtr pUnkIntPtr, string fieldName, string newValue) {
		Object o = Marshal.GetObjectForIUnknown(pUnkIntPtr);
		if (o == null) {
			return -1;
		}
		
		int returnLength = -1;

		// Special handling for if this is an enum 
		if (string.IsNullOrEmpty(fieldName)) {
			if (o.GetType().IsEnum) {
				object obj = Enum.Parse(o.GetType(), newValue);
				if (obj != null) {
					// value__ is the instance field that holds an enum's value. Setting it changes
					// the boxed enum in place.
					FieldInfo fi=o.GetType().GetField("value__");
					if (fi!=null) {
						fi.SetValue(o,obj);
					}
					// The new length of the enum's text is returned, for example 3 for "Red". If
					// value__ is not found, this is still the length of the unchanged value.
					returnLength=o.ToString().Length;
				}
			}
			return returnLength;
		}
		
		// Properties are looked up before fields with the same name.
		PropertyInfo p = o.GetType().GetProperty(fieldName,
			BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);	
		if (p != null) {
			object converted = null;
			if (p.PropertyType.IsEnum) {
				converted = Enum.Parse(p.PropertyType, newValue);
			}
			else {
				// Non-enum values go through Convert.ChangeType, so a text that cannot be
				// converted throws instead of returning -1.
				converted = Convert.ChangeType(newValue, p.PropertyType);
			}
			p.SetValue(o, converted, null);
			// The value is read back, so the length is that of the stored value's text. For
			// example, setting a double from "1.50" returns 3 for "1.5".
			returnLength = p.GetValue(o, null).ToString().Length;
		}
		else {
			FieldInfo f = o.GetType().GetField(fieldName,
				BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
			if (f != null) {
				object converted;
				if (f.FieldType.IsEnum) {
					converted = Enum.Parse(f.FieldType, newValue);
				}
				else {
					converted = Convert.ChangeType(newValue, f.FieldType);
				}
				f.SetValue(o, converted);
				returnLength = f.GetValue(o).ToString().Length;
			}
		}
		
		return returnLength;
	}

	/// <summary>
	/// Given a Native IUnknown interface to a .NET (class or value) type and the name of a property or field,
	/// return the string value of that member, or the string of the object itself if no name is given.
	/// </summary>
	public string GetValueFromDotNetObject(IntPtr pUnkIntPtr, string restOfPath, string pathSeparator) {
		Object dotNetObject = Marshal.GetObjectForIUnknown(pUnkIntPtr);
		if (dotNetObject == null) {
			return null;
		}
		
		if (string.IsNullOrEmpty(restOfPath)) {
			return dotNetObject.ToString();
		}
		
		PropertyInfo p = dotNetObject.GetType().GetProperty(restOfPath,
			BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
		
		if (p != null) {
			// Properties are looked up before fields. Only public instance fields are found here,
			// because GetField is called without binding flags. A null value reads as "".
			return (Convert.ToString(p.GetValue(dotNetObject, null)));
		}
		
		FieldInfo f = dotNetObject.GetType().GetField(restOfPath);
		if (f != null) {
			return (Convert.ToString(f.GetValue(dotNetObject)));
		}
		
		return null;
	}
	
	/// <summary>
	/// This function first assumes that it's working on a dotNetObject that's an enum.  In this case, it
	/// simply returns the list of enum values.  However, if dotNetObject doesn't happen to be an enum, then
	/// it assumes that it's a class or value that's "about to" be set by a watch window, and it was the watch
	/// window's UI that resulted in this call to GetEnumNames.  In this case, the watch window needs to knowt
	/// about how to get the enum property in order to determine if the dropdown needs to be put up.  Therefore,
	/// we use the typeName parameter in this case to get the PropertyInfo that's associated with the typename,
	/// and if that type happens to be enumerated, then we return the enum values to help the watch window
	/// determine if it should put up the dropdown.
	/// </summary>
	/// <param name="pUnkIntPtr"></param>
	/// <param name="typeName"></param>
	/// <returns></returns>
	public string[] GetEnumNames(IntPtr pUnkIntPtr, string typeName) {
		Object dotNetObject = Marshal.GetObjectForIUnknown(pUnkIntPtr);
		if (dotNetObject == null) {
			return null;
		}
		else {
			if (dotNetObject.GetType().IsEnum) {
				return Enum.GetNames(dotNetObject.GetType());
			}
			else {
				// Here typeName is the name of a property on the object, not a type. Enum names
				// are returned only when that property's type is an enum.
				PropertyInfo p = dotNetObject.GetType().GetProperty(typeName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
				if (p != null) {
					if (p.PropertyType.IsEnum) {
						return Enum.GetNames(p.PropertyType);
					}
				}

				return null;
			}
		}
	}
	
	/// <summary>
	/// Calls the TypeLibConverter to generate a new assembly, or if we've already got the typelib cached, 
	/// then return the cached assembly.
	/// </summary>
	/// <param name="typeLib"></param>
	/// <param name="isPrimary"></param>
	/// <param name="asmName"></param>
	/// <returns></returns>
	private Assembly ImportTypeLibrary(UCOMITypeLib typeLib, ref bool isPrimary, ref string asmName) {			
		Assembly asm;
		String name=null;
		String codebase=null;
		String guidAndMajorMinorKey;
		
		asm = null;
		isPrimary = false;

		// Next we'll check to see if this TypeLib has a Primary Interop Assembly
		// already registered.
		if (GetPrimaryInteropAssembly(typeLib, ref name, ref codebase)) {
			asm = LoadPrimaryInteropAssembly(name, codebase);
			Guid typeLibGuid = Marshal.GetTypeLibGuidForAssembly(asm);
			
			// Hashtable.Add throws if this GUID and version are already cached, unlike the indexer
			// assignment used for the by-name table.
			m_loadedAssemblies.Add(typeLibGuid.ToString() + asm.GetName().Version.ToString(2), asm);
								
			m_loadedAssembliesByName[Marshal.GetTypeLibName(typeLib)] = asm;
						
			isPrimary = true;
			asmName = codebase;
			return asm;
		}
		
		// This coclass has no registered PIA.  We're going to import the type library
		// ourselves.
		name = Marshal.GetTypeLibName(typeLib);
		
		if (m_loadedAssembliesByName[name] != null) {
			// A second library with an already used name gets its version in the file name. For
			// example "Foo" version 2.1 becomes "Foo.2.1.dll" instead of "Foo.dll".
			asmName = name + "." + GetTypeLibVersion(typeLib) + ".dll";
		}
		else {
			asmName = name + ".dll"; 
		}
		
		// First, try to just see if this assembly is already loaded
		try {
			// An assembly that can already be loaded under the name this import gives it (the file
			// name without .dll) is reused instead of being generated again.
			asm = Assembly.Load(Path.GetFileNameWithoutExtension(asmName));
		}
		catch (Exception) {
			// Next, convert the TypeLib to an Assembly -- trying first with just safe types
			// first, and then converting with all types if the first conversion attempt fails
			try {
				// The first attempt maps SAFEARRAYs to System.Array. If that conversion raises
				// TypeLoadException, the library is converted again with default flags.
				asm = m_typeLibConverter.ConvertTypeLibToAssembly(typeLib, asmName,
					TypeLibImporterFlags.SafeArrayAsSystemArray, this, null, null, null, null);
			}
			catch (TypeLoadException) {
				// This call passes `this` as the sink, so nested type library references come back
				// through ResolveRef and the caches.
				asm = m_typeLibConverter.ConvertTypeLibToAssembly(typeLib, asmName,
					TypeLibImporterFlags.None, this, null, null, null, null);
			}
			((System.Reflection.Emit.AssemblyBuilder)asm).Save(asmName);
			m_generatedAssemblyFiles.Add(asmName);
		}

		
		// This uses the GUID recorded in the resulting assembly, which also covers an assembly
		// found by Assembly.Load rather than converted here.
		Guid libIdGuid = Marshal.GetTypeLibGuidForAssembly(asm);
				
		// Stash the Assembly we just created in the m_loadedAssemblies hashtable.  We
		// need the version number too, since it's part of the name, and we want to
		// match that too.
		guidAndMajorMinorKey = libIdGuid.ToString() + asm.GetName().Version.ToString(2);
		m_loadedAssemblies.Add(guidAndMajorMinorKey, asm);
				
		// Stash the Assembly we just created in the m_loadedAssembliesByName hashtable, so we can
		// generate a list of exported assemblies for the sig.
		m_loadedAssembliesByName[Marshal.GetTypeLibName(typeLib)] = asm;
		
		return asm;
	}

	private string GetTypeLibVersion(UCOMITypeLib typeLib) {
		IntPtr pTypeLibAttr = IntPtr.Zero;
		TYPELIBATTR libAttr = new TYPELIBATTR();
		try {
			// The attribute block is owned by the type library and must be handed back with
			// ReleaseTLibAttr. The finally block does this even if marshaling throws.
			typeLib.GetLibAttr(out pTypeLibAttr);
			libAttr = (TYPELIBATTR)Marshal.PtrToStructure(pTypeLibAttr, typeof(TYPELIBATTR));
		}
		finally {
			if (pTypeLibAttr != IntPtr.Zero) {
				typeLib.ReleaseTLibAttr(pTypeLibAttr);
			}
		}
		
		// Produces "major.minor", for example "1.0" for version 1.0.
		return String.Format("{0}.{1}", libAttr.wMajorVerNum, libAttr.wMinorVerNum);
	}
	
	private	bool GetPrimaryInteropAssembly(UCOMITypeLib typeLib, ref String name, ref String codebase) {
		IntPtr pTypeLibAttr = IntPtr.Zero;
		TYPELIBATTR libAttr = new TYPELIBATTR();
		try {
			typeLib.GetLibAttr(out pTypeLibAttr);
			libAttr = (TYPELIBATTR)Marshal.PtrToStructure(pTypeLibAttr, typeof(TYPELIBATTR));
		}
		finally {
			if (pTypeLibAttr != IntPtr.Zero) {
				typeLib.ReleaseTLibAttr(pTypeLibAttr);
			}
		}
		
		// Asks the registry-backed converter whether a PIA is registered for this exact GUID,
		// version and LCID.
		return m_typeLibConverter.GetPrimaryInteropAssembly(libAttr.guid,
			libAttr.wMajorVerNum, libAttr.wMinorVerNum, libAttr.lcid, out name, out codebase);
	}

	private Assembly LoadPrimaryInteropAssembly(String name, String codebase) {
		Assembly asm=null;

		try {
			// The registered name is tried first. The codebase is used only when the name cannot
			// be found, and with no codebase the original failure is rethrown.
			asm = Assembly.Load(name);
		}
		catch(FileNotFoundException) {
			if (codebase != null) {
				asm = Assembly.LoadFrom(codebase);
			}
			else {
				throw;
			}
		}

		// A registered assembly without PrimaryInteropAssemblyAttribute is rejected rather than
		// used as a PIA.
		if (asm.GetCustomAttributes(typeof(PrimaryInteropAssemblyAttribute), false).Length == 0) {
			throw new ApplicationException(String.Format("The assembly '{0}' is registered as a Primary Interop Assembly, but is not marked with the PrimaryInteropAssembly custom attribute.  Please check your registration settings.",name));
		}
				
		return asm;
	}
    
	private string GetStringForKnownType(Type type) {
		// Known scalar types map to the host's own names, for example Single becomes "Real32",
		// Byte becomes "UInt8" and String becomes "Text". Other types use FullName.
		if (!type.HasElementType) {
			if (type.Equals(typeof(Int16))) {
				return "Int16";
			}
			else if (type.Equals(typeof(Int32)))	{
				return "Int32";
			}
			else if (type.Equals(typeof(Single))) {
				return "Real32";
			}        
			else if (type.Equals(typeof(Double))) {
				return "Real64";
			}
			else if (type.Equals(typeof(Byte))) {
				return "UInt8";
			}
			else if (type.Equals(typeof(String))) {
				return "Text";
			}    
			else if (type.Equals(typeof(Int64))) {
				return "Int64";
			}    
			else    {
				return type.FullName;
			}    
		}
		else {
			String s;
			Type elementType;
			int index1,index2;
			String typeName;

			elementType=type.GetElementType();
			if (elementType!=null) {
				s=GetStringForKnownType(elementType);

				// We don't support generics at this time.
				if (type.ContainsGenericParameters) {
					// Element types that involve open generic parameters give null.
					return null;
				}

				if (type.IsArray) {
					typeName=type.FullName;
					index1 = typeName.IndexOf("[");
					index2 = typeName.IndexOf("]");
					// The text between the first brackets of the name is kept. "System.Int32[]"
					// becomes "Int32[ ]", and "System.Int32[,]" becomes "Int32[ , ]".
					if (index2 == index1+1) {
						s += "[ ]";
					}
					else if (index2 >  index1) {
						s += "[ ";
						s += (typeName.Substring(index1+1, index2 - index1-1));
						s += " ]";
					}
				}

				return s;
			}
			else {
				return type.FullName;
			}
		}
	}
		
	private string QueryParametersString(MemberInfo memberInfo, MemberKind memberKind, [MarshalAs(UnmanagedType.U1)] bool withTypes) {
		StringBuilder sb = new StringBuilder();		
		ParameterInfo[] parameterInfos = null;
		Type tDeclaringType;
		bool delayOptionalArgs = false;

		tDeclaringType = memberInfo.DeclaringType;

		// If this declaring type is an XDCR we need to treat optional arguments differently.
		if (tDeclaringType.IsInterface && tDeclaringType.IsImport) {
			object[] oaCust;
			oaCust = tDeclaringType.GetCustomAttributes(typeof(InterfaceTypeAttribute), false);

			if (oaCust != null && oaCust.Length > 0) {
				if (((InterfaceTypeAttribute)oaCust[0]).Value == ComInterfaceType.InterfaceIsIUnknown) {
					delayOptionalArgs = true;
				}
			}
		}
			
		// Add parameters
		if (((memberKind & MemberKind.Ctor) != 0) || ((memberKind & MemberKind.Method) != 0)) {
			parameterInfos = ((MethodBase)memberInfo).GetParameters();
			sb.Append('(');
			// Constructors get the assembly name and the type name as leading arguments
			if ((memberKind & MemberKind.Ctor) != 0) {
				// Constructors begin with the assembly simple name and the type name as quoted
				// arguments, for example ("MyAsm", "Ns.Widget", x).
				sb.AppendFormat("\"{0}\", \"{1}\"", tDeclaringType.Assembly.GetName().Name, tDeclaringType.FullName);
				if (parameterInfos.Length > 0) {
					sb.Append(", ");
				}
			}
		}
		else if ((memberKind & MemberKind.Event) != 0) {
			parameterInfos = ((EventInfo)memberInfo).EventHandlerType.GetMethod("Invoke").GetParameters();
			sb.Append('(');
		}
		else if (((memberKind & MemberKind.Get) != 0) || ((memberKind & MemberKind.Set) != 0)) {
			// Only indexed properties get an opening parenthesis, and only they get a closing one
			// below.
			parameterInfos = ((PropertyInfo)memberInfo).GetIndexParameters();
			if ((parameterInfos != null) && (parameterInfos.Length > 0)) {
				sb.Append('(');
			}
		}
			
		for (int i=0; i < parameterInfos.Length; i++) {						
			if (i != 0) {
				sb.Append(", ");
			}
						
			ParameterInfo parameterInfo = parameterInfos[i];

			// Don't show the optional modifier in Advanced mode - the member name exposed is what is used for invocation, and therefore
			// adding "[" and "]" would cause errors.  Additionally, the intellisense can't figure out strings of "[" and "]" properly.
			// Also, don't show towards the back of the method if this is an XDCR interface method - there's an unusual situation
			// here that strongly suggests that optional arguments need to be displayed differently for XDCR's than they are for
			// regular managed interfaces.  Therefore, we use the delayOptionalArgs boolean to display things correctly in this case
			if (parameterInfo.IsOptional && withTypes && !delayOptionalArgs) {
				sb.Append('[');
			}

			// Include byref keyword if this is an output parameter
			if (parameterInfo.IsOut) {
				// Out parameters and by-reference parameters are shown the same way, with the
				// "ByRef " prefix.
				sb.Append("ByRef ");
			}
			// If this parameter is a pointer to another type,
			// as it is for COM Interop calls, then the byRef
			// flag will be set.  Therefore, we'll prepend the
			// ByRef keyword onto the returned parameter string.
			// This could create problems in the future if VEE
			// is not able to determine whether a given parameter
			// is ByVal or ByRef, and will need to be watched.
			else if (parameterInfo.ParameterType.IsByRef) {
				sb.Append("ByRef ");
			}

			if (withTypes) {
				sb.Append(GetStringForKnownType(parameterInfo.ParameterType));
				sb.Append(" ");
			}
			sb.Append(parameterInfo.Name);

			if (parameterInfo.IsOptional && withTypes && !delayOptionalArgs) {
				sb.Append(']');
			}
		}

		if (((memberKind & MemberKind.Get) == 0) && ((memberKind & MemberKind.Set) == 0)) {
			if (parameterInfos.Length > 0) {
				sb.Append(')');
			}
			else {
				// An empty list closes with a space before the parenthesis, for example "Reset(
				// )".
				sb.Append(" )");
			}
		}
		else {
			if (parameterInfos.Length > 0) {
				sb.Append(')');
			}
		}
		
		return sb.ToString();
	}
    
}

/// <summary>
/// What a browsed member is; combined with | (a property may be Get | Set, a member Static).
/// </summary>
[Flags]
public enum MemberKind {
	Ctor = 1,
	Method = 2,
	Get = 4,
	Set = 8,
	Event = 16,
	Field = 32,
	Const = 64,
	Enum = 128,
	Static = 256
}

public enum DetailLevel {
	Ctor,
	Basic,
	Advanced
}

public enum TypeKind {
	Interface,
	Enum,
	Struct,
	Class
}

public class ManagedAssemblyInfo : MarshalByRefObject {
	public string FileName;
	public bool IsInGAC;
	public string Title;
	public string Description;
	public string Name;
	public string DisplayName;
	public string Guid;
	public bool IsPrimaryInterop;
	public SortedList ManagedTypeInfos;
	public ArrayList TopLevelNamespaces = new ArrayList();
	public ArrayList Namespaces = new ArrayList();
}

public class ManagedTypeInfo : MarshalByRefObject {
	public ManagedTypeInfo(TypeKind typeKind) {
		TypeKind = typeKind;
	}

	public TypeKind TypeKind;
	public string Name;
	public IntPtr Type;
	public ManagedClassInfo ClassInfo;
}

public class ManagedClassInfo : MarshalByRefObject {
	public bool IsControl;
	public string[] EventNames;
}

public class ManagedBrowseInfo : MarshalByRefObject {
	public string Name;
	public IntPtr MemberInfo;
	public MemberKind MemberKind;
}

public class ManagedParameterInfo : MarshalByRefObject {
	public string Name;
	public bool IsOut;
}
