using System;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using System.Drawing.Design;
using System.ComponentModel.Design;
using Microsoft.Win32;
using System.Text;

/// <summary>
/// This class encapsulate the assembly node.
/// </summary>
public class AssemblyNode : TreeNode
{
	/// <summary>
	/// Static and writable. The tree's ImageList must hold the assembly image at 11 and the
	/// namespace image at 12.
	/// </summary>
	public static int AssemblyImageIndex = 11;
	private String m_fullName;
	private String m_location;
	private String m_formatted = null;

	public AssemblyNode(string name)
		: base(name)
	{
	}

	/// <summary>
	/// The tooltip text is built once and cached, so FullName or Location set after the first call
	/// is not shown. FullName "A" and Location "B" give "A", a newline, then "Location: B".
	/// </summary>
	public override String ToString()
	{
		if (m_formatted == null)
		{
			System.Text.StringBuilder buffer = new System.Text.StringBuilder();
			buffer.AppendFormat("{0}{1}Location: {2}", m_fullName, System.Environment.NewLine, m_location);

			m_formatted = buffer.ToString();
		}

		return m_formatted;
	}

	public string FullName
	{
		get	{return m_fullName;}
		set {m_fullName = value;}
	}

	public string Location
	{
		get {return m_location;}
		set {m_location = value;}
	}
}
/// <summary>
/// This class encapsulate the assembly namespace node.
/// </summary>
public class NamespaceNode : TreeNode
{
	public static int NamespaceImageIndex = 12;
	private String m_formatted = null;

	/// <summary>
	/// Constructor with parameter for the assembly namespace node.
	/// </summary>
	/// <param name="name">The name if the namespace.</param>
	public NamespaceNode(string name)
		: base(name)
	{
	}

	/// <summary>
	/// Override the default ToString implementation to display custom information
	/// about this namespace in a ToolTip
	/// </summary>
	/// <returns>A well formatted string containing information about this namespace.</returns>
	public override String ToString()
	{
		// Built from Text on the first call and cached, so renaming the node later leaves the old
		// text.
		if (m_formatted == null)
		{
			System.Text.StringBuilder buffer = new System.Text.StringBuilder();
			buffer.AppendFormat("namespace {0}", Text);

			m_formatted = buffer.ToString();
		}

		return m_formatted;
	}
}
/// <summary>
/// Encapsulates a .NET type
/// </summary>
public class TypeNode : TreeNode
{
	/// <summary>
	/// Image Indexes of different types used in the ImageList
	/// This helps display the correct type icon for each Type
	/// </summary>
	public static int InterfaceImageIndex = 0;
	/// <summary>
	/// Indexes 0 to 3 hold interface, class, struct and enum images in the same ImageList as the
	/// indexes 11 and 12 above.
	/// </summary>
	public static int ClassImageIndex = 1;
	public static int StructImageIndex = 2;
	public static int EnumImageIndex = 3;

	private String m_formatted = null;
	private string m_assembly;
	private string m_fullName;
	private string m_kind;

	/// <summary>
	/// Default Constructor
	/// </summary>
	/// <param name="name">Set the Text property to this value</param>
	public TypeNode(string name)
		: base(name)
	{
	}

	/// <summary>
	/// Override the default ToString implementation to display custom information
	/// about this type in a ToolTip
	/// </summary>
	/// <returns>A well formatted string containing information about this type.</returns>
	public override String ToString()
	{
		// Cached after the first call. Kind "class" and Text "Foo" give "class Foo", an empty
		// line, "Name: " with FullName, then "Assembly: " with Assembly.
		if (m_formatted == null)
		{
			System.Text.StringBuilder buffer = new System.Text.StringBuilder();
			buffer.AppendFormat("{0} {1}{2}", m_kind, Text, System.Environment.NewLine);
			buffer.Append(System.Environment.NewLine);
			buffer.AppendFormat("Name: {0}{1}Assembly: {2}", m_fullName, 
				System.Environment.NewLine, m_assembly);

			m_formatted = buffer.ToString();
		}

		return m_formatted;
	}

	/// <summary>
	/// Gets or Sets the assembly the .NET type is defined in
	/// </summary>
	public string Assembly
	{
		get {return m_assembly;}
		set {m_assembly = value;}
	}

	/// <summary>
	/// Gets or Sets the fully qualified type name including namespace
	/// </summary>
	public string FullName
	{
		get {return m_fullName;}
		set {m_fullName = value;}
	}

	/// <summary>
	/// Gets or Sets the kind of type this is. Class, Interface, Enumeration...
	/// </summary>
	public string Kind
	{
		get {return m_kind;}
		set {m_kind = value;}
	}
}
