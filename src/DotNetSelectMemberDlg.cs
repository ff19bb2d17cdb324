using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public class DotNetSelectMemberDlg : System.Windows.Forms.Form
{
	/// <summary>
	/// Indexes 4 to 10 of the same ImageList that holds the type images (0 to 3) and the assembly
	/// and namespace images (11, 12): the member images.
	/// </summary>
	public static int CtorImageIndex = 4;
	public static int MethodImageIndex = 5;
	public static int GetImageIndex = 6;
	public static int SetImageIndex = 7;
	public static int EventImageIndex = 8;
	public static int FieldImageIndex = 9;
	public static int ConstImageIndex = 10;

	private string m_memberInfoStr;
	private string m_prefix;
	private bool m_isSet;
	private bool m_isStaticMember;
	private string m_assemblyFilePath;
	private bool m_isIVICOM;
	private Vee2Net m_vee2Net;
	private AssemblyReflector m_reflector;

	private TreeView m_treeView;
	private TextBox m_textBox;
	private Splitter m_splitter;
	private Panel m_panel;
	private Panel m_buttonPanel;
	private Button m_OK;
	private Button m_cancel;
	private Button m_help;

	/// <summary>
	/// A tree node that holds a member (Kind is its MemberKind, with only Get or only Set for a
	/// property), or a type or interface-typed property that opens to members (Kind is 0).
	/// Prefix is the property path of the members below a type node, or of the member itself.
	/// </summary>
	private class MemberNode : TreeNode
	{
		public MemberInfo Member;
		public MemberKind Kind;
		public string Prefix;

		public MemberNode(string text, MemberInfo member, MemberKind kind, string prefix)
			: base(text)
		{
			Member = member;
			Kind = kind;
			Prefix = prefix;
		}
	}

	public DotNetSelectMemberDlg(Vee2Net vee2Net, System.Type type, string assemblyFilePath, bool isIVICOM, ImageList images, ImageList toolBarImages)
	{
		// If any step of construction throws, the finally block disposes the form so its window
		// resources are not left behind.
		bool nativeResourcesUsedSuccessfully = false;
		try
		{
			this.SuspendLayout();

			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Text = "Select a Member";
			this.ClientSize = new System.Drawing.Size(360, 410);
			this.MinimumSize = new System.Drawing.Size(360, 100);
			this.ControlBox = false;
			this.ShowInTaskbar = false;
			this.Tag = "net_operations_builder" ;

			m_OK = new System.Windows.Forms.Button();
			m_cancel = new System.Windows.Forms.Button();
			m_help = new System.Windows.Forms.Button();
			this.AcceptButton = m_OK;
			this.CancelButton = m_cancel;

			m_treeView = new TreeView();
			m_treeView.Dock = DockStyle.Fill;
			m_treeView.TabIndex = 0;
			m_treeView.Sorted = true;
			m_treeView.HideSelection = false;
			m_treeView.ImageList = images;

			m_textBox = new TextBox();
			m_textBox.Dock = DockStyle.Bottom;
			m_textBox.Size = new System.Drawing.Size(400, 60);
			m_textBox.Text = "None";
			m_textBox.ReadOnly = true ;
			m_textBox.ScrollBars = ScrollBars.Vertical;
			m_textBox.Multiline = true ;
			m_textBox.WordWrap = true ;

			m_splitter = new System.Windows.Forms.Splitter();
			m_splitter.Dock = DockStyle.Bottom ;
			m_splitter.MinExtra = 75;
			m_splitter.MinSize = 60;

			m_panel = new Panel();
			m_panel.Dock = DockStyle.Fill ;

			m_buttonPanel = new Panel();
			m_buttonPanel.Dock = DockStyle.Bottom ;
			m_buttonPanel.Size = new System.Drawing.Size(360,40);

			m_OK.Location = new System.Drawing.Point(16,10);
			m_OK.TabIndex = 1 ;
			m_OK.Text = "OK" ;
			m_OK.Enabled = false;

			m_cancel.Location = new System.Drawing.Point(100,10) ;
			m_cancel.TabIndex = 2 ;
			m_cancel.Text = "Cancel" ;

			m_help.Location = new System.Drawing.Point(184,10) ;
			m_help.TabIndex = 3 ;
			m_help.Text = "Help";

			m_panel.Controls.Add(m_treeView);
			m_panel.Controls.Add(m_splitter);
			m_panel.Controls.Add(m_textBox);

			m_buttonPanel.Controls.Add(m_OK);
			m_buttonPanel.Controls.Add(m_cancel);
			m_buttonPanel.Controls.Add(m_help);

			this.Controls.Add(m_panel);
			this.Controls.Add(m_buttonPanel);

			m_vee2Net = vee2Net;
			m_reflector = vee2Net.GetAssemblyReflector();
			m_assemblyFilePath = assemblyFilePath;
			m_isIVICOM = isIVICOM;

			// The type itself is the root; its members are added below it at once, an IVI-COM
			// sub-object's members only when it is first opened.
			MemberNode root = new MemberNode(type.FullName, type, 0, "");
			root.ImageIndex = type.IsInterface ? TypeNode.InterfaceImageIndex : type.IsEnum ? TypeNode.EnumImageIndex : type.IsValueType ? TypeNode.StructImageIndex : TypeNode.ClassImageIndex;
			root.SelectedImageIndex = root.ImageIndex;
			// The root joins the tree first, so that its members are sorted as they are added.
			m_treeView.Nodes.Add(root);
			this.AddMemberNodes(root.Nodes, type, "");
			root.Expand();

			this.ResumeLayout(false);

			m_treeView.AfterSelect += new TreeViewEventHandler(this.TreeView_AfterSelect);
			m_treeView.BeforeExpand += new TreeViewCancelEventHandler(this.TreeView_BeforeExpand);
			m_treeView.DoubleClick += new EventHandler(this.TreeView_DoubleClick);
			m_OK.Click += new EventHandler(this.OK_Click);
			m_cancel.Click += new EventHandler(this.Cancel_Click);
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
	}	// DotNetSelectMemberDlg

	/// <summary>
	/// The chosen member's MemberInfo.ToString(), e.g. "Int32 Add(Int32, Int32)".
	/// </summary>
	public string MemberInfoStr
	{
		get
		{
			return m_memberInfoStr;
		}
	}

	/// <summary>
	/// With IVI-COM, the property path to the chosen member, each name followed by a dot ("Sub.");
	/// otherwise empty.
	/// </summary>
	public string Prefix
	{
		get
		{
			return m_prefix;
		}
	}

	public bool IsSet
	{
		get
		{
			return m_isSet;
		}
	}

	public bool IsStaticMember
	{
		get
		{
			return m_isStaticMember;
		}
	}

	/// <summary>
	/// A property with both get and set gives two nodes. With IVI-COM, a property whose type is an
	/// interface gives one node that opens to that interface's members instead.
	/// </summary>
	private void AddMemberNodes(TreeNodeCollection nodes, System.Type type, string prefix)
	{
		ArrayList browseInfos = m_reflector.QueryAssemblyBrowseInfo(type, DetailLevel.Basic, false);
		foreach (ManagedBrowseInfo browseInfo in browseInfos)
		{
			MemberInfo memberInfo = (MemberInfo)((GCHandle)browseInfo.MemberInfo).Target;
			m_reflector.FreeGCHandle(browseInfo.MemberInfo);
			PropertyInfo propInfo = memberInfo as PropertyInfo;
			if (m_isIVICOM && propInfo != null && propInfo.PropertyType.IsInterface)
			{
				MemberNode subNode = new MemberNode(propInfo.Name, propInfo, 0, prefix + propInfo.Name + ".");
				subNode.ImageIndex = TypeNode.InterfaceImageIndex;
				subNode.SelectedImageIndex = subNode.ImageIndex;
				// A placeholder child gives the node its plus sign until it is opened.
				subNode.Nodes.Add(new TreeNode());
				nodes.Add(subNode);
			}
			else if (propInfo != null)
			{
				if ((browseInfo.MemberKind & MemberKind.Get) != 0)
				{
					nodes.Add(this.CreateMemberNode(memberInfo, browseInfo.MemberKind & ~MemberKind.Set, prefix, " (Get)"));
				}
				if ((browseInfo.MemberKind & MemberKind.Set) != 0)
				{
					nodes.Add(this.CreateMemberNode(memberInfo, browseInfo.MemberKind & ~MemberKind.Get, prefix, " (Set)"));
				}
			}
			else
			{
				nodes.Add(this.CreateMemberNode(memberInfo, browseInfo.MemberKind, prefix, ""));
			}
		}
	}	// AddMemberNodes

	private MemberNode CreateMemberNode(MemberInfo memberInfo, MemberKind memberKind, string prefix, string access)
	{
		MemberNode node = new MemberNode(m_reflector.QueryMemberString(memberInfo, memberKind, true) + access, memberInfo, memberKind, prefix);
		if ((memberKind & MemberKind.Ctor) != 0)
			node.ImageIndex = CtorImageIndex;
		else if ((memberKind & MemberKind.Method) != 0)
			node.ImageIndex = MethodImageIndex;
		else if ((memberKind & MemberKind.Get) != 0)
			node.ImageIndex = GetImageIndex;
		else if ((memberKind & MemberKind.Set) != 0)
			node.ImageIndex = SetImageIndex;
		else if ((memberKind & MemberKind.Event) != 0)
			node.ImageIndex = EventImageIndex;
		else if ((memberKind & MemberKind.Field) != 0)
			node.ImageIndex = FieldImageIndex;
		else
			node.ImageIndex = ConstImageIndex;
		node.SelectedImageIndex = node.ImageIndex;
		return node;
	}	// CreateMemberNode

	private void AfterConfirmOfMember()
	{
		MemberNode node = m_treeView.SelectedNode as MemberNode;
		if (node != null && node.Kind != 0)
		{
			m_memberInfoStr = node.Member.ToString();
			m_prefix = node.Prefix;
			m_isSet = (node.Kind & MemberKind.Set) != 0;
			m_isStaticMember = (node.Kind & MemberKind.Static) != 0;
		}
	}	// AfterConfirmOfMember

	protected void TreeView_BeforeExpand(Object sender, TreeViewCancelEventArgs e)
	{
		MemberNode node = e.Node as MemberNode;
		// Only an IVI-COM sub-object still holding its placeholder is filled, once.
		if (node != null && node.Nodes.Count == 1 && !(node.Nodes[0] is MemberNode))
		{
			node.Nodes.Clear();
			this.AddMemberNodes(node.Nodes, ((PropertyInfo)node.Member).PropertyType, node.Prefix);
		}
	}	// TreeView_BeforeExpand

	/// <summary>
	/// The box shows the XML documentation from the file beside the assembly, or the node's text
	/// when there is none.
	/// </summary>
	protected void TreeView_AfterSelect(Object sender, TreeViewEventArgs e)
	{
		MemberNode node = e.Node as MemberNode;
		string doc = null;
		if (node != null)
		{
			doc = m_vee2Net.GetXMLDocParser().Query(Path.ChangeExtension(m_assemblyFilePath, ".xml"), node.Member);
		}
		m_textBox.Text = (doc != null) ? doc : e.Node.Text;
		m_OK.Enabled = (node != null && node.Kind != 0);
	}	// TreeView_AfterSelect

	protected void TreeView_DoubleClick(Object sender, System.EventArgs e)
	{
		// Only act on double click if the node is a member and OK button is already enabled
		if( !(m_OK.Enabled) )
		{
			return;
		}
		if(m_treeView.SelectedNode is MemberNode)
		{
			DialogResult = DialogResult.OK;
			this.Close();
			AfterConfirmOfMember();
		}
	}	// TreeView_DoubleClick

	protected void OK_Click(Object sender, System.EventArgs e)
	{
		DialogResult = DialogResult.OK;
		// As with double click, the result fields are filled only after Close; callers read
		// them once ShowDialog returns.
		this.Close();
		AfterConfirmOfMember();
	}	// OK_Click

	protected void Cancel_Click(Object sender, System.EventArgs e)
	{
		DialogResult = DialogResult.Cancel;
		this.Close();
	}	// Cancel_Click

	protected void Help_Requested(Object sender, HelpEventArgs e)
	{
		Control control = sender as Control ;
		string sContext;

		// F1 uses the focused control's Tag as the help context and falls back to the form's own
		// Tag.
		if(control  == null || control.Tag == null)
			sContext = this.Tag as string ;
		else
			sContext = control.Tag as string ;

		m_vee2Net.ShowHelp(sContext);
		e.Handled = true;
	}

	protected void Help_Click(Object sender, System.EventArgs e)
	{
		string sContext = this.Tag as string ;
		m_vee2Net.ShowHelp(sContext);
	}	// Help_Click

	protected override void OnLoad(System.EventArgs e)
	{
		base.OnLoad(e);

		// enable OK if final choice has been made ...
		MemberNode node = m_treeView.SelectedNode as MemberNode;
		m_OK.Enabled = (node != null && node.Kind != 0);
	}	// OnLoad

}	// class DotNetSelectMemberDlg
