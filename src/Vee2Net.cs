/*
 * Serves a native host as a bridge to managed code: it hands out helper objects, shows type,
 * member and property dialogs, and performs late-bound construction, member calls, type lookups
 * and value conversion on objects that arrive as COM IUnknown pointers, GCHandles or native
 * VARIANT pointers. InvokeMember and InvokeStaticMember resolve a target object and a type to
 * search, then HandleInvokeMember dispatches on IDispatch-style flags and falls back to BindCustom
 * or to property getters when a plain method lookup fails. Image lists, helper objects, the
 * select-type dialog and the property form are built on first use and cached in fields. The last
 * property-form size is kept in static fields shared by every instance. Every control added
 * through AddControlToContainer gets the same ControlSite, so one design-mode switch reaches all
 * of them.
 */
#pragma warning disable 1591

public partial class Vee2Net : System.MarshalByRefObject, System.IDisposable
{
    /// <summary>
    /// Object that receives the late-bound ShowHelp calls and is handed to Vee2NetEvent when that
    /// helper is first created.
    /// </summary>
    private object m_managed2Vee;
    private string m_assemblyPathOfManaged2Vee;
    /// <summary>
    /// Created on first call to GetAssemblyReflector and reused after that; the constructor sets it
    /// to null explicitly.
    /// </summary>
    private AssemblyReflector m_reflector;
    private XMLDocParser m_xmlParser;
    private Vee2NetEvent m_vee2NetEvent;
    /// <summary>
    /// One site instance shared by every control sited in AddControlToContainer, so
    /// SetControlDesignMode changes what all of them report.
    /// </summary>
    private ControlSite m_site;
    /// <summary>
    /// Each entry is read as a byte[] of encoded image data; m_images is the decoded cache, cleared
    /// whenever this list is replaced.
    /// </summary>
    private System.Collections.ArrayList m_rawImages;
    private System.Windows.Forms.ImageList m_images;
    private System.Collections.ArrayList m_rawToolBarImages;
    private System.Windows.Forms.ImageList m_toolBarImages;
    /// <summary>
    /// Cached after the first GetSelectTypeDlg call; later calls only feed it new inputs.
    /// </summary>
    private DotNetSelectTypeDlg m_selectTypeDlg;
    private System.Windows.Forms.Form m_controlPropForm;
    private System.Windows.Forms.PropertyGrid m_controlPropGrid;
    /// <summary>
    /// Name of the property last warned about, so the same warning is not shown twice in a row;
    /// cleared when the grid gains focus.
    /// </summary>
    private string m_lastControlPropName;
    /// <summary>
    /// Set by PropertyValueChanged and returned by ShowPropertyDialog to report whether the user
    /// edited anything.
    /// </summary>
    private bool m_controlIsDirty;
    /// <summary>
    /// Both flag sets include IgnoreCase and Public, so member names match case-insensitively and
    /// non-public members are never found.
    /// </summary>
    private static System.Reflection.BindingFlags m_instanceBindingFlags;
    private static System.Reflection.BindingFlags m_staticBindingFlags;
    private static int m_secondsPerDay;
    /// <summary>
    /// Static, so the size written when a property form closes carries over to any later instance
    /// that builds its form.
    /// </summary>
    private static int m_propX;
    private static int m_propY;
    private static int m_propWidth;
    private static int m_propHeight;

    /// <summary>
    /// The reflector and parser start empty and are created on demand; only the control site is
    /// built up front.
    /// </summary>
    public Vee2Net(object managed2Vee, string assemblyPathOfManaged2Vee)
    {
        m_managed2Vee = managed2Vee;
        m_assemblyPathOfManaged2Vee = assemblyPathOfManaged2Vee;
        m_reflector = null;
        m_xmlParser = null;
        m_site = new ControlSite();
    }

    public System.Collections.ArrayList RawImages
    {
        // Replacing the raw data drops the decoded list, so the next GetImages call rebuilds it
        // from the new bytes.
        set
        {
            m_rawImages = value;
            m_images = null;
        }
    }

    /// <summary>
    /// Returns null when no raw data was set, otherwise decodes every entry once into an ImageList
    /// and returns that cached list on later calls until RawImages is set again.
    /// </summary>
    public System.Windows.Forms.ImageList GetImages()
    {
        if (m_rawImages == null)
        {
            return null;
        }
        if (m_images != null)
        {
            return m_images;
        }
        m_images = new System.Windows.Forms.ImageList();
        for (int index = 0; index < m_rawImages.Count; index++)
        {
            // The cast fails if an entry is not a byte[], and the Bitmap constructor throws if the
            // bytes are not a decodable image.
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(new System.IO.MemoryStream((byte[])m_rawImages[index]));
            // The parameterless overload lets GDI+ choose the transparent colour, unlike the
            // toolbar images, which take theirs from a pixel.
            bitmap.MakeTransparent();
            m_images.Images.Add(bitmap);
        }
        return m_images;
    }

    public System.Collections.ArrayList RawToolBarImages
    {
        set
        {
            m_rawToolBarImages = value;
            m_toolBarImages = null;
        }
    }

    /// <summary>
    /// Same caching rule as GetImages: null without raw data, built once, then reused until
    /// RawToolBarImages is set again.
    /// </summary>
    public System.Windows.Forms.ImageList GetToolBarImages()
    {
        if (m_rawToolBarImages == null)
        {
            return null;
        }
        if (m_toolBarImages != null)
        {
            return m_toolBarImages;
        }
        m_toolBarImages = new System.Windows.Forms.ImageList();
        for (int index = 0; index < m_rawToolBarImages.Count; index++)
        {
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(new System.IO.MemoryStream((byte[])m_rawToolBarImages[index]));
            // The pixel at (1,1) is treated as the background colour, so every pixel of that exact
            // colour becomes transparent; images must be at least 2 by 2 pixels for this call to
            // succeed.
            System.Drawing.Color transparentColor = bitmap.GetPixel(1, 1);
            bitmap.MakeTransparent(transparentColor);
            m_toolBarImages.Images.Add(bitmap);
        }
        return m_toolBarImages;
    }

    /// <summary>
    /// Returning null gives this remoted object an unlimited lease, so its proxy is not
    /// disconnected when the default lease time runs out.
    /// </summary>
    public override object InitializeLifetimeService()
    {
        return null;
    }

    public AssemblyReflector GetAssemblyReflector()
    {
        if (m_reflector == null)
        {
            m_reflector = new AssemblyReflector();
        }
        return m_reflector;
    }

    public XMLDocParser GetXMLDocParser()
    {
        if (m_xmlParser == null)
        {
            m_xmlParser = new XMLDocParser();
        }
        return m_xmlParser;
    }

