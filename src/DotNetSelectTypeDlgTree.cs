using System;
using System.Windows.Forms;

/// <summary>
/// One assembly as the host lays it out in its own memory. The host hands over an array of these
/// records; a record whose name is null ends the array. Strings are zero-terminated UTF-16.
/// </summary>
public unsafe struct tagASSEMBLYINFO
{
	public char* name;
	public char* displayName;
	public char* fileName;
	public int namespaceCount;
	public int typeCount;
	/// <summary>namespaceCount pointers to namespace names.</summary>
	public char** namespaces;
	/// <summary>typeCount type records.</summary>
	public tagASSEMTYPEINFO* types;
}

/// <summary>
/// One type of an assembly: its full name, at byte offset 8 the GCHandle of its System.Type as a
/// 32-bit value, at byte offset 12 its kind.
/// </summary>
public unsafe struct tagASSEMTYPEINFO
{
	public char* name;
	public int type;
	public ASSEMTYPEKIND kind;
}

public enum ASSEMTYPEKIND { ASSEMTYPEKIND_INTERFACE, ASSEMTYPEKIND_CLASSES, ASSEMTYPEKIND_STRUCT, ASSEMTYPEKIND_ENUM }

public partial class DotNetSelectTypeDlg
{
	/// <summary>
	/// Fills the tree from m_assemblyInfos, replacing what was there: assemblies, their
	/// namespaces, and each type under its namespace or straight under the assembly. The node
	/// whose path (node texts joined by the tree's PathSeparator) equals m_selectedDotNetPath is
	/// selected and shown.
	/// </summary>
	private unsafe void PopulateSelectTypeTreeView()
	{
		m_treeView.BeginUpdate();
		m_treeView.Nodes.Clear();
		for(tagASSEMBLYINFO* pAssembly = m_assemblyInfos; pAssembly->name != null; pAssembly++)
		{
			AssemblyNode an = new AssemblyNode(new string(pAssembly->name));
			an.FullName = new string(pAssembly->displayName);
			an.Location = new string(pAssembly->fileName);
			an.ImageIndex = AssemblyNode.AssemblyImageIndex;
			an.SelectedImageIndex = AssemblyNode.AssemblyImageIndex;
			m_treeView.Nodes.Add(an);

			NamespaceNode[] namespaceNodes = new NamespaceNode[pAssembly->namespaceCount];
			for(int i = 0; i < pAssembly->namespaceCount; i++)
			{
				namespaceNodes[i] = new NamespaceNode(new string(pAssembly->namespaces[i]));
				namespaceNodes[i].ImageIndex = NamespaceNode.NamespaceImageIndex;
				namespaceNodes[i].SelectedImageIndex = NamespaceNode.NamespaceImageIndex;
				an.Nodes.Add(namespaceNodes[i]);
			}

			for(int j = 0; j < pAssembly->typeCount; j++)
			{
				tagASSEMTYPEINFO* pTypeInfo = pAssembly->types + j;
				if(IsTypeHiddenForCOM((IntPtr)pTypeInfo->type))
					continue;
				string fullName = new string(pTypeInfo->name);
				string simpleName = null;
				bool isNamespaceless = false;
				TreeNode parent = an;
				for(int i = 0; i < namespaceNodes.Length; i++)
				{
					if(IsTypeFromNamespace(namespaceNodes[i].Text, fullName, ref simpleName, ref isNamespaceless))
					{
						parent = namespaceNodes[i];
						break;
					}
				}
				if(parent == an)
					simpleName = fullName.Replace("+", ".");

				TypeNode tn = new TypeNode(simpleName);
				SetTypeNodeKind(pTypeInfo, tn);
				SetTypeNodeImageIndex(pTypeInfo, tn);
				tn.FullName = fullName;
				tn.Assembly = an.Location;
				tn.Tag = (IntPtr)pTypeInfo;
				parent.Nodes.Add(tn);
			}
		}
		m_treeView.EndUpdate();

		if(m_selectedDotNetPath != null)
		{
			TreeNodeCollection nodes = m_treeView.Nodes;
			TreeNode found = null;
			foreach(string part in m_selectedDotNetPath.Split(m_treeView.PathSeparator.ToCharArray()))
			{
				found = null;
				foreach(TreeNode node in nodes)
				{
					if(node.Text == part)
					{
						found = node;
						break;
					}
				}
				if(found == null)
					break;
				nodes = found.Nodes;
			}
			if(found != null)
			{
				m_treeView.SelectedNode = found;
				found.EnsureVisible();
			}
		}
	}	// PopulateSelectTypeTreeView
}
