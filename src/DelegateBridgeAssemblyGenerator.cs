using System;
using System.Reflection;
using System.Text;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections;

/// <summary>
/// The Vee2NetEvent object populates a delegate bridge class dynamically
/// by using the generated source found in this class.
/// Delegate objects are extracted from the delegate bridge class 
/// and are passed back to the event source in order to register
/// and unregister for events.
/// </summary>

internal class DelegateBridgeAssemblyGenerator
{
	/// <summary>
	/// The constructor for the class.
	/// </summary>
	/// <param name="assemblyPathOfManaged2Vee">The path of the managed assembly that implements Managed2Vee.</param>
	/// <param name="assemblyVersion">The version of the assembly.</param>
	/// <param name="sourceTypeAssembly">The assembly that holds the source type.</param>
	public DelegateBridgeAssemblyGenerator(
		string assemblyPathOfManaged2Vee, 
		string assemblyVersion,
		string delegateBridgeClassName, 
		string sourceFileName, 
		string compiledFileName,
		Assembly sourceTypeAssembly,
		ArrayList delegateTypes, 
		ArrayList eventNames)
	{
		m_assemblyPathOfManaged2Vee = assemblyPathOfManaged2Vee;
		m_assemblyVersion = assemblyVersion;
		m_sourceTypeAssembly = sourceTypeAssembly;
		m_delegateTypes = delegateTypes;
		m_eventNames = eventNames;
		m_delegateBridgeClassName = delegateBridgeClassName;
		m_sourceFileName = sourceFileName;
		m_compiledFileName = compiledFileName;
	}

	/// <summary>
	/// Generates the code and compiles it in memory.
	/// </summary>
	public void GenerateAndCompileInMemory()
	{
		// sourceText stays null if Generate throws, so the compile step below is skipped by the
		// early return.
		string sourceText = null;
		// Cleared on every call so GenerateException reports only the outcome of the latest
		// attempt.
		m_exception = null;

		try
		{
			this.Generate(ref sourceText);
		}
		catch(Exception exception)
		{
			m_exception = new ApplicationException("Failed to generate intermediate assembly", exception);
			return;
		}

		try
		{
			CodeDomProvider provider = new Microsoft.CSharp.CSharpCodeProvider();
			ICodeCompiler compiler = provider.CreateCompiler();
			
			CompilerParameters cp = new CompilerParameters();
			cp.GenerateInMemory = true;
			cp.IncludeDebugInformation = true;
			// The generated bridge takes addresses of stack Variant locals, which C# accepts only
			// inside an unsafe block compiled with this option.
			cp.CompilerOptions = "/unsafe";

			// Every assembly loaded from a file in the current domain is referenced so the generated
			// source can name the event argument types and the interop types without knowing in
			// advance where they live. Dynamic and in-memory assemblies have no file to reference.
			Assembly [] assemblyArray = AppDomain.CurrentDomain.GetAssemblies();
			
			for(int i = 0; i < assemblyArray.Length; ++i)
			{
				if(!assemblyArray[i].IsDynamic && assemblyArray[i].Location.Length > 0)
				{
					cp.ReferencedAssemblies.Add(assemblyArray[i].Location);
				}
			}

			CompilerResults cr = compiler.CompileAssemblyFromSource(cp, sourceText);
						
			/* if there are any errors, tell user in exception */
			if(cr != null)
			if(cr.Errors != null)
			if(cr.Errors.Count > 0)
			{
				// Warnings alone do not fail the build: the exception is set, and the method
				// returns, only when at least one entry is an error.
				CompilerErrorCollection errs = cr.Errors;
				bool fatal = false;
				StringBuilder buf = new StringBuilder("Failed to compile intermediate assembly.");
				for(int i = 0; i < errs.Count; ++i)
				{
					// A line break is appended for warnings too, so the message may contain empty
					// lines between errors.
					buf.Append("\n");
					CompilerError cerr = errs[i];
					if(!cerr.IsWarning)
					{
						buf.Append(cerr.ToString());
						fatal = true;
					}
				}
				
				if(fatal)
				{
					m_exception = new ApplicationException(buf.ToString());
					return;
				}
			}
			
			/* retrieve the generated assembly */
			m_compiledAssembly = cr.CompiledAssembly;

		}
		catch(Exception exception)
		{
			/* set the exception */
			m_exception = exception;
		}
	}
    
	/// <summary>
	/// Gets the generate exception.
	/// </summary>
	public Exception GenerateException
	{
		get
		{
			return m_exception;
		}
	}

	/// <summary>
	/// Gets the compiled assembly.
	/// </summary>
	public System.Reflection.Assembly CompiledAssembly
	{
		get
		{
			return m_compiledAssembly;
		}
	}
    
	#region Private methods

