using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Agilent.Vee.Vee2NetInterop;

/// <summary>
/// Does the host's part: creates the host object and Vee2Net, hands over blank images, lays out
/// the native assembly records for the assemblies named on the command line, then shows the
/// Select-a-Type, Select-a-Member and Edit-Member dialogs in turn and prints what each hands back.
/// </summary>
public static class Program
{
	[STAThread]
	static unsafe int Main(string[] args)
	{
		Managed2Vee host = new Managed2Vee();
		Vee2Net vee2Net = new Vee2Net(host, typeof(Managed2Vee).Assembly.Location);
		ArrayList images = BlankImages(16);
		vee2Net.RawImages = images;
		vee2Net.RawToolBarImages = images;

		string qualifiedName = null, file = null;
		bool chosen = vee2Net.ShowDotNetSelectTypeDlg(LayOut(vee2Net, args), null, ref qualifiedName, ref file);
		Console.WriteLine("Select a Type: {0} {1} {2}", chosen, qualifiedName, file);
		if (!chosen)
			return 1;

		string memberInfo = null, prefix = null;
		bool isSet = false, isStatic = false;
		IntPtr memberDlg = vee2Net.ShowDotNetSelectMemberDlg(IntPtr.Zero, qualifiedName, file, false, ref memberInfo, ref prefix, ref isSet, ref isStatic, null);
		Console.WriteLine("Select a Member: {0} {1} prefix={2} isSet={3} isStatic={4}", memberDlg != IntPtr.Zero, memberInfo, prefix, isSet, isStatic);
		if (memberDlg == IntPtr.Zero)
			return 1;

		bool nop = false;
		ArrayList code = null, names = null, dirs = null, types = null, shapes = null;
		bool edited = vee2Net.ShowDotNetEditMemberDlg(qualifiedName, file, memberInfo, null, prefix, "", false, false, isSet, isStatic, ref nop, ref code, ref names, ref dirs, ref types, ref shapes, null);
		Console.WriteLine("Edit Member: {0} nop={1}", edited, nop);
		if (!edited)
			return 1;
		for (int i = 0; code != null && i < code.Count; i++)
			Console.WriteLine("  code: {0}", code[i]);
		for (int i = 0; names != null && i < names.Count; i++)
			Console.WriteLine("  terminal: {0} {1} {2} {3}", names[i], dirs[i], types[i], shapes[i]);
		return 0;
	}

	/// <summary>Makes count blank 16 x 16 PNG images, the placeholders handed over as the library's images.</summary>
	public static ArrayList BlankImages(int count)
	{
		ArrayList images = new ArrayList();
		for (int i = 0; i < count; i++)
		{
			MemoryStream stream = new MemoryStream();
			new Bitmap(16, 16).Save(stream, ImageFormat.Png);
			images.Add(stream.ToArray());
		}
		return images;
	}

	/// <summary>
	/// Lays out the native records the host hands to the Select-a-Type dialog: one tagASSEMBLYINFO
	/// per assembly file, from AssemblyReflector.QueryAdvancedAssemblyInfo, and an ending record
	/// whose name is null.
	/// </summary>
	public static unsafe IntPtr LayOut(Vee2Net vee2Net, params string[] files)
	{
		tagASSEMBLYINFO* records = (tagASSEMBLYINFO*)Marshal.AllocHGlobal(sizeof(tagASSEMBLYINFO) * (files.Length + 1));
		for (int a = 0; a < files.Length; a++)
		{
			string path = Path.GetFullPath(files[a]);
			ManagedAssemblyInfo info = vee2Net.GetAssemblyReflector().QueryAdvancedAssemblyInfo(AssemblyName.GetAssemblyName(path).FullName, path);
			tagASSEMBLYINFO* record = records + a;
			record->name = (char*)Marshal.StringToHGlobalUni(info.Name);
			record->displayName = (char*)Marshal.StringToHGlobalUni(info.DisplayName);
			record->fileName = (char*)Marshal.StringToHGlobalUni(path);
			record->namespaceCount = info.Namespaces.Count;
			record->namespaces = (char**)Marshal.AllocHGlobal(IntPtr.Size * info.Namespaces.Count);
			for (int i = 0; i < info.Namespaces.Count; i++)
				record->namespaces[i] = (char*)Marshal.StringToHGlobalUni((string)info.Namespaces[i]);
			record->typeCount = info.ManagedTypeInfos.Count;
			record->types = (tagASSEMTYPEINFO*)Marshal.AllocHGlobal(sizeof(tagASSEMTYPEINFO) * info.ManagedTypeInfos.Count);
			for (int i = 0; i < info.ManagedTypeInfos.Count; i++)
			{
				ManagedTypeInfo typeInfo = (ManagedTypeInfo)info.ManagedTypeInfos.GetByIndex(i);
				record->types[i].name = (char*)Marshal.StringToHGlobalUni(typeInfo.Name);
				record->types[i].type = (int)typeInfo.Type;
				record->types[i].kind = typeInfo.TypeKind == TypeKind.Interface ? ASSEMTYPEKIND.ASSEMTYPEKIND_INTERFACE
					: typeInfo.TypeKind == TypeKind.Enum ? ASSEMTYPEKIND.ASSEMTYPEKIND_ENUM
					: typeInfo.TypeKind == TypeKind.Struct ? ASSEMTYPEKIND.ASSEMTYPEKIND_STRUCT : ASSEMTYPEKIND.ASSEMTYPEKIND_CLASSES;
			}
		}
		records[files.Length].name = null;
		return (IntPtr)records;
	}
}
