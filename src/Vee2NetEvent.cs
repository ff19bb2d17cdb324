using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using Agilent.Vee.Vee2NetInterop;

/// <summary>
/// Vee2NetEvent provides support for EVENT style C# objects (delegates).
/// 
/// Conceptually, events are defined by client code.  VEE2Net has some
/// events defined and Vee2NetEvent can only work with these defined
/// events.  All event delegates are associated with functions of the
/// form void MyEventFunction-X(...) no specific return type and the arguments
/// must map to live Vee variants (not user type variables).
/// 
/// The overall approach is to dynamically generate from textual
/// source a set of delegate bridges that can be connected to events
/// defined by client code.  A managed object named ManagedEvent is 
/// constructed by a Vee user function call.  The ManagedEvent consists of
/// a nPort id and the name of the static natively managed assembly that
/// has the compiled-from-source code that can create a delegate object that
/// that can bridge an event 'back' to Vee.  A delegate bridge is like a normal
/// delegate except that the delegate is paired with an object that knows how
/// to invoke a call-back into Vee itself.
/// 
/// For example, a Vee user may write x.AddOnSystemChanged() where x
/// is an instance of the Exp application object. This will trigger
/// other gate/activity machinery that will invoke a call named AddToEvent
/// that will pass an idNPort and an event name, as well as, the source
/// object and its type where these are to be attached.
/// 
/// Next, this class (Vee2NetEvent) will work in conjunction with
/// DelegateBridgeAssemblyGenerator to construct textual source
/// for a set of 'natively managed assemblies' that each conforms to
/// known names and provide a common set of delegates.
/// 
/// Textual source is compiled in memory and the resulting exposed
/// delegate is extracted and passed back into the call.
/// 
/// </summary>
public class Vee2NetEvent : MarshalByRefObject
{
	#region Constructor

	//**Begin Method Construct*********************************
	/// <summary>
	/// Constructs Vee2NetEvent.
	/// </summary>
	/// <param name="managed2Vee">Hosting object.</param>
	/// <param name="assemblyPathOfManaged2Vee">The path of the managed 2 vee assembly.</param>
	//**End Method*********************************************
	public Vee2NetEvent(object managed2Vee, string assemblyPathOfManaged2Vee)
	{
		// The Hashtables below, except m_compiledAssemblies, are keyed by the source object's
		// IUnknown pointer and are filled and cleared together.
		m_managed2Vee = managed2Vee;
		m_assemblyPathOfManaged2Vee = assemblyPathOfManaged2Vee;
		m_userFuncNamesTab = new Hashtable();
		m_idNPortIntPtrTab = new Hashtable();
		m_delegatesTab = new Hashtable();
		m_compiledAssemblies = new Hashtable();
		m_sourceTypes = new Hashtable();
		m_sourceObjects = new Hashtable();
	}
	#endregion
	
	//*************************************************************
	// Name: InitializeLifetimeService
	// Purpose: Allow this object to live 'forever.'
	// Inputs: none
	// Output: null
	//*************************************************************
	public override object InitializeLifetimeService()
	{
		// A null lease keeps this remoted object alive for as long as its domain lives.
		return null;
	}