	/// <summary>
	/// Method to generate the delegate bridge class source.
	/// </summary>
	private void Generate(ref string sourceText)
	{
		// The generated text is one class holding a Variant layout, a constructor taking the host,
		// the port pointer and this event object, and one DelegateFunc_<event> method per event.
		System.Text.StringBuilder classText = new System.Text.StringBuilder();
	
		try
		{
			/* Imports */
			classText.Append("using System;\n");
			classText.Append("using System.Reflection;\n");
			classText.Append("using System.Runtime.InteropServices;\n");
			classText.Append("using Agilent.Vee.Vee2NetInterop;\n");
		
			/* Set the version of the assembly. */
			classText.Append(string.Format("[assembly:AssemblyVersionAttribute(\"{0}\")]\n", m_assemblyVersion));

			classText.Append(string.Format("public class {0}", m_delegateBridgeClassName));
			classText.Append("\n{\n");

			// Mirrors the 16-byte native VARIANT layout on 32-bit: four ushorts (8 bytes) followed
			// by two pointer-sized fields, so its address can be handed to native variant
			// marshalling.
			classText.Append("struct Variant\n");
			classText.Append("{\n");
			classText.Append("ushort vt;\n");
			classText.Append("ushort wReserved1;\n");
			classText.Append("ushort wReserved2;\n");
			classText.Append("ushort wReserved3;\n");
			classText.Append("IntPtr intPtr0;\n");
			classText.Append("IntPtr intPtr1;\n");
			classText.Append("}\n");

			/* constructor code */
			classText.Append("private Managed2Vee m_managed2Vee;\n");
			classText.Append("private IntPtr m_idNPortIntPtr;\n");
			classText.Append("private Vee2NetEvent m_vee2NetEvent;\n");
			classText.Append(string.Format("public {0}(Managed2Vee managed2Vee, IntPtr idNPortIntPtr, Vee2NetEvent vee2NetEvent)\n", 
				m_delegateBridgeClassName));
			classText.Append("{\n");
			classText.Append("m_managed2Vee = managed2Vee;\n");
			classText.Append("m_idNPortIntPtr = idNPortIntPtr;\n");
			classText.Append("m_vee2NetEvent = vee2NetEvent;\n");
			classText.Append("}\n");

			/* for each delegate/event */
			for(int eventIdx = 0; eventIdx < m_delegateTypes.Count; ++eventIdx)
			{
				// m_delegateTypes and m_eventNames are parallel lists and must have equal length
				// with matching order.
				Type delegateType = (Type)m_delegateTypes[eventIdx];
				string eventName = (string)m_eventNames[eventIdx];

				/* a method must exist for delegate types registered with a event listener */
				MethodInfo methodInfo = delegateType.GetMethod("Invoke");
	
				ParameterInfo [] parameterInfoArray = methodInfo.GetParameters(); /* get the parameters */
				int parameterCount = parameterInfoArray.Length; /* get the count of how many parameters */
                
				string returnType = null;
				bool hasReturnValue = false;
				// Case-insensitive match on the short type name, so any return type named Void is
				// treated as no return value.
				if(string.Compare(methodInfo.ReturnType.Name, "Void", true) == 0)
				{
					returnType = "void";
				}
				else
				{
					// The full name is pasted into source as written, so nested or generic return
					// types may not form valid C#.
					returnType = methodInfo.ReturnType.FullName;
					hasReturnValue = true;
				}

				/* append code */
				classText.Append(string.Format("public {0} DelegateFunc_{1}(", returnType, eventName));
				bool hasOutOrRefArguments = false;
				for(int i = 0; i < parameterCount; ++i)
				{
					string parameterTypeText = null;
					if(parameterInfoArray[i].IsOut)
					{
						hasOutOrRefArguments = true;
						// Out and ref parameter types are ByRef types; the element type is taken
						// so the keyword plus the plain type name can be emitted.
						parameterTypeText = string.Format("out {0}", parameterInfoArray[i].ParameterType.GetElementType().ToString());
					}
					else if(parameterInfoArray[i].ParameterType.IsByRef)
					{
						hasOutOrRefArguments = true;
						parameterTypeText = string.Format("ref {0}", parameterInfoArray[i].ParameterType.GetElementType().ToString());
					}
					else
					{
						parameterTypeText = parameterInfoArray[i].ParameterType.ToString();
					}

					// Parameter names are emitted unchanged and must be valid C# identifiers in
					// the generated source.
					classText.Append(string.Format("{0} {1}", parameterTypeText, parameterInfoArray[i].Name));
                    
					if(i != (parameterCount - 1))
					{
						classText.Append(", ");
					}
				}
				classText.Append(")\n");

				classText.Append("{\n");
				classText.Append("object retObj = null;\n");
				// Five slots match the argument list of CallVeeUserFunction built below: argument
				// pointers, port id, event name, return pointer, by-ref flags.
				classText.Append("Object [] parms = new Object[5];\n");
				classText.Append(string.Format("Object [] userFunctionArgs = new Object[{0}];\n", parameterCount));
				classText.Append(string.Format("IntPtr [] userFunctionArgsIntPtr = new IntPtr[{0}];\n", parameterCount));
				classText.Append(string.Format("int [] isByRefs = new int[{0}];\n", parameterCount));
				classText.Append("unsafe {\n");

				/* marshal the arguments */
				for(int i = 0; i < parameterCount; ++i)
				{
					classText.Append(string.Format("Variant var{0};\n", i));
					// Each argument is converted into a stack Variant whose address is stored, so
					// the native side reads and may overwrite it in place. An out argument is not
					// assigned yet, so its Variant starts empty.
					classText.Append(string.Format("userFunctionArgsIntPtr[{0}] = new IntPtr(&var{1});\n", i, i));
					
					classText.Append(string.Format(
						"m_vee2NetEvent.GetNativeVariantForObject({0}, \t\t\t\t\t\t\t\t\t\t\t  userFunctionArgsIntPtr[{1}]);\n", 
						parameterInfoArray[i].IsOut ? "null" : parameterInfoArray[i].Name,
						i));
					if(parameterInfoArray[i].IsOut == false && parameterInfoArray[i].ParameterType.IsByRef == false)
					{
						classText.Append(string.Format("isByRefs[{0}] = 0;\n", i));
					}
					else
					{
						// A flag of 1 tells the callee that this slot may be written back and is
						// read again after the call.
						classText.Append(string.Format("isByRefs[{0}] = 1;\n", i));
					}
				}

				/* declare retVal var */
				classText.Append("Variant varRetVal;\n");

				/* parameters for a vee usercallback */
				classText.Append("parms[0] = userFunctionArgsIntPtr;\n");
				classText.Append("parms[1] = m_idNPortIntPtr;\n");
				classText.Append(string.Format("parms[2] = \"{0}\";\n", eventName));

				/* call vee call-back */
				if(hasReturnValue)
				{
					// Without a return value the slot is IntPtr.Zero, and varRetVal is declared
					// but never read.
					classText.Append("parms[3] = new IntPtr(&varRetVal);\n");
				}
				else
				{
					classText.Append("parms[3] = IntPtr.Zero;\n");
				}

				classText.Append("parms[4] = isByRefs;\n");
				
				/* invoke the call that will set the function arguments and then call the vee user function. */
				classText.Append("Type type = m_managed2Vee.GetType();\n");
				// Late-bound call by name, so CallVeeUserFunction must stay public and an instance
				// method on the host type.
				classText.Append(
				"type.InvokeMember(\"CallVeeUserFunction\", \t\t\t\t\t\t   (BindingFlags)(BindingFlags.Public | BindingFlags.InvokeMethod | BindingFlags.Instance), \t\t\t\t\t\t   null, m_managed2Vee, parms);\n");

				if(hasReturnValue)
				{
					classText.Append("retObj = Marshal.GetObjectForNativeVariant(new IntPtr(&varRetVal));\n");
				}

				if(hasOutOrRefArguments)
				{
					classText.Append("object tmp = null;\n");

					for(int i = 0; i < parameterCount; ++i)
					{	
						if(parameterInfoArray[i].IsOut || parameterInfoArray[i].ParameterType.IsByRef)
						{
							classText.Append(string.Format(
								"tmp = Marshal.GetObjectForNativeVariant(userFunctionArgsIntPtr[{0}]);\n",
								i));

							// Out and ref arguments are copied back from their Variants after the
							// callback, by a cast to the element type; a Variant holding another
							// type makes the cast throw inside the event.
							classText.Append(string.Format(
								"{0} = ({1})tmp;\n",
								parameterInfoArray[i].Name,
								parameterInfoArray[i].ParameterType.GetElementType().ToString()));
						}
					}
				}

				classText.Append("}\n");

				if(hasReturnValue)
				{
					classText.Append(string.Format("return ({0})retObj;\n", returnType));	
				}
				else
				{
					classText.Append("return;\n");
				}

				classText.Append("}\n");
			}
			classText.Append("};\n");
		}
		catch(Exception)
		{
			// Rethrowing keeps the stack trace; the caller wraps the error in an
			// ApplicationException.
			throw;
		}

		sourceText = classText.ToString();
	}

	#endregion

	#region Private data

	string m_assemblyPathOfManaged2Vee;
	string m_assemblyVersion;
	Assembly m_sourceTypeAssembly;
	Assembly m_compiledAssembly;
	ArrayList m_delegateTypes;
	ArrayList m_eventNames;
	string m_delegateBridgeClassName;
	string m_sourceFileName;
	string m_compiledFileName;
	Exception m_exception;

	#endregion
}