    /// <summary>
    /// The event helper gets the same host object and assembly path that this instance was built
    /// with.
    /// </summary>
    public Vee2NetEvent GetVee2NetEvent()
    {
        if (m_vee2NetEvent == null)
        {
            m_vee2NetEvent = new Vee2NetEvent(m_managed2Vee, m_assemblyPathOfManaged2Vee);
        }
        return m_vee2NetEvent;
    }

    public object GetManaged2Vee()
    {
        return m_managed2Vee;
    }

    /// <summary>
    /// Late-bound call to a public instance method named ShowHelp on the host object; reflection
    /// picks the overload that takes these six arguments.
    /// </summary>
    public void ShowHelp(System.IntPtr intPtrHwnd, string assemblyName, string memberType, string nspace, string className, string name)
    {
        System.Type managedType = m_managed2Vee.GetType();
        object[] helpArgs = new object[] { intPtrHwnd, assemblyName, memberType, nspace, className, name };
        managedType.InvokeMember("ShowHelp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod, null, m_managed2Vee, helpArgs);
    }

    /// <summary>
    /// Same late-bound route as the six-argument overload, but passing only a topic string, so a
    /// one-argument ShowHelp must exist on the host object.
    /// </summary>
    public void ShowHelp(string helpTopic)
    {
        System.Type managedType = m_managed2Vee.GetType();
        object[] helpArgs = new object[] { helpTopic };
        managedType.InvokeMember("ShowHelp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod, null, m_managed2Vee, helpArgs);
    }

    /// <summary>
    /// The native pointer is read as an array of tagASSEMBLYINFO structures; the first call builds
    /// the dialog with both image lists, and later calls reuse it and only replace its inputs.
    /// </summary>
    public unsafe DotNetSelectTypeDlg GetSelectTypeDlg(System.IntPtr intPtrAssemblyInfos, string selectedDotNetPath)
    {
        tagASSEMBLYINFO* assemblyInfos = (tagASSEMBLYINFO*)intPtrAssemblyInfos.ToPointer();
        if (m_selectTypeDlg == null)
        {
            m_selectTypeDlg = new DotNetSelectTypeDlg(this, assemblyInfos, selectedDotNetPath, this.GetImages(), this.GetToolBarImages());
            m_selectTypeDlg.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        }
        else
        {
            m_selectTypeDlg.SetInputs(assemblyInfos, selectedDotNetPath);
        }
        return m_selectTypeDlg;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public bool ShowDotNetSelectTypeDlg(System.IntPtr intPtrAssemblyInfos, string selectedDotNetPath, ref string assemblyQualifiedName, ref string assemblyFilePath)
    {
        DotNetSelectTypeDlg dialog = this.GetSelectTypeDlg(intPtrAssemblyInfos, selectedDotNetPath);
        if (dialog == null)
        {
            return false;
        }
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            assemblyQualifiedName = dialog.AssemblyQualifiedName;
            assemblyFilePath = dialog.AssemblyFilePath;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns a GCHandle, as an IntPtr, to the member dialog so the caller can pass it back to
    /// reopen the same dialog. With Zero a new dialog is built and a handle allocated; on OK the
    /// handle is returned and stays allocated, and on cancel a handle created here is freed while
    /// one passed in is left alone. In both cancel cases Zero is returned.
    /// </summary>
    public System.IntPtr ShowDotNetSelectMemberDlg(System.IntPtr aGCHandle, string assemblyQualifiedName, string assemblyFilePath, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool isIVICOM, ref string memberInfo, ref string prefix, ref bool isSet, ref bool isStatic, string assemblyDisplayedName)
    {
        DotNetSelectMemberDlg dialog;
        bool handleCreated = false;
        if (aGCHandle == System.IntPtr.Zero)
        {
            System.Type type = this.GetTypeByQualifiedName(assemblyQualifiedName, assemblyDisplayedName);
            dialog = new DotNetSelectMemberDlg(this, type, assemblyFilePath, isIVICOM, this.GetImages(), this.GetToolBarImages());
            dialog.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            // The handle keeps the dialog reachable after this call returns, since no managed
            // field refers to it.
            aGCHandle = System.Runtime.InteropServices.GCHandle.ToIntPtr(System.Runtime.InteropServices.GCHandle.Alloc(dialog));
            handleCreated = true;
        }
        else
        {
            dialog = (DotNetSelectMemberDlg)System.Runtime.InteropServices.GCHandle.FromIntPtr(aGCHandle).Target;
        }
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            memberInfo = dialog.MemberInfoStr;
            prefix = dialog.Prefix;
            isSet = dialog.IsSet;
            isStatic = dialog.IsStaticMember;
            return aGCHandle;
        }
        if (handleCreated)
        {
            System.Runtime.InteropServices.GCHandle.FromIntPtr(aGCHandle).Free();
        }
        return System.IntPtr.Zero;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public bool ShowDotNetEditMemberDlg(string assemblyQualifiedName, string assemblyFilePath, string memberInfoStr, System.Collections.ArrayList paramStrList, string prefix, string addrString, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool performQuery, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool performReset, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool isSet, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool isStatic, ref bool isNOPClicked, ref System.Collections.ArrayList code, ref System.Collections.ArrayList terminalNames, ref System.Collections.ArrayList terminalDirections, ref System.Collections.ArrayList terminalTypes, ref System.Collections.ArrayList terminalShapes, string assemblyDisplayedName)
    {
        // Cleared first, so a cancelled dialog or an exception from the type lookup leaves the
        // caller with null code.
        code = null;
        System.Type type = this.GetTypeByQualifiedName(assemblyQualifiedName, assemblyDisplayedName);
        DotNetEditMemberDlg dialog = new DotNetEditMemberDlg(this, type, assemblyFilePath, memberInfoStr, prefix, addrString, performQuery, performReset, isSet, isStatic);
        dialog.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        // The incoming terminal names seed the dialog; on OK they are replaced by the dialog's
        // list, and on cancel the caller's list is left as it was.
        dialog.TerminalNames = terminalNames;
        dialog.ParamStrList = paramStrList;
        dialog.IsSet = isSet;
        dialog.IsStaticMember = isStatic;
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            isNOPClicked = dialog.isNOPClicked;
            code = dialog.Code;
            terminalNames = dialog.TerminalNames;
            terminalDirections = dialog.TerminalDirections;
            terminalTypes = dialog.TerminalTypes;
            terminalShapes = dialog.TerminalShapes;
            // The dialog is disposed on both paths, so its results are copied out before disposal.
            dialog.Dispose();
            return true;
        }
        dialog.Dispose();
        return false;
    }

    /// <summary>
    /// Each of the first numInArgs entries of args points to a native VARIANT, converted to a
    /// managed object and passed to the constructor. The type is found case-insensitively, and the
    /// new object is returned as an IUnknown pointer whose reference count has been raised.
    /// </summary>
    public System.IntPtr CreateInstance(string assemblyName, string className, System.IntPtr[] args, int numInArgs)
    {
        object[] constructorArgs = new object[numInArgs];
        for (int index = 0; index < numInArgs; index++)
        {
            constructorArgs[index] = System.Runtime.InteropServices.Marshal.GetObjectForNativeVariant(args[index]);
        }
        object instance = System.AppDomain.CurrentDomain.CreateInstanceAndUnwrap(assemblyName, className, true, System.Reflection.BindingFlags.Default, null, constructorArgs, null, null);
        return System.Runtime.InteropServices.Marshal.GetIUnknownForObject(instance);
    }

    /// <summary>
    /// Resolves the call target from pUnkIntPtr, or from pDispIntPtr when the first is Zero, and
    /// returns without effect when neither is set. The type searched for the member is chosen in
    /// this order: the Type behind the pDeclaredTypeIntPtr GCHandle, then reflectionTypeName, then
    /// the object's own runtime type.
    /// </summary>
    public void InvokeMember(System.IntPtr pDeclaredTypeIntPtr, string reflectionTypeName, System.IntPtr pUnkIntPtr, System.IntPtr pDispIntPtr, ref short wFlags, string memberName, System.IntPtr[] args, int numInArgs, int numOutArgs, System.IntPtr varReturnIntPtr, ref string pReturnTypeName)
    {
        System.Type declaredType = null;
        System.Type reflectionType = null;
        if (pDeclaredTypeIntPtr != System.IntPtr.Zero)
        {
            declaredType = (System.Type)System.Runtime.InteropServices.GCHandle.FromIntPtr(pDeclaredTypeIntPtr).Target;
        }
        if (!string.IsNullOrEmpty(reflectionTypeName))
        {
            // A name that cannot be resolved gives null here rather than an exception, and the
            // search moves on to the next source of type.
            reflectionType = System.Type.GetType(reflectionTypeName, false, true);
        }

        object target;
        if (pUnkIntPtr != System.IntPtr.Zero)
        {
            target = System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(pUnkIntPtr);
        }
        else if (pDispIntPtr != System.IntPtr.Zero)
        {
            target = System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(pDispIntPtr);
        }
        else
        {
            return;
        }
        if (target == null)
        {
            return;
        }

        bool isComObject = System.Runtime.InteropServices.Marshal.IsComObject(target);
        // A bare System.__ComObject carries no member metadata, so it is first rewrapped, where
        // possible, in a typed interop class found among the loaded assemblies.
        if (isComObject && target.GetType() == System.Type.GetType("System.__ComObject"))
        {
            target = this.UpCastComObject(target);
        }
        System.Type objectType = target.GetType();

        System.Type memberType;
        if (declaredType != null)
        {
            memberType = declaredType;
        }
        else if (reflectionType != null)
        {
            memberType = reflectionType;
        }
        else
        {
            memberType = objectType;
        }

        // For a COM target whose chosen type carries CoClassAttribute, members are looked up on
        // the named coclass instead of the interface.
        if (isComObject)
        {
            object[] attributes = memberType.GetCustomAttributes(typeof(System.Runtime.InteropServices.CoClassAttribute), false);
            if (attributes != null && attributes.Length > 0)
            {
                System.Runtime.InteropServices.CoClassAttribute coClass = attributes[0] as System.Runtime.InteropServices.CoClassAttribute;
                if (coClass != null)
                {
                    memberType = coClass.CoClass;
                }
            }
        }
        this.HandleInvokeMember(memberType, objectType, target, isComObject, ref wFlags, memberName, args, numInArgs, numOutArgs, varReturnIntPtr, ref pReturnTypeName);
    }

    /// <summary>
    /// The IUnknown must be a System.Type; it serves as both the search type and the object type,
    /// with a null target, so HandleInvokeMember uses the static binding flags. Anything else is
    /// ignored silently.
    /// </summary>
    public void InvokeStaticMember(System.IntPtr pUnkTypeIntPtr, ref short wFlags, string memberName, System.IntPtr[] args, int numInArgs, int numOutArgs, System.IntPtr varReturnIntPtr, ref string pReturnTypeName)
    {
        System.Type type = System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(pUnkTypeIntPtr) as System.Type;
        if (type != null)
        {
            this.HandleInvokeMember(type, type, null, false, ref wFlags, memberName, args, numInArgs, numOutArgs, varReturnIntPtr, ref pReturnTypeName);
        }
    }

    /// <summary>
    /// Turns a Type held by a GCHandle into an IUnknown pointer for the native side; the handle
    /// itself is not freed.
    /// </summary>
    public System.IntPtr GetIUnknownFromType(System.IntPtr pTypeIntPtr)
    {
        System.Type type = (System.Type)System.Runtime.InteropServices.GCHandle.FromIntPtr(pTypeIntPtr).Target;
        return System.Runtime.InteropServices.Marshal.GetIUnknownForObject(type);
    }

    /// <summary>
    /// Tries namespacedClassType against each assembly name in list order, case-insensitively, and
    /// stops at the first hit; with an empty list or no match a TypeLoadException is thrown.
    /// </summary>
    public System.IntPtr LoadType(string namespacedClassType, System.Collections.ArrayList assemblyNames)
    {
        System.Type type = null;
        int count = assemblyNames.Count;
        for (int index = 0; index < count; index++)
        {
            // Builds a name such as "NS.Widget, WidgetLib" for each candidate.
            type = System.Type.GetType(namespacedClassType + ", " + assemblyNames[index], false, true);
            if (type != null)
            {
                break;
            }
        }
        if (type == null)
        {
            throw new System.TypeLoadException(string.Format("Failed to load type: {0}", namespacedClassType));
        }
        return System.Runtime.InteropServices.Marshal.GetIUnknownForObject(type);
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public bool IsConvertToClrTypeSupported(System.IntPtr clrTypeIUnkIntPtr, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool isType)
    {
        object clrObject = System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(clrTypeIUnkIntPtr);
        if (clrObject == null)
        {
            return false;
        }
        System.Type type;
        if (isType)
        {
            type = (System.Type)clrObject;
        }
        else
        {
            type = clrObject.GetType();
        }
        if (type.IsArray)
        {
            return false;
        }
        if (!type.IsPrimitive && !type.IsEnum && !type.Equals(typeof(string)) && !type.Equals(typeof(decimal)) && !type.Equals(typeof(System.DateTime)) && !type.Equals(typeof(object)))
        {
            return false;
        }
        return !type.Equals(typeof(System.IntPtr)) && !type.Equals(typeof(System.UIntPtr));
    }

    /// <summary>
    /// Converts the value in a native VARIANT to targetType and returns it as an IUnknown pointer.
    /// Arrays are converted element by element into a new array of the same shape; a double becomes
    /// a DateTime through VeeTimeToDotNetTime; enums are parsed from the value's string form;
    /// everything else goes through Convert.ChangeType, which throws when no conversion exists.
    /// </summary>
    public System.IntPtr ConvertToClrType(System.IntPtr clrTypeIUnkIntPtr, System.IntPtr vFromIntPtr, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool isTypeObject)
    {
        object fromValue = System.Runtime.InteropServices.Marshal.GetObjectForNativeVariant(vFromIntPtr);
        object clrObject = System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(clrTypeIUnkIntPtr);
        System.Type targetType;
        if (isTypeObject)
        {
            targetType = (System.Type)clrObject;
        }
        else
        {
            targetType = clrObject.GetType();
        }

        object result;
        if (fromValue.GetType().IsArray)
        {
            System.Array fromArray = (System.Array)fromValue;
            int rank = fromArray.Rank;
            int[] lengths = new int[rank];
            // Product of all dimension lengths; a zero-length dimension makes it 0, so the loop
            // below never runs and an empty array of the target type is returned.
            int totalLength = 1;
            for (int dimension = 0; dimension < rank; dimension++)
            {
                lengths[dimension] = fromArray.GetLength(dimension);
                totalLength = lengths[dimension] * totalLength;
            }
            System.Array resultArray = System.Array.CreateInstance(targetType, lengths);
            result = resultArray;
            int[] indices = new int[rank];
            // Each linear index is split into per-dimension indices with dimension 0 varying
            // fastest; for lengths [2,3], index 4 gives 4%2=0 with 2 left over, then 2%3=2, so
            // element (0,2) is converted.
            for (int linearIndex = 0; linearIndex < totalLength; linearIndex++)
            {
                int remainder = linearIndex;
                for (int dimension = 0; dimension < rank; dimension++)
                {
                    int length = fromArray.GetLength(dimension);
                    indices[dimension] = remainder % length;
                    remainder = remainder / length;
                }
                // The double-to-DateTime rule is checked against the source array's element type,
                // so it applies only to arrays declared as double, not to object arrays that
                // happen to hold doubles.
                if (System.Type.GetTypeCode(targetType) == System.TypeCode.DateTime && System.Type.GetTypeCode(fromArray.GetType().GetElementType()) == System.TypeCode.Double)
                {
                    resultArray.SetValue(this.VeeTimeToDotNetTime(fromArray.GetValue(indices)), indices);
                }
                else
                {
                    resultArray.SetValue(System.Convert.ChangeType(fromArray.GetValue(indices), targetType), indices);
                }
            }
        }
        else if (System.Type.GetTypeCode(targetType) == System.TypeCode.DateTime && System.Type.GetTypeCode(fromValue.GetType()) == System.TypeCode.Double)
        {
            result = this.VeeTimeToDotNetTime(fromValue);
        }
        else if (targetType.IsEnum)
        {
            // Parsing the string form accepts either a member name, matched case-sensitively, or a
            // numeric value, so the value 2 becomes "2" and then the enum member with value 2.
            result = System.Enum.Parse(targetType, fromValue.ToString());
        }
        else
        {
            result = System.Convert.ChangeType(fromValue, targetType);
        }
        return System.Runtime.InteropServices.Marshal.GetIUnknownForObject(result);
    }

    /// <summary>
    /// Case-insensitive lookup; null when the name cannot be resolved from the assemblies visible
    /// to Type.GetType.
    /// </summary>
    public string GetAssemblyQualifiedName(string typeName)
    {
        System.Type type = System.Type.GetType(typeName, false, true);
        if (type != null)
        {
            return type.AssemblyQualifiedName;
        }
        return null;
    }

    public void PropGrid_PropertyValueChanged(object sender, System.Windows.Forms.PropertyValueChangedEventArgs e)
    {
        m_controlIsDirty = true;
    }

    /// <summary>
    /// Focus returning to the grid clears the last warned name, so the next check may warn again
    /// for the same property.
    /// </summary>
    public void PropGrid_Enter(object sender, System.EventArgs e)
    {
        m_lastControlPropName = null;
    }

    /// <summary>
    /// On leaving the grid, warns when the selected property cannot be kept in control state: its
    /// converter must go both to and from string, or both to and from byte[], or its type must
    /// implement ISerializable. The check is skipped when nothing is selected or the property is
    /// the one last warned about.
    /// </summary>
    public void PropGrid_Validating(object sender, System.ComponentModel.CancelEventArgs e)
    {
        System.Windows.Forms.GridItem selectedItem = ((System.Windows.Forms.PropertyGrid)sender).SelectedGridItem;
        if (selectedItem == null)
        {
            return;
        }
        System.ComponentModel.PropertyDescriptor descriptor = selectedItem.PropertyDescriptor;
        if (descriptor == null || string.Compare(m_lastControlPropName, descriptor.Name) == 0)
        {
            return;
        }
        System.ComponentModel.TypeConverter converter = descriptor.Converter;
        System.Type stringType = typeof(string);
        System.Type byteArrayType = typeof(byte[]);
        bool convertsToString = converter.CanConvertFrom(stringType) && converter.CanConvertTo(stringType);
        bool convertsToBytes = converter.CanConvertFrom(byteArrayType) && converter.CanConvertTo(byteArrayType);
        if (!convertsToString && !convertsToBytes && !typeof(System.Runtime.Serialization.ISerializable).IsAssignableFrom(descriptor.PropertyType))
        {
            System.Windows.Forms.MessageBox.Show(string.Format("Any change to the property \"{0}\" through the Control Properties dialog will not be saved.{1}{2}{3}{4}",
                descriptor.Name,
                System.Environment.NewLine,
                "Only types that can be converted to Byte array or String or types that implement ISerializable can be saved to control state.",
                System.Environment.NewLine,
                "Please write the corresponding .NET code with Formula or .NET Operation Builder instead."), "VEE Caution");
            // Remembered so the warning is not repeated for this property until the grid is
            // entered again.
            m_lastControlPropName = descriptor.Name;
        }
    }

    /// <summary>
    /// Applies the same saveability check as PropGrid_Validating when the selection moves; the
    /// first selection, when nothing was selected before, is skipped, so merely opening the grid
    /// never warns.
    /// </summary>
    public void PropGrid_SelectedGridItemChanged(object sender, System.Windows.Forms.SelectedGridItemChangedEventArgs e)
    {
        if (e.OldSelection == null)
        {
            return;
        }
        System.ComponentModel.PropertyDescriptor descriptor = e.NewSelection != null ? e.NewSelection.PropertyDescriptor : null;
        if (descriptor == null || m_lastControlPropName == descriptor.Name)
        {
            return;
        }
        System.ComponentModel.TypeConverter converter = descriptor.Converter;
        System.Type stringType = typeof(string);
        System.Type byteArrayType = typeof(byte[]);
        bool convertsToString = converter.CanConvertFrom(stringType) && converter.CanConvertTo(stringType);
        bool convertsToBytes = converter.CanConvertFrom(byteArrayType) && converter.CanConvertTo(byteArrayType);
        if (!convertsToString && !convertsToBytes && !typeof(System.Runtime.Serialization.ISerializable).IsAssignableFrom(descriptor.PropertyType))
        {
            System.Windows.Forms.MessageBox.Show(string.Format("Any change to the property \"{0}\" through the Control Properties dialog will not be saved.{1}{2}{3}{4}",
                descriptor.Name,
                System.Environment.NewLine,
                "Only types that can be converted to Byte array or String or types that implement ISerializable can be saved to control state.",
                System.Environment.NewLine,
                "Please write the corresponding .NET code with Formula or .NET Operation Builder instead."), "VEE Caution");
            m_lastControlPropName = descriptor.Name;
        }
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public bool ShowPropertyDialog(System.IntPtr intPtrIUnk, string objectName)
    {
        // Reset before showing, because PropGrid_PropertyValueChanged only ever sets it to true.
        m_controlIsDirty = false;
        object control = System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(intPtrIUnk);
        if (m_controlPropForm == null)
        {
            this.CreateControlPropForm();
            // Handlers are attached once, with the grid that later showings reuse.
            m_controlPropGrid.PropertyValueChanged += this.PropGrid_PropertyValueChanged;
            m_controlPropGrid.SelectedGridItemChanged += this.PropGrid_SelectedGridItemChanged;
            m_controlPropGrid.Validating += this.PropGrid_Validating;
            m_controlPropGrid.Enter += this.PropGrid_Enter;
        }
        // Assigned after the handlers are attached, so reuse of the form always shows the current
        // object.
        m_controlPropGrid.SelectedObject = control;
        m_controlPropForm.Text = objectName + " Properties";
        // The dialog result is ignored; the dirty flag alone decides the return value.
        m_controlPropForm.ShowDialog();
        m_propWidth = m_controlPropForm.Size.Width;
        m_propHeight = m_controlPropForm.Size.Height;
        m_propX = m_controlPropForm.Location.X;
        m_propY = m_controlPropForm.Location.Y;
        return m_controlIsDirty;
    }

    public System.IntPtr CreateContainerControl()
    {
        // Returns a new empty Panel as an IUnknown pointer, to be used as the container in
        // AddControlToContainer.
        return System.Runtime.InteropServices.Marshal.GetIUnknownForObject(new System.Windows.Forms.Panel());
    }

    /// <summary>
    /// Disposes the object only when it is a Control; other objects are left untouched.
    /// </summary>
    public void DisposeDotNetControl(System.IntPtr intPtrUnk)
    {
        System.Windows.Forms.Control control = System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(intPtrUnk) as System.Windows.Forms.Control;
        if (control != null)
        {
            control.Dispose();
        }
    }

    /// <summary>
    /// Disposes any IDisposable object; other objects are ignored without error.
    /// </summary>
    public void TryDisposeDotNetObject(System.IntPtr intPtrUnk)
    {
        System.IDisposable disposable = System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(intPtrUnk) as System.IDisposable;
        if (disposable != null)
        {
            disposable.Dispose();
        }
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public bool AddControlToContainer(System.IntPtr intPtrIUnkContainer, System.IntPtr intPtrIUnkControl)
    {
        System.Windows.Forms.Control container = (System.Windows.Forms.Control)System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(intPtrIUnkContainer);
        System.Windows.Forms.Control control = (System.Windows.Forms.Control)System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(intPtrIUnkControl);
        try
        {
            container.Controls.Add(control);
        }
        catch (System.Exception)
        {
            return false;
        }
        // Siting with the shared site after a successful add lets SetControlDesignMode later
        // toggle design mode for this control together with all the others.
        control.Site = m_site;
        return true;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public bool RemoveControlFromContainer(System.IntPtr intPtrIUnkContainer, System.IntPtr intPtrIUnkControl)
    {
        System.Windows.Forms.Control container = (System.Windows.Forms.Control)System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(intPtrIUnkContainer);
        System.Windows.Forms.Control control = (System.Windows.Forms.Control)System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(intPtrIUnkControl);
        try
        {
            container.Controls.Remove(control);
        }
        catch (System.Exception)
        {
            return false;
        }
        return true;
    }

    public void SetControlDesignMode([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool designMode)
    {
        m_site.DesignMode = designMode;
    }

    /// <summary>
    /// Reports the control's current size in pixels; a non-Control object makes the cast throw.
    /// </summary>
    public System.Drawing.Size GetControlExtent(System.IntPtr intPtrIUnkControl)
    {
        return ((System.Windows.Forms.Control)System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(intPtrIUnkControl)).Size;
    }

    /// <summary>
    /// Sizes the control to fill its container exactly; the location is not changed.
    /// </summary>
    public void UpdateControlExtent(System.IntPtr intPtrIUnkContainer, System.IntPtr intPtrIUnkControl)
    {
        System.Windows.Forms.Control container = (System.Windows.Forms.Control)System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(intPtrIUnkContainer);
        System.Windows.Forms.Control control = (System.Windows.Forms.Control)System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(intPtrIUnkControl);
        control.Size = container.Size;
    }

    /// <summary>
    /// Null for a Zero pointer or a null object, otherwise the assembly-qualified name of the
    /// object's runtime type.
    /// </summary>
    public string GetAssemblyQualifiedNameFromIUnknown(System.IntPtr intPtrIUnk)
    {
        if (intPtrIUnk == System.IntPtr.Zero)
        {
            return null;
        }
        object instance = System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(intPtrIUnk);
        if (instance != null)
        {
            return instance.GetType().AssemblyQualifiedName;
        }
        return null;
    }

    /// <summary>
    /// Builds a PropertyGrid at the given bounds showing the object, writes its native window
    /// handle through intPtrWindowHandle and returns a GCHandle to the grid. Reading Handle forces
    /// the window to be created, and the grid stays reachable only through the returned handle, so
    /// it lives until that handle is freed.
    /// </summary>
    public unsafe System.IntPtr GetPropertyGrid(System.IntPtr* intPtrWindowHandle, System.IntPtr intPtrIUnk, int x, int y, int width, int height)
    {
        System.Windows.Forms.PropertyGrid propertyGrid = new System.Windows.Forms.PropertyGrid();
        propertyGrid.SetBounds(x, y, width, height);
        propertyGrid.SelectedObject = System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(intPtrIUnk);
        *intPtrWindowHandle = propertyGrid.Handle;
        return System.Runtime.InteropServices.GCHandle.ToIntPtr(System.Runtime.InteropServices.GCHandle.Alloc(propertyGrid));
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public bool CastComObjToDotNetObj(System.IntPtr pIUnknown, System.IntPtr pType)
    {
        System.Type type = (System.Type)System.Runtime.InteropServices.GCHandle.FromIntPtr(pType).Target;
        bool result = false;
        try
        {
            System.IntPtr pInterface = System.Runtime.InteropServices.Marshal.GetComInterfaceForObject(System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(pIUnknown), type);
            if (pInterface != System.IntPtr.Zero)
            {
                // GetComInterfaceForObject adds a reference to the returned interface, so it is
                // released once the test has succeeded.
                System.Runtime.InteropServices.Marshal.Release(pInterface);
                result = true;
            }
        }
        catch (System.Exception)
        {
            result = false;
        }
        return result;
    }

    /// <summary>
    /// Invokes memberName on pObj, or a static member when pObj is null, with the first numInArgs
    /// VARIANTs as arguments. It writes by-reference arguments back and stores any return value in
    /// varReturnIntPtr. wFlags is updated to DispatchPropertyGet when a method-style call was
    /// served as a property read, so the caller can see that.
    /// </summary>
    private void HandleInvokeMember(System.Type pType, System.Type pObjType, object pObj, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool isComObject, ref short wFlags, string memberName, System.IntPtr[] args, int numInArgs, int numOutArgs, System.IntPtr varReturnIntPtr, ref string pReturnTypeName)
    {
        // The values match IDispatch's DISPATCH_METHOD, DISPATCH_PROPERTYGET and
        // DISPATCH_PROPERTYPUT, and VT_BYREF in a VARIANT's type field.
        const short DispatchMethod = 1;
        const short DispatchPropertyGet = 2;
        const short DispatchPropertyPut = 4;
        const short VariantByRef = 0x4000;

        object returnValue = null;
        System.Type returnType = null;
        System.Reflection.BindingFlags flags = pObj != null ? m_instanceBindingFlags : m_staticBindingFlags;

        object[] parameters = new object[numInArgs];
        for (int index = 0; index < numInArgs; index++)
        {
            parameters[index] = System.Runtime.InteropServices.Marshal.GetObjectForNativeVariant(args[index]);
        }
        System.Type[] parameterTypes = new System.Type[numInArgs];
        for (int index = 0; index < numInArgs; index++)
        {
            // A null argument is typed as object, so an exact GetMethod lookup then only matches a
            // parameter declared as object in that position.
            parameterTypes[index] = parameters[index] != null ? parameters[index].GetType() : typeof(object);
        }

        // A COM object still in its bare __ComObject wrapper is rewrapped in a concrete class
        // type: an interface type such as "NS.Widget, WidgetLib" becomes "NS.WidgetClass,
        // WidgetLib", while a type already ending in Class is used directly. If no such class type
        // loads, the bare wrapper is kept.
        if (pObj != null && isComObject && pObjType.Equals(System.Type.GetType("System.__ComObject")))
        {
            if (!pType.FullName.EndsWith("Class"))
            {
                string qualifiedName = pType.AssemblyQualifiedName;
                int commaIndex = qualifiedName.IndexOf(",");
                string classTypeName = qualifiedName.Substring(0, commaIndex);
                classTypeName = classTypeName + "Class";
                classTypeName = classTypeName + qualifiedName.Substring(commaIndex);
                System.Type classType = System.Type.GetType(classTypeName, false, true);
                if (classType != null)
                {
                    pObj = System.Runtime.InteropServices.Marshal.CreateWrapperOfType(pObj, classType);
                }
            }
            else
            {
                pObj = System.Runtime.InteropServices.Marshal.CreateWrapperOfType(pObj, pType);
            }
        }

        // A value of exactly 4 is a put, exactly 2 a get, and any value with bit 1 set a method
        // call. Any other value invokes nothing, and only the by-reference write-back below runs.
        short invokeFlags = wFlags;
        if (invokeFlags == DispatchPropertyPut)
        {
            // COM targets use the property's public setter directly, so a property without one
            // fails with MissingMemberException instead of going through the default binder.
            if (isComObject)
            {
                System.Reflection.PropertyInfo property = pType.GetProperty(memberName, flags | System.Reflection.BindingFlags.SetProperty);
                if (property == null)
                {
                    throw new System.MissingMemberException();
                }
                System.Reflection.MethodInfo setter = property.GetSetMethod();
                if (setter == null)
                {
                    throw new System.MissingMemberException("There is no set method.");
                }
                returnValue = setter.Invoke(pObj, parameters);
                returnType = setter.ReturnType;
            }
            else if (numInArgs > 1)
            {
                returnValue = pType.InvokeMember(memberName, flags | System.Reflection.BindingFlags.SetProperty, null, pObj, parameters, null);
            }
            else if (numInArgs == 1)
            {
                returnValue = pType.InvokeMember(memberName, flags | System.Reflection.BindingFlags.SetField | System.Reflection.BindingFlags.SetProperty, null, pObj, parameters, null);
            }
            else
            {
                throw new System.MissingMemberException();
            }
        }
        else if (invokeFlags == DispatchPropertyGet)
        {
            if (isComObject)
            {
                System.Reflection.PropertyInfo property = pType.GetProperty(memberName, flags | System.Reflection.BindingFlags.GetProperty);
                if (property == null)
                {
                    throw new System.MissingMemberException();
                }
                System.Reflection.MethodInfo getter = property.GetGetMethod();
                if (getter == null)
                {
                    throw new System.MissingMemberException();
                }
                returnValue = getter.Invoke(pObj, parameters);
                returnType = getter.ReturnType;
            }
            else
            {
                returnValue = pType.InvokeMember(memberName, flags | System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.GetProperty, null, pObj, parameters, null);
            }
        }
        else if ((invokeFlags & DispatchMethod) == DispatchMethod)
        {
            // With arguments, a call named Item, matched case-insensitively, is first tried as an
            // indexed property read. On success wFlags becomes DispatchPropertyGet, which skips
            // the method search below; if the read fails, the normal method lookup follows.
            if (numInArgs > 0 && string.Compare(memberName, "Item", true) == 0)
            {
                if (!isComObject)
                {
                    try
                    {
                        returnValue = pType.InvokeMember(memberName, flags | System.Reflection.BindingFlags.GetProperty, null, pObj, parameters, null);
                        wFlags = DispatchPropertyGet;
                    }
                    catch (System.MissingMemberException)
                    {
                    }
                }
                else
                {
                    System.Reflection.PropertyInfo property = pType.GetProperty(memberName, flags | System.Reflection.BindingFlags.GetProperty);
                    if (property != null)
                    {
                        System.Reflection.MethodInfo getter = property.GetGetMethod();
                        if (getter == null)
                        {
                            throw new System.MissingMemberException("There is no get method.");
                        }
                        returnValue = getter.Invoke(pObj, parameters);
                        returnType = getter.ReturnType;
                        wFlags = DispatchPropertyGet;
                    }
                }
            }

            // Skipped only when the Item path above already produced a property read.
            if (wFlags != DispatchPropertyGet)
            {
                System.Reflection.BindingFlags methodFlags = flags | System.Reflection.BindingFlags.InvokeMethod;
                // Exact lookup on the argument types seen at run time; for example int and string
                // arguments match only an overload declared exactly as (int, string).
                System.Reflection.MethodInfo method = pType.GetMethod(memberName, methodFlags, null, parameterTypes, null);
                if (method != null)
                {
                    returnValue = method.Invoke(pObj, parameters);
                    if (isComObject)
                    {
                        returnType = method.ReturnType;
                    }
                }
                else if (isComObject)
                {
                    bool handled = false;
                    System.Reflection.MemberInfo[] members = pType.GetMember(memberName, flags);
                    if (members != null)
                    {
                        if (members.Length > 1)
                        {
                            this.BindCustom(members, pObj, numInArgs, parameterTypes, parameters, ref returnValue, ref returnType);
                            handled = true;
                        }
                        else if (members.Length == 1)
                        {
                            System.Reflection.MethodInfo singleMethod = members[0] as System.Reflection.MethodInfo;
                            if (singleMethod != null)
                            {
                                try
                                {
                                    returnValue = singleMethod.Invoke(pObj, parameters);
                                    returnType = singleMethod.ReturnType;
                                }
                                catch (System.Reflection.TargetParameterCountException)
                                {
                                    returnValue = pType.InvokeMember(memberName, flags | System.Reflection.BindingFlags.InvokeMethod, null, pObj, parameters, null);
                                }
                                handled = true;
                            }
                        }
                    }
                    if (!handled)
                    {
                        System.Reflection.PropertyInfo property = pType.GetProperty(memberName, flags | System.Reflection.BindingFlags.GetProperty);
                        if (property == null)
                        {
                            throw new System.MissingMemberException();
                        }
                        System.Reflection.MethodInfo getter = property.GetGetMethod();
                        if (getter == null)
                        {
                            throw new System.MissingMemberException("There is no get method.");
                        }
                        returnValue = getter.Invoke(pObj, parameters);
                        returnType = getter.ReturnType;
                        wFlags = DispatchPropertyGet;
                    }
                }
                else
                {
                    // Outside COM, the default binder may apply conversions. When no method fits
                    // and there are arguments, the name is retried as an indexed property read;
                    // with no arguments the MissingMethodException is rethrown.
                    try
                    {
                        returnValue = pType.InvokeMember(memberName, methodFlags, null, pObj, parameters, null);
                    }
                    catch (System.MissingMethodException)
                    {
                        if (numInArgs == 0)
                        {
                            throw;
                        }
                        returnValue = pType.InvokeMember(memberName, flags | System.Reflection.BindingFlags.GetProperty, null, pObj, parameters, null);
                        wFlags = DispatchPropertyGet;
                    }
                }
            }
        }

        // The first two bytes of each native VARIANT hold its type tag; when VT_BYREF is set, the
        // possibly updated argument is passed to HandleReturnValue with the slot at index +
        // numInArgs, so out slots follow the in slots in args.
        for (int index = 0; index < numInArgs; index++)
        {
            if ((System.Runtime.InteropServices.Marshal.ReadInt16(args[index]) & VariantByRef) != 0)
            {
                this.HandleReturnValue(parameters[index], args[index + numInArgs]);
            }
        }
        // A null return value leaves varReturnIntPtr untouched. The return type is recorded only
        // on the COM paths, so pReturnTypeName changes only for COM targets whose member returns
        // an imported interface.
        if (returnValue != null)
        {
            this.HandleReturnValue(returnValue, varReturnIntPtr);
            if (returnType != null && returnType.IsImport && returnType.IsInterface)
            {
                pReturnTypeName = returnType.AssemblyQualifiedName;
            }
        }
    }

    /// <summary>
    /// Picks the first method in mis whose parameter count equals numInArgs and whose every
    /// parameter type equals the argument's run-time type, or is a by-reference form of it. For
    /// example, (int 5, "a") matches (int, string) or (ref int, string) but not (long, string).
    /// With no match MissingMemberException is thrown; with zero arguments the inner loop never
    /// sets matched, so the call always ends in that exception.
    /// </summary>
    private void BindCustom(System.Reflection.MemberInfo[] mis, object pObj, int numInArgs, System.Type[] types, object[] @params, ref object ppRetObj, ref System.Type ppReturnType)
    {
        foreach (System.Reflection.MemberInfo member in mis)
        {
            if (member.MemberType != System.Reflection.MemberTypes.Method)
            {
                continue;
            }
            System.Reflection.MethodInfo method = (System.Reflection.MethodInfo)member;
            System.Reflection.ParameterInfo[] methodParameters = method.GetParameters();
            if (methodParameters == null || methodParameters.Length != numInArgs)
            {
                continue;
            }
            bool matched = false;
            for (int index = 0; index < numInArgs; index++)
            {
                System.Type parameterType = methodParameters[index].ParameterType;
                bool sameType = parameterType.Equals(types[index])
                    || (parameterType.IsByRef && parameterType.HasElementType && parameterType.GetElementType().Equals(types[index]));
                if (!sameType)
                {
                    break;
                }
                // The match is only confirmed after the last parameter compares equal, since the
                // loop breaks early on the first mismatch.
                if (index == numInArgs - 1)
                {
                    matched = true;
                }
            }
            if (matched)
            {
                ppRetObj = method.Invoke(pObj, @params);
                ppReturnType = method.ReturnType;
                return;
            }
        }
        throw new System.MissingMemberException();
    }

    /// <summary>
    /// Converts a count of seconds to a DateTime by subtracting two days and scaling to ticks:
    /// 172800 seconds gives 0 ticks, which is DateTime.MinValue, and 172860 gives 60 seconds, or
    /// 600,000,000 ticks. Convert.ChangeType to long rounds a double to the nearest whole number,
    /// so fractions of a second are lost. Totals below two days give negative ticks and make the
    /// constructor throw.
    /// </summary>
    private object VeeTimeToDotNetTime(object from)
    {
        long seconds = (long)System.Convert.ChangeType(from, typeof(long));
        return new System.DateTime((seconds - 2L * m_secondsPerDay) * System.TimeSpan.TicksPerSecond);
    }

    /// <summary>
    /// Builds the property form once: a grid filling the form above a bottom panel holding a single
    /// OK button. A stored width of zero means no earlier form has closed, so the default size is
    /// kept.
    /// </summary>
    private void CreateControlPropForm()
    {
        System.Windows.Forms.Form form = new System.Windows.Forms.Form();
        if (m_propWidth != 0)
        {
            form.Size = new System.Drawing.Size(m_propWidth, m_propHeight);
        }
        form.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;

        m_controlPropGrid = new System.Windows.Forms.PropertyGrid();
        m_controlPropGrid.Dock = System.Windows.Forms.DockStyle.Fill;

        System.Windows.Forms.Panel buttonPanel = new System.Windows.Forms.Panel();
        // The width is only a starting value used to centre the button; docking changes the
        // panel's width to the form's width.
        buttonPanel.Size = new System.Drawing.Size(345, 40);

        System.Windows.Forms.Button okButton = new System.Windows.Forms.Button();
        // With no anchor the button keeps its relative position when the panel resizes, so it
        // stays roughly centred.
        okButton.Anchor = System.Windows.Forms.AnchorStyles.None;
        okButton.Text = "OK";
        okButton.Click += this.ControlPropButton_Click;
        buttonPanel.Controls.Add(okButton);
        buttonPanel.Dock = System.Windows.Forms.DockStyle.Bottom;

        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.ControlBox = false;
        form.ShowInTaskbar = false;
        // OK serves as both cancel and accept button, so Esc and Enter both close the form, which
        // has no control box.
        form.CancelButton = okButton;
        form.AcceptButton = okButton;
        // The grid is added before the bottom-docked panel so the panel claims its strip first and
        // the grid fills only what remains.
        form.Controls.Add(m_controlPropGrid);
        form.Controls.Add(buttonPanel);
        okButton.Location = new System.Drawing.Point((buttonPanel.Width - okButton.Width) / 2, 10);
        m_controlPropForm = form;
    }

    /// <summary>
    /// Closes the form with a Cancel result; ShowPropertyDialog ignores the result and reports the
    /// dirty flag instead.
    /// </summary>
    private void ControlPropButton_Click(object sender, System.EventArgs e)
    {
        m_controlPropForm.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        m_controlPropForm.Close();
    }

    /// <summary>
    /// Loads the type case-insensitively and throws when it cannot be found. When the assembly file
    /// is missing and the name holds "PublicKeyToken=", it retries with the displayed assembly
    /// name, but only if that name contains the same text from the token to the end. For example,
    /// "NS.T, Lib, PublicKeyToken=ab12" with displayed name "Lib2, PublicKeyToken=ab12" is retried
    /// as "NS.T,Lib2, PublicKeyToken=ab12".
    /// </summary>
    private System.Type GetTypeByQualifiedName(string assemblyQualifiedName, string assemblyDisplayedName)
    {
        try
        {
            return System.Type.GetType(assemblyQualifiedName, true, true);
        }
        catch (System.IO.FileNotFoundException)
        {
            int keyTokenIndex = assemblyQualifiedName.IndexOf("PublicKeyToken=");
            // An index of 0 is rejected as well, since a type name must come before the token.
            if (keyTokenIndex > 0 && assemblyDisplayedName != null)
            {
                string publicKeyToken = assemblyQualifiedName.Substring(keyTokenIndex);
                if (assemblyDisplayedName.IndexOf(publicKeyToken) < 0)
                {
                    throw;
                }
                int commaIndex = assemblyQualifiedName.IndexOf(',');
                return System.Type.GetType(assemblyQualifiedName.Substring(0, commaIndex + 1) + assemblyDisplayedName, true, true);
            }
            throw;
        }
    }

    /// <summary>
    /// Tries to replace a bare __ComObject with a typed interop wrapper; other objects, and null,
    /// come back unchanged. The name reported for the COM object is looked up in every loaded
    /// assembly. A matching COM class is wrapped directly, while for a matching non-class type the
    /// same assembly is searched for a COM class implementing an interface of that name. The first
    /// wrap that succeeds is returned, otherwise the original object.
    /// </summary>
    private object UpCastComObject(object pObj)
    {
        if (pObj == null)
        {
            return null;
        }
        if (pObj.GetType() != System.Type.GetType("System.__ComObject"))
        {
            return pObj;
        }
        string comTypeName = Microsoft.VisualBasic.Information.TypeName(pObj);
        foreach (System.Reflection.Assembly assembly in System.AppDomain.CurrentDomain.GetAssemblies())
        {
            foreach (System.Type type in assembly.GetTypes())
            {
                if (type.Name != comTypeName)
                {
                    continue;
                }
                if (type.IsCOMObject)
                {
                    object wrapper = null;
                    // Failed wraps are swallowed so the search can continue with later candidates.
                    try
                    {
                        wrapper = System.Runtime.InteropServices.Marshal.CreateWrapperOfType(pObj, type);
                    }
                    catch (System.Exception)
                    {
                    }
                    if (wrapper != null)
                    {
                        return wrapper;
                    }
                }
                else
                {
                    foreach (System.Type classType in assembly.GetTypes())
                    {
                        if (classType.IsCOMObject && classType.GetInterface(comTypeName) != null)
                        {
                            object wrapper = null;
                            try
                            {
                                wrapper = System.Runtime.InteropServices.Marshal.CreateWrapperOfType(pObj, classType);
                            }
                            catch (System.Exception)
                            {
                            }
                            if (wrapper != null)
                            {
                                return wrapper;
                            }
                        }
                    }
                }
            }
        }
        return pObj;
    }

    /// <summary>
    /// Holds no cleanup of its own; subclasses can override it to release resources.
    /// </summary>
    protected virtual void Dispose([System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
    {
    }

    public void Dispose()
    {
        this.Dispose(true);
        // Called after Dispose(true) so the finalizer does not run a second cleanup for an object
        // already disposed.
        System.GC.SuppressFinalize(this);
    }

    static Vee2Net()
    {
        // 86400 seconds in a day, used by VeeTimeToDotNetTime for its two-day offset.
        Vee2Net.m_secondsPerDay = 86400;
        Vee2Net.m_instanceBindingFlags = System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public;
        Vee2Net.m_staticBindingFlags = System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public;
    }
}
