using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>
/// Edits the call of one member: its parameters are shown in a property grid, and OK hands back
/// the formula lines and the terminals the host needs to run it.
/// </summary>
public class DotNetEditMemberDlg : System.Windows.Forms.Form
{
	/// <summary>
	/// Name of the input terminal that carries the object of an instance member.
	/// </summary>
	private const string InstanceName = "instance";
	/// <summary>
	/// Name of the output terminal that carries a result or a created object.
	/// </summary>
	private const string ResultName = "Result";

	public bool isNOPClicked;

	private Vee2Net m_vee2Net;
	private AssemblyReflector m_reflector;
	private Type m_type;
	private MemberInfo m_memberInfo;
	private string m_prefix;
	private bool m_isSet;
	private bool m_isStatic;

	private PropertyTable m_table;
	private ArrayList m_paramTypes = new ArrayList();
	private ArrayList m_code;
	private ArrayList m_terminalNames;
	private ArrayList m_terminalDirections;
	private ArrayList m_terminalTypes;
	private ArrayList m_terminalShapes;

	private TextBox m_textBox;
	private PropertyGrid m_propertyGrid;
	private Panel m_panel;
	private Button m_OK;
	private Button m_cancel;
	private Button m_NOP;
	private Button m_help;

	public DotNetEditMemberDlg(Vee2Net vee2Net, Type type, string assemblyFilePath, string memberInfoStr, string prefix, string addrString, bool performQuery, bool performReset, bool isSet, bool isStatic)
	{
		// If any step of construction throws, the finally block disposes the form so its window
		// resources are not left behind.
		bool nativeResourcesUsedSuccessfully = false;
		try
		{
			this.SuspendLayout();

			m_vee2Net = vee2Net;
			m_reflector = vee2Net.GetAssemblyReflector();
			m_prefix = (prefix == null) ? "" : prefix;
			m_isSet = isSet;
			m_isStatic = isStatic;

			// The member is looked up on the type reached by following the prefix's properties.
			m_type = type;
			foreach (string propertyName in m_prefix.Split('.'))
			{
				if (propertyName.Length > 0)
				{
					type = type.GetProperty(propertyName).PropertyType;
				}
			}
			foreach (MemberInfo memberInfo in type.GetMembers(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public))
			{
				if (memberInfo.ToString() == memberInfoStr)
				{
					m_memberInfo = memberInfo;
					break;
				}
			}

			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Text = "Edit " + m_memberInfo.Name;
			this.ClientSize = new System.Drawing.Size(360, 360);
			this.MinimumSize = new System.Drawing.Size(360, 200);
			this.ControlBox = false;
			this.ShowInTaskbar = false;
			this.Tag = "net_operations_builder";

			m_OK = new Button();
			m_cancel = new Button();
			m_NOP = new Button();
			m_help = new Button();
			this.AcceptButton = m_OK;
			this.CancelButton = m_cancel;

			m_textBox = new TextBox();
			m_textBox.Dock = DockStyle.Top;
			m_textBox.Size = new System.Drawing.Size(360, 40);
			m_textBox.Text = m_reflector.QueryMemberString(m_memberInfo, this.GetMemberKind(), true);
			m_textBox.ReadOnly = true;
			m_textBox.Multiline = true;
			m_textBox.WordWrap = true;

			m_table = new PropertyTable();
			this.AddParameterSpecs(addrString, performQuery, performReset);

			m_propertyGrid = new PropertyGrid();
			m_propertyGrid.Dock = DockStyle.Fill;
			m_propertyGrid.TabIndex = 0;
			m_propertyGrid.ToolbarVisible = false;
			// The parameters stay in call order.
			m_propertyGrid.PropertySort = PropertySort.NoSort;
			m_propertyGrid.SelectedObject = m_table;

			m_panel = new Panel();
			m_panel.Dock = DockStyle.Bottom;
			m_panel.Size = new System.Drawing.Size(360, 40);

			m_OK.Location = new System.Drawing.Point(16, 10);
			m_OK.TabIndex = 1;
			m_OK.Text = "OK";

			m_cancel.Location = new System.Drawing.Point(100, 10);
			m_cancel.TabIndex = 2;
			m_cancel.Text = "Cancel";

			m_NOP.Location = new System.Drawing.Point(184, 10);
			m_NOP.TabIndex = 3;
			m_NOP.Text = "NOP";

			m_help.Location = new System.Drawing.Point(268, 10);
			m_help.TabIndex = 4;
			m_help.Text = "Help";

			m_panel.Controls.Add(m_OK);
			m_panel.Controls.Add(m_cancel);
			m_panel.Controls.Add(m_NOP);
			m_panel.Controls.Add(m_help);

			this.Controls.Add(m_propertyGrid);
			this.Controls.Add(m_textBox);
			this.Controls.Add(m_panel);

			this.ResumeLayout(false);

			m_OK.Click += new EventHandler(this.OK_Click);
			m_cancel.Click += new EventHandler(this.Cancel_Click);
			m_NOP.Click += new EventHandler(this.NOP_Click);
			m_help.Click += new EventHandler(this.Help_Click);
			this.HelpRequested += new HelpEventHandler(this.Help_Requested);

			nativeResourcesUsedSuccessfully = true;
		}
		finally
		{
			if (!nativeResourcesUsedSuccessfully)
			{
				base.Dispose(true);
			}
		}
	}	// DotNetEditMemberDlg

