// SKELETON, replaced by the Edit-Member issue.
public class DotNetEditMemberDlg : System.Windows.Forms.Form
{
	public DotNetEditMemberDlg(Vee2Net vee2Net, System.Type type, string assemblyFilePath, string memberInfoStr, string prefix, string addrString, bool performQuery, bool performReset, bool isSet, bool isStatic) { }
	public bool isNOPClicked;
	public System.Collections.ArrayList Code { get { return null; } }
	public System.Collections.ArrayList TerminalNames { get { return null; } set { } }
	public System.Collections.ArrayList ParamStrList { set { } }
	public bool IsSet { get { return false; } set { } }
	public bool IsStaticMember { get { return false; } set { } }
	public System.Collections.ArrayList TerminalDirections { get { return null; } }
	public System.Collections.ArrayList TerminalTypes { get { return null; } }
	public System.Collections.ArrayList TerminalShapes { get { return null; } }
}