	//*************************************************************
	// Name: AddToEvent
	// Purpose: To register a delegate bridge with a source .NET object
	// Inputs: pType - a pointer to the Type that created this unkSourceObject
	//                 pType must not be passed up into vee
	//		 : pUnkSourceObjectIntPtr - the event registration is listening
	//								    to this source object, IUnknown *
	//		 : idNPortIntPtr - bridged function return values are
	//							passed back into the system using managed
	//							to vee operation
	//		 : userFuncNames - vee user functions are registered with the event
	//		 : types need parallel event names
	// Output: True if AddToEvent succeeds, false otherwise.
	//*************************************************************
	[return:MarshalAs(UnmanagedType.U1)]
	public bool AddToEvent(IntPtr pType, IntPtr pUnkSourceObjectIntPtr, IntPtr idNPortIntPtr, string[] userFuncNames)
	{
		string bridgeName;
		int eventIdx;
		Delegate [] eventDelegates;

		// A zero handle is rejected before the GCHandle conversion, which would otherwise fail.
		if(pType == IntPtr.Zero)
		{
			return false;
		}
		
		/* get the type object from the GCHandle */
		GCHandle gcHandle = (GCHandle)pType;
		Type sourceType = (Type)gcHandle.Target;

		/* get the source object from its IUnknown pointer */
		object sourceObject = Marshal.GetObjectForIUnknown(pUnkSourceObjectIntPtr);

		bridgeName = String.Format("VEEGen_{0}", sourceType.FullName);              
		// One bridge per source type: for example type A.B.C gives class VEEGen_A_B_C, and later
		// registrations for the same type reuse the compiled assembly.
		bridgeName = bridgeName.Replace('.', '_');
		
		string delegateBridgeClassName = bridgeName;
		string sourceFileName = String.Format("{0}.cs", bridgeName);
		string compiledFileName = String.Format("{0}.dll", bridgeName);            

		CreateDelegateBridge(sourceType, bridgeName, sourceFileName, compiledFileName);

		/* figure out which event (types) need to be registered */
		ArrayList eventHandlerTypes = new ArrayList();
		ArrayList eventNames = new ArrayList();
		ArrayList eventInfoObjects = new ArrayList();

		if(userFuncNames.Length > 0)
		{
			eventIdx = 0;
			do
			{
				String delegateName = userFuncNames[eventIdx];
				// The event name is the text after the last underscore; a name with no underscore
				// gives index -1 and the whole name is used.
				int index = delegateName.LastIndexOf('_');
			
				string eventName = delegateName.Substring(index + 1);

				EventInfo eventInfo = sourceType.GetEvent(eventName);
				// User function names with no matching event are skipped, so the three lists stay
				// aligned but may be shorter than userFuncNames.
				if(eventInfo != null)
				{
					eventHandlerTypes.Add(eventInfo.EventHandlerType);
					eventNames.Add(eventName);
					eventInfoObjects.Add(eventInfo);
				}

			}while(++eventIdx < userFuncNames.Length);
		}

		/* 
		* the delegate bridge is constructed by in-memory compilation
		* of source code.  Upon successful compilation, an instance of
		* the delegate bridge is instantiated and a number of delegate objects
		* are extracted.  These expose signatures that look like events
		* used by the real .NET object.  The delegates are returned to vee.
		*/
		eventDelegates = null;
		try
		{
			eventDelegates = InstantiateDelegateBridge(bridgeName, idNPortIntPtr,
				eventHandlerTypes, eventNames);
		}
		catch(Exception e)
		{
			throw new ApplicationException("Failed to instantiate delegates.", e);
		}

		/* book keeping, once the delegates exist, so a failed registration leaves no entries */
		m_sourceTypes.Add(pUnkSourceObjectIntPtr, sourceType);
		m_sourceObjects.Add(pUnkSourceObjectIntPtr,sourceObject);
		m_idNPortIntPtrTab.Add(pUnkSourceObjectIntPtr, idNPortIntPtr);
		m_userFuncNamesTab.Add(pUnkSourceObjectIntPtr, userFuncNames);
		m_delegatesTab.Add(pUnkSourceObjectIntPtr, eventDelegates);

		/* finally, at long last, register delegates to events */
		eventIdx = 0;
		// eventDelegates is index-aligned with eventInfoObjects, because both come from the same
		// filtered lists.
		if(eventDelegates.Length > 0)
		{
			do
			{
				((EventInfo)eventInfoObjects[eventIdx]).AddEventHandler(sourceObject,
					eventDelegates[eventIdx]);

			}while(++eventIdx < (eventDelegates.Length));
		}
		return true;
	}
    