	/// <summary>
	/// The formula lines: the variant support lines, then the call; no call after NOP.
	/// </summary>
	public ArrayList Code
	{
		get { return m_code; }
	}

	/// <summary>
	/// Set by the host to the names it had as terminals: such values stay terminals. After OK,
	/// the terminals of the edited call.
	/// </summary>
	public ArrayList TerminalNames
	{
		get { return m_terminalNames; }
		set { m_terminalNames = value; }
	}

	/// <summary>
	/// One string per parameter, in order, as the host handed them back before (a property's set:
	/// its index parameters, then its value). Replaces the starting values of the grid.
	/// </summary>
	public ArrayList ParamStrList
	{
		set
		{
			if (value == null)
			{
				return;
			}
			for (int i = 0; i < value.Count && i < m_table.Properties.Count; i++)
			{
				PropertySpec spec = (PropertySpec)m_table.Properties[i];
				string paramStr = (string)value[i];
				if (spec.EditorTypeName == null)
				{
					m_table[spec.Name] = paramStr;
				}
				else if (paramStr.StartsWith("\""))
				{
					// An image keeps the file name it was given.
					spec.StringValue = paramStr.Substring(1, paramStr.Length - 2).Replace("\\\\", "\\");
				}
			}
			m_propertyGrid.Refresh();
		}
	}

	public bool IsSet
	{
		get { return m_isSet; }
		set { m_isSet = value; }
	}

	public bool IsStaticMember
	{
		get { return m_isStatic; }
		set { m_isStatic = value; }
	}

	/// <summary>
	/// Direction.In or Direction.Out for each terminal.
	/// </summary>
	public ArrayList TerminalDirections
	{
		get { return m_terminalDirections; }
	}

	/// <summary>
	/// The host's name of each terminal's type (of the element type for an array).
	/// </summary>
	public ArrayList TerminalTypes
	{
		get { return m_terminalTypes; }
	}

	/// <summary>
	/// "Scalar" or "Array" for each terminal.
	/// </summary>
	public ArrayList TerminalShapes
	{
		get { return m_terminalShapes; }
	}

	private MemberKind GetMemberKind()
	{
		MemberKind kind;
		if (m_memberInfo is ConstructorInfo)
			kind = MemberKind.Ctor;
		else if (m_memberInfo is MethodInfo)
			kind = MemberKind.Method;
		else if (m_memberInfo is PropertyInfo)
			kind = m_isSet ? MemberKind.Set : MemberKind.Get;
		else if (m_memberInfo is EventInfo)
			kind = MemberKind.Event;
		else
			kind = MemberKind.Field;
		if (m_isStatic)
			kind |= MemberKind.Static;
		return kind;
	}

