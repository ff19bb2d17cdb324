// SKELETON, replaced by the Select-a-Type issue.
public struct tagASSEMBLYINFO { public int dummy; }
public struct tagASSEMTYPEINFO { public int dummy; }
public enum ASSEMTYPEKIND { ASSEMTYPEKIND_INTERFACE, ASSEMTYPEKIND_CLASSES, ASSEMTYPEKIND_STRUCT, ASSEMTYPEKIND_ENUM }
public partial class DotNetSelectTypeDlg
{
	private void PopulateSelectTypeTreeView() { }
}
