// SKELETON, replaced by the Select-a-Member issue.
public class DotNetSelectMemberDlg : System.Windows.Forms.Form
{
	public DotNetSelectMemberDlg(Vee2Net vee2Net, System.Type type, string assemblyFilePath, bool isIVICOM, System.Windows.Forms.ImageList images, System.Windows.Forms.ImageList toolBarImages) { }
	public string MemberInfoStr { get { return null; } }
	public string Prefix { get { return null; } }
	public bool IsSet { get { return false; } }
	public bool IsStaticMember { get { return false; } }
}