	/// <summary>
	/// The parameters of a method or constructor, the index parameters of a property; a set adds
	/// its value, named after the property or field.
	/// </summary>
	private void AddParameterSpecs(string addrString, bool performQuery, bool performReset)
	{
		ParameterInfo[] parameters = new ParameterInfo[0];
		if (m_memberInfo is MethodBase)
			parameters = ((MethodBase)m_memberInfo).GetParameters();
		else if (m_memberInfo is PropertyInfo)
			parameters = ((PropertyInfo)m_memberInfo).GetIndexParameters();

		for (int i = 0; i < parameters.Length; i++)
		{
			ParameterInfo parameter = parameters[i];
			Direction dir = Direction.In;
			if (parameter.IsOut && !parameter.IsIn)
				dir = Direction.Out;
			else if (parameter.ParameterType.IsByRef)
				dir = Direction.InOut;

			string value = parameter.Name;
			if (dir != Direction.Out && parameter.HasDefaultValue && parameter.DefaultValue != null)
				value = FormatConstant(parameter.DefaultValue);
			// An IVI-COM driver's Initialize(ResourceName, IdQuery, Reset, OptionString) starts
			// from the instrument's address and the host's choices.
			if (addrString != null && m_memberInfo.Name == "Initialize" && i < 3)
				value = FormatConstant(i == 0 ? (object)addrString : (i == 1 ? performQuery : performReset));
			this.AddSpec(parameter.Name, parameter.ParameterType, value, dir);
		}

		if (m_isSet && m_memberInfo is PropertyInfo)
			this.AddSpec(m_memberInfo.Name, ((PropertyInfo)m_memberInfo).PropertyType, m_memberInfo.Name, Direction.In);
		else if (m_isSet && m_memberInfo is FieldInfo)
			this.AddSpec(m_memberInfo.Name, ((FieldInfo)m_memberInfo).FieldType, m_memberInfo.Name, Direction.In);
	}

	/// <summary>
	/// Values are edited as text (a constant or a terminal name); an image through
	/// ImageEditorWithFileName, whose file name goes into the code.
	/// </summary>
	private void AddSpec(string name, Type type, string value, Direction dir)
	{
		Type elementType = type.IsByRef ? type.GetElementType() : type;
		string description = m_reflector.QueryTypeString(type) + " " + name;
		if (dir != Direction.In)
			description = "ByRef " + description;
		PropertySpec spec;
		if (typeof(Image).IsAssignableFrom(elementType))
		{
			spec = new PropertySpec(name, elementType.FullName, typeof(Image).AssemblyQualifiedName, null, description, dir);
			spec.EditorTypeName = typeof(ImageEditorWithFileName).AssemblyQualifiedName;
		}
		else
		{
			spec = new PropertySpec(name, elementType.FullName, typeof(string).FullName, value, description, dir);
			m_table[name] = value;
		}
		m_table.Properties.Add(spec);
		m_paramTypes.Add(type);
	}