	//*************************************************************
	// Name: RemoveFromEvent
	// Purpose: To unregister a delegate bridge with a source .NET object
	// Inputs: pUnkSourceObjectIntPtr - a pointer to the source object.
	// Output: True if removeFromEvent succeeds, false otherwise.
	//*************************************************************
	[return:MarshalAs(UnmanagedType.U1)]
	public bool RemoveFromEvent(IntPtr pUnkSourceObjectIntPtr)
	{
		object key = pUnkSourceObjectIntPtr;
		string[] userFuncNames = m_userFuncNamesTab[key] as string[];
		Type sourceType = m_sourceTypes[key] as Type;
		object sourceObject = m_sourceObjects[key];
		Delegate[] delegates = m_delegatesTab[key] as Delegate[];

		if((userFuncNames != null) && (sourceType != null) && (sourceObject != null) && (delegates != null))
		{
			int eventIdx = 0;
			int delegateIdx = 0;
			if(userFuncNames.Length > 0)
			{
				do
				{
					string delegateName = userFuncNames[eventIdx];
					int index = delegateName.LastIndexOf('_');
					string eventName = delegateName.Substring(index + 1);

					/* this is used only for finding the event type and then unregistering events */
					EventInfo eventInfo = sourceType.GetEvent(eventName);
					if(eventInfo != null)
					{
						// The delegates were built from the filtered event list, so they are
						// counted apart from the position in userFuncNames.
						eventInfo.RemoveEventHandler(sourceObject, delegates[delegateIdx++]);
					}
				}while(++eventIdx < userFuncNames.Length);
			}
			
			/* book keeping */
			m_userFuncNamesTab.Remove(pUnkSourceObjectIntPtr);
			m_sourceTypes.Remove(pUnkSourceObjectIntPtr);
			m_sourceObjects.Remove(pUnkSourceObjectIntPtr);
			m_delegatesTab.Remove(pUnkSourceObjectIntPtr);
			m_idNPortIntPtrTab.Remove(pUnkSourceObjectIntPtr);
			return true;
		}
		return false;
	}

	#region Private methods

	/// <summary>
	/// Creates the delegate bridge class by evaluating the type
	/// of source object that is registering or unregistering events.
	/// Once the delegate bridge is successfully compiled and an 
	/// assembly can be loaded, it is backed out for later use by
	/// AddToEvent and RemoveFromEvent
	/// </summary>
	/// <param name="sourceType">The source type.</param>
	/// <param name="delegateBridgeClassName">The delegate bridge class name.</param>
	/// <param name="sourceFileName">The source file name.</param>
	/// <param name="compiledFileName">The compiled file name.</param>
	private void CreateDelegateBridge(Type sourceType, string delegateBridgeClassName,
		string sourceFileName, string compiledFileName)
	{
		// Rev 8.0.0.1 added the version of the assembly to the DLL bridge

		string version = sourceType.Assembly.GetName().Version.ToString();

		// The compiled assembly is cached by class name, so generation and compilation happen once
		// per source type.
		if(!(m_compiledAssemblies[delegateBridgeClassName] is Assembly))
		{				
			ArrayList eventTypes = new ArrayList();
			ArrayList eventNames = new ArrayList();
			// The bridge is generated for every event of the type, not only the requested ones, so
			// later registrations with other events reuse it.
			EventInfo [] eventInfoArray = sourceType.GetEvents();
			int eventIdx;
			if(eventInfoArray.Length > 0)
			{				
				eventIdx = 0;
				do
				{
					eventTypes.Add(eventInfoArray[eventIdx].EventHandlerType);
					eventNames.Add(eventInfoArray[eventIdx].Name);
				}while(++eventIdx < eventInfoArray.Length);
			}
				
			/* generate and compile this assembly */
			DelegateBridgeAssemblyGenerator generator =
				new DelegateBridgeAssemblyGenerator(m_assemblyPathOfManaged2Vee, version,
				delegateBridgeClassName, sourceFileName, compiledFileName, sourceType.Assembly, 
				eventTypes, eventNames);

			// Compilation runs on a separate thread and is joined at once; the calling thread
			// blocks until it ends and errors come back through GenerateException.
			System.Threading.Thread thread = new System.Threading.Thread(generator.GenerateAndCompileInMemory);
			thread.Start();
			thread.Join();

			if(generator.GenerateException != null)
			{
				throw generator.GenerateException;
			}

			/* if success, continue with load step */
			m_compiledAssemblies.Add(delegateBridgeClassName, generator.CompiledAssembly);
		}
	}