	/// <summary>
	/// A constant as the formula writes it: text quoted, a bool through asVariantBool, an enum as
	/// its number.
	/// </summary>
	private static string FormatConstant(object value)
	{
		if (value is string || value is char)
			return "\"" + value.ToString().Replace("\\", "\\\\") + "\"";
		if (value is bool)
			return (bool)value ? "asVariantBool(1)" : "asVariantBool(0)";
		if (value is Enum)
			return Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture);
		return Convert.ToString(value, CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// The value of one parameter in the code; an image gives its file name, or the parameter's
	/// name while it has none.
	/// </summary>
	private string GetValueString(PropertySpec spec)
	{
		if (spec.EditorTypeName != null)
			return (spec.StringValue == null) ? spec.Name : FormatConstant(spec.StringValue);
		return (string)m_table[spec.Name];
	}

	/// <summary>
	/// A value is a terminal when it is a name, or one of the names the host had as terminals.
	/// </summary>
	private bool IsTerminalName(string value, ArrayList oldTerminalNames)
	{
		return Regex.IsMatch(value, "^[A-Za-z_][A-Za-z0-9_]*$") || (oldTerminalNames != null && oldTerminalNames.Contains(value));
	}

	private void AddTerminal(string name, Direction dir, Type type)
	{
		for (int i = 0; i < m_terminalNames.Count; i++)
		{
			if ((string)m_terminalNames[i] == name && (Direction)m_terminalDirections[i] == dir)
				return;
		}
		if (type.IsByRef)
			type = type.GetElementType();
		m_terminalNames.Add(name);
		m_terminalDirections.Add(dir);
		m_terminalTypes.Add(m_reflector.QueryTypeString(type.IsArray ? type.GetElementType() : type));
		m_terminalShapes.Add(type.IsArray ? "Array" : "Scalar");
	}

	/// <summary>
	/// Builds Code and the terminal lists from the member and the values in the grid.
	/// </summary>
	private void ComputeResults()
	{
		ArrayList oldTerminalNames = m_terminalNames;
		m_code = new ArrayList();
		m_terminalNames = new ArrayList();
		m_terminalDirections = new ArrayList();
		m_terminalTypes = new ArrayList();
		m_terminalShapes = new ArrayList();
		if (isNOPClicked)
			return;

		bool isCtor = m_memberInfo is ConstructorInfo;
		if (!isCtor && !m_isStatic)
			this.AddTerminal(InstanceName, Direction.In, m_type);
		// The type the member was found on, at the end of the prefix.
		Type memberType = m_memberInfo.ReflectedType;

		ArrayList values = new ArrayList();
		for (int i = 0; i < m_table.Properties.Count; i++)
		{
			PropertySpec spec = (PropertySpec)m_table.Properties[i];
			string value = this.GetValueString(spec);
			values.Add(value);
			if (spec.Direction != Direction.Out && this.IsTerminalName(value, oldTerminalNames))
				this.AddTerminal(value, Direction.In, (Type)m_paramTypes[i]);
		}
		for (int i = 0; i < m_table.Properties.Count; i++)
		{
			if (((PropertySpec)m_table.Properties[i]).Direction != Direction.In)
				this.AddTerminal((string)values[i], Direction.Out, (Type)m_paramTypes[i]);
		}

		// The variant support lines are kept for the bool parameters that are still terminals of
		// their own name.
		if (m_memberInfo is MethodBase)
		{
			GCHandle memberHandle = GCHandle.Alloc(m_memberInfo);
			string supportLines = m_reflector.AddVariantSupportFunctions(GCHandle.ToIntPtr(memberHandle));
			memberHandle.Free();
			foreach (string line in supportLines.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string name = line.Substring(0, line.IndexOf(' '));
				if (m_terminalNames.Contains(name))
					m_code.Add(line);
			}
		}

		Type resultType = null;
		StringBuilder sb = new StringBuilder();
		string target = m_isStatic ? memberType.FullName.Replace('+', '.') + "." : InstanceName + "." + m_prefix;
		if (isCtor)
		{
			resultType = memberType;
			sb.AppendFormat("CreateInstance(\"{0}\", \"{1}\"", memberType.Assembly.GetName().Name, memberType.FullName);
			foreach (string value in values)
				sb.Append(", " + value);
			sb.Append(")");
		}
		else if (m_memberInfo is MethodInfo)
		{
			resultType = ((MethodInfo)m_memberInfo).ReturnType;
			sb.Append(target + m_memberInfo.Name + "(" + string.Join(", ", (string[])values.ToArray(typeof(string))) + ")");
		}
		else
		{
			sb.Append(target + m_memberInfo.Name);
			int indexCount = m_isSet ? values.Count - 1 : values.Count;
			if (indexCount > 0)
				sb.Append("(" + string.Join(", ", (string[])values.GetRange(0, indexCount).ToArray(typeof(string))) + ")");
			if (m_isSet)
				sb.Append(" = " + values[indexCount]);
			else if (m_memberInfo is PropertyInfo)
				resultType = ((PropertyInfo)m_memberInfo).PropertyType;
			else if (m_memberInfo is FieldInfo)
				resultType = ((FieldInfo)m_memberInfo).FieldType;
		}
		if (resultType != null && resultType != typeof(void))
		{
			sb.Insert(0, ResultName + " = ");
			this.AddTerminal(ResultName, Direction.Out, resultType);
		}
		sb.Append(";");
		m_code.Add(sb.ToString());
	}	// ComputeResults

	protected void OK_Click(Object sender, System.EventArgs e)
	{
		this.ComputeResults();
		DialogResult = DialogResult.OK;
		this.Close();
	}	// OK_Click

	protected void NOP_Click(Object sender, System.EventArgs e)
	{
		isNOPClicked = true;
		this.ComputeResults();
		DialogResult = DialogResult.OK;
		this.Close();
	}	// NOP_Click

	protected void Cancel_Click(Object sender, System.EventArgs e)
	{
		DialogResult = DialogResult.Cancel;
		this.Close();
	}	// Cancel_Click

	protected void Help_Requested(Object sender, HelpEventArgs e)
	{
		Control control = sender as Control;
		string sContext;

		// F1 uses the focused control's Tag as the help context and falls back to the form's own
		// Tag.
		if (control == null || control.Tag == null)
			sContext = this.Tag as string;
		else
			sContext = control.Tag as string;

		m_vee2Net.ShowHelp(sContext);
		e.Handled = true;
	}

	protected void Help_Click(Object sender, System.EventArgs e)
	{
		string sContext = this.Tag as string;
		m_vee2Net.ShowHelp(sContext);
	}	// Help_Click

}	// class DotNetEditMemberDlg