	/// <summary>
	/// The delegate bridge was previously generated by DelegateBridgeAssemblyGenerator
	/// and compiled in memory.  Then, an instance of the delegate bridge class that 
	/// 'talks' into vee itself is instantiated, and extracted function pointers exposed
	/// by the bridge are given back to the source object.
	/// </summary>
	private Delegate [] InstantiateDelegateBridge(string delegateBridgeClassName, IntPtr idNPortIntPtr,
		ArrayList delegateTypes, ArrayList eventNames)
	{
		/* retrieve the assembly of interest */
		Object asmObj = m_compiledAssemblies[delegateBridgeClassName];

		/* pass constructor arguments */
		Object [] paramArray = new Object[3];
		paramArray[0] = m_managed2Vee; /* the object hosted by this assembly */
		paramArray[1] = idNPortIntPtr; /* for vee2net callback */
		// The bridge calls back into this object through GetNativeVariantForObject to convert each
		// argument.
		paramArray[2] = this;
		
		/* instantiate the bridge object */
		object delegateBridge = ((Assembly)asmObj).CreateInstance(delegateBridgeClassName, true, BindingFlags.CreateInstance,
			null, paramArray, null, null); 
		
		/* create delegate objects for the bridge and see if there is a function that exists */
		Delegate [] delegates = new Delegate[delegateTypes.Count];

		/* set the function pointers */
		int i = 0;
		if(delegateTypes.Count > 0)
		{
			do
			{
				string funcName = "DelegateFunc_" + eventNames[i];

				// The method name must match the DelegateFunc_<event> names emitted by the
				// generator.
				delegates[i] = Delegate.CreateDelegate((Type)delegateTypes[i], delegateBridge, funcName);
				if(delegates[i] == null)
				{
					throw new ApplicationException();
				}
			}while(++i < delegateTypes.Count);
		}
		return delegates;
	}

	/// <summary>
	/// Determines whether [is data type supported by VEE] [the specified type].
	/// </summary>
	/// <param name="type">The type.</param>
	/// <returns>
	/// 	<c>true</c> if [is data type supported by VEE] [the specified type]; otherwise, <c>false</c>.
	/// </returns>
	[return:MarshalAs(UnmanagedType.U1)]
	private bool IsDataTypeSupportedByVEE(Type type)
	{
		// Only bool, byte, double, short, int, float and string are accepted; any other type
		// returns false.
		if(!type.Equals(typeof(bool)) && 
			!type.Equals(typeof(byte)) &&
			!type.Equals(typeof(double)) &&
			!type.Equals(typeof(short)) &&
			!type.Equals(typeof(int)) &&
			!type.Equals(typeof(float)) &&
			!type.Equals(typeof(string)))
		{
			return false;
		}
		return true;
	}

	#endregion

	//*************************************************************
	// Name: GetNativeVariantForObject
	// Purpose: Called by the delegate bridge to put an event argument
	//          into a native VARIANT for the vee user function
	// Inputs: obj - the event argument
	//		 : pDstNativeVariant - the VARIANT to fill
	// Output: none; values of types vee supports go as they are, any
	//         other object as an object reference (VT_UNKNOWN)
	//*************************************************************
	public void GetNativeVariantForObject(object obj, IntPtr pDstNativeVariant)
	{
		if((obj != null) && !IsDataTypeSupportedByVEE(obj.GetType()))
		{
			obj = new UnknownWrapper(obj);
		}
		Marshal.GetNativeVariantForObject(obj, pDstNativeVariant);
	}

	#region Private data

	private object m_managed2Vee;
	private string m_assemblyPathOfManaged2Vee;
	private Hashtable m_userFuncNamesTab;
	private Hashtable m_idNPortIntPtrTab;
	private Hashtable m_delegatesTab;
	private Hashtable m_compiledAssemblies;
	private Hashtable m_sourceTypes;
	private Hashtable m_sourceObjects;

	#endregion
}
