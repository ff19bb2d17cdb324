/*
 * Runs a resizable modal dialog that lets the user pick a .NET type from a tree of assemblies,
 * namespaces and types. The tree is built from native assembly info records passed in by
 * SetInputs, and each type node's Tag points at native data that holds a GCHandle to the reflected
 * System.Type. Selecting a type node enables OK, and confirming (by OK or double click) records
 * the type's assembly-qualified name and the location of its root assembly node for the caller to
 * read back through the properties. A toolbar button docks a find panel beside the tree, widening
 * the form, and its close button removes it again.
 */
using System;
using System.Drawing;
using System.Drawing.Design;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Ivi.SessionFactory.Interop;

public partial class DotNetSelectTypeDlg : System.Windows.Forms.Form
{
	
	/// <summary>
	/// Set by AfterConfirmOfType on OK or double click and null until then; this and
	/// m_assemblyFilePath are the dialog's results.
	/// </summary>
	private string m_assemblyQualifiedName;
	private string m_assemblyFilePath;
	private Vee2Net m_vee2Net;
	private AssemblyReflector m_reflector;

	private ToolBar m_tBar;
	private TreeView m_treeView;
	private TextBox m_textBox;
	private Splitter m_splitter;
	private Splitter m_mainSplitter;
	private Panel m_panel;
	private Panel m_buttonPanel;
	private Panel m_mainPanel;
	private Button m_OK;
	private Button m_cancel;
	private Button m_help;
	private Button m_typeHelp;
	private Button m_find;

	private DotNetFindControl m_findControl;


	/// <summary>
	/// Native array supplied by the caller; SetInputs also uses its previous value to tell the
	/// first load (null) from a refresh.
	/// </summary>
	private unsafe tagASSEMBLYINFO* m_assemblyInfos;
	private string m_selectedDotNetPath;

	private string m_variableName; 

	/// <summary>
	/// Resolves the chosen type from the selected node's Tag: the tag is a native pointer, and the
	/// int read at byte offset 8 of the data it points to is converted to a GCHandle whose target
	/// is the System.Type.
	/// </summary>
	private unsafe void AfterConfirmOfType()
	{
		if(m_treeView.SelectedNode != null)
		{
		if( m_treeView.SelectedNode is TypeNode )
		{
				IntPtr pValue = (IntPtr) m_treeView.SelectedNode.Tag;
				GCHandle handle = (GCHandle)(IntPtr)(*(int*)((byte*)pValue.ToPointer() + 8));
				System.Type type = (System.Type)handle.Target;
				m_assemblyQualifiedName = type.AssemblyQualifiedName;
				// Walks up to the root of the selected node; only when that root is an
				// AssemblyNode is its Location kept, otherwise the file path is cleared to null.
				TreeNode tn = m_treeView.SelectedNode.Parent;
				if(tn != null)
				{
					while(tn.Parent != null )
					{
						tn = tn.Parent;
						if(tn == null)
							break;
					}
				}

				AssemblyNode an = tn as AssemblyNode;
				if(an != null)
				{
					m_assemblyFilePath = an.Location;
				}
				else
				{
					m_assemblyFilePath = null;
				}
			}

		}
	}
	/// <summary>
	/// Returns true only when the text before the last dot of typeName equals nspace, compared
	/// case-insensitively; e.g. nspace "System.Collections" and typeName
	/// "System.Collections.Hashtable+bucket" give true and pSimpleName "Hashtable.bucket". A null
	/// or empty nspace returns false with both outputs reset.
	/// </summary>
	private bool IsTypeFromNamespace(string nspace, string typeName, ref string pSimpleName, ref bool isNamespaceless)
	{
		bool typeFromNamespace = false;
		pSimpleName = null;
		isNamespaceless = false;
		if(nspace != null && nspace.Length > 0 )   // list types in namespace
		{
			int lastIndex = typeName.LastIndexOf('.');
			if(lastIndex >= 0)   // type belongs to a namespace
			{
				string typeNamespace = typeName.Substring(0,lastIndex);
				if( string.Compare(typeNamespace, nspace, true) == 0 ) 
				{
					typeFromNamespace = true;
					// convert the decoration for nested type to c++
					pSimpleName = typeName.Substring(lastIndex+1).Replace("+", ".");
				}
			}
			else // type doesn't belong to a namespace
			{
				// A dotless type name still returns false, but it is flagged as namespaceless and
				// its simple name is filled in.
				isNamespaceless = true;
				// convert the decoration for nested type to c++
				pSimpleName = typeName.Replace("+", ".");
			}
		}
		return typeFromNamespace;
	}

	/// <summary>
	/// Returns true only for an imported interface that carries a CoClassAttribute (not inherited);
	/// pType must be a GCHandle whose target is a System.Type.
	/// </summary>
	private unsafe bool IsTypeHiddenForCOM(IntPtr pType)
	{
		GCHandle handle = (GCHandle)pType;
		System.Type type = (System.Type)handle.Target;
		if(type.IsImport )
		{
			if( type.IsInterface)
			{
				Object[] attribs = type.GetCustomAttributes(typeof(CoClassAttribute), false);
				if (attribs != null)
				{
					if (attribs.Length > 0)
					{
						return true;
					}
				}
			}
		}
		return false;
	}

	private void ShowFindControl()
	{
		if( !(this.Controls.Contains(m_findControl) ))
		{

			// The main panel and toolbar are removed and re-added after the find control and
			// splitter so that docking lays them out first, leaving the fill-docked find control
			// only the space to their right.
			this.SuspendLayout();
			this.Controls.Remove(m_mainPanel);
			this.Controls.Remove(m_tBar);
			this.Controls.Add(m_findControl);
			this.Controls.Add(m_mainSplitter);
			this.Controls.Add(m_mainPanel);
			this.Controls.Add(m_tBar);
			this.ResumeLayout();

			// The form widens by 350 pixels just once, when the panel is first added; later calls
			// only move the focus.
			this.ClientSize = new System.Drawing.Size( this.ClientSize.Width + 350,this.ClientSize.Height);
		}
		m_findControl.MoveFocusToSearchBox();
	}
	/// <summary>
	/// If any step throws, the finally block disposes the partly built form before the exception
	/// propagates.
	/// </summary>
	public unsafe DotNetSelectTypeDlg(Vee2Net vee2Net, tagASSEMBLYINFO* pAssemblyInfos, 
		string selectedDotNetPath, 
		ImageList images, ImageList toolBarImages)
	{
		System.Windows.Forms.ToolBarButton toolBarButton;
		System.Windows.Forms.ToolBarButton toolBarSeparator;

		bool nativeResourcesUsedSuccessfully = false;
		try
		{

			this.SuspendLayout();

			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Text = "Select a Type";
			this.ClientSize = new System.Drawing.Size(360, 410);
			this.MinimumSize = new System.Drawing.Size(360, 100);
			this.ControlBox = false;
			this.ShowInTaskbar = false;
			this.Tag = "net_operations_builder" ;

			m_OK = new System.Windows.Forms.Button();
			m_cancel = new System.Windows.Forms.Button();
			m_help = new System.Windows.Forms.Button();
			m_typeHelp = new System.Windows.Forms.Button();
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

			m_mainSplitter = new System.Windows.Forms.Splitter();
			m_mainSplitter.Dock = DockStyle.Left ;
			m_mainSplitter.MinExtra = 100;
			m_mainSplitter.MinSize = 350;

			m_panel = new Panel();
			m_panel.Dock = DockStyle.Fill ;
		
			m_buttonPanel = new Panel();
			m_buttonPanel.Dock = DockStyle.Bottom ;
			m_buttonPanel.Size = new System.Drawing.Size(360,40);

			m_mainPanel = new Panel( );
			m_mainPanel.Dock = DockStyle.Left ;
			m_mainPanel.Size = new System.Drawing.Size(360,95);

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
		
			m_typeHelp.Location = new System.Drawing.Point(268,10) ;
			m_typeHelp.TabIndex = 4 ;
			m_typeHelp.Text = "Type Help";
			m_typeHelp.Size = new System.Drawing.Size(m_typeHelp.Size.Width+5, m_typeHelp.Size.Height);

			//toolbar
			m_tBar = new ToolBar();
			m_tBar.ImageList = toolBarImages;
			// The separator goes in first, so the Find button sits at index 1, which
			// ToolBarButton_Click checks.
			m_tBar.ButtonSize = new System.Drawing.Size(10,5);
			m_tBar.Appearance = ToolBarAppearance.Flat;
			m_tBar.ShowToolTips = true;

			toolBarButton = new System.Windows.Forms.ToolBarButton();
			toolBarButton.ImageIndex = 3;
			toolBarButton.Style = System.Windows.Forms.ToolBarButtonStyle.PushButton;
			toolBarButton.ToolTipText = "Find a Type" ;
			toolBarButton.Text = "Find";

			toolBarSeparator = new System.Windows.Forms.ToolBarButton();
			toolBarSeparator.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			m_tBar.Buttons.Add(toolBarSeparator );
			m_tBar.Buttons.Add(toolBarButton);


			//find panel
			m_findControl = new DotNetFindControl(m_treeView,images);
			m_findControl.Dock = DockStyle.Fill;


			// Inside m_panel the tree fills whatever the bottom-docked splitter and description
			// box leave over.
			m_panel.Controls.Add(m_treeView);
			m_panel.Controls.Add(m_splitter);
			m_panel.Controls.Add(m_textBox);

			m_mainPanel.Controls.Add(m_panel);
			m_buttonPanel.Controls.Add(m_OK);
			m_buttonPanel.Controls.Add(m_cancel);
			m_buttonPanel.Controls.Add(m_help);
			m_buttonPanel.Controls.Add(m_typeHelp);
			m_mainPanel.Controls.Add(m_buttonPanel);


			this.Controls.Add(m_mainPanel);
			this.Controls.Add(m_tBar);

			m_vee2Net = vee2Net;
			m_reflector = vee2Net.GetAssemblyReflector();

			// Handlers are attached only after SetInputs fills the tree, so building it runs
			// before any of them is connected.
			this.SetInputs(pAssemblyInfos,selectedDotNetPath);
			
			this.ResumeLayout(false);

			m_treeView.AfterSelect += new TreeViewEventHandler(this.TreeView_AfterSelect);
			m_treeView.DoubleClick += new EventHandler(this.TreeView_DoubleClick);
			m_OK.Click += new EventHandler(this.OK_Click);
			m_cancel.Click += new EventHandler(this.Cancel_Click);
			m_help.Click += new EventHandler(this.Help_Click);
			m_typeHelp.Click += new EventHandler(this.TypeHelp_Click);
			this.HelpRequested += new HelpEventHandler(this.Help_Requested);
			m_tBar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.ToolBarButton_Click); 
			m_findControl.CloseButtonClicked += new EventHandler(this.FindCloseButton_Clicked);

			nativeResourcesUsedSuccessfully = true;
		}
		finally
		{
			if (!nativeResourcesUsedSuccessfully)
			{
				base.Dispose(true);
			}
		}

	}	// DotNetSelectTypeDlg

	public unsafe void SetInputs(tagASSEMBLYINFO* pAssemblyInfos, string selectedDotNetPath)
	{
		// The old pointer is kept only to tell the first call from a later refresh; the search
		// reruns only on a refresh, so that old results match the new tree, and only once the find
		// panel has been shown: BeginInvoke throws while the find control has no window handle.
		tagASSEMBLYINFO* oldAssemblyInfos = m_assemblyInfos;
		m_assemblyInfos = pAssemblyInfos;
		m_selectedDotNetPath = selectedDotNetPath;
		this.PopulateSelectTypeTreeView();
		// Counts every node in the tree, nested ones included, not only the root nodes.
		m_findControl.TotalNodes = m_treeView.GetNodeCount(true);
		if(oldAssemblyInfos != null && m_findControl.IsHandleCreated)
		{
			m_findControl.StartFind();
		}
	}	// SetInputs


	public String AssemblyQualifiedName
	{
		get
		{
			return m_assemblyQualifiedName;
		}
	}

	public string AssemblyFilePath
	{
		get
		{
			return m_assemblyFilePath;
		}
	}

	public unsafe tagASSEMBLYINFO* AssemblyInfos
	{
		get
		{
			return m_assemblyInfos;
		}
	}

	/// <summary>
	/// Reads the type kind stored at byte offset 12 of the native type info; an unknown kind
	/// returns early and leaves both image indexes unchanged.
	/// </summary>
	protected  unsafe void SetTypeNodeImageIndex(tagASSEMTYPEINFO* pTypeInfo, TypeNode tn)
	{
			ASSEMTYPEKIND typeKind = *((ASSEMTYPEKIND*)((IntPtr)pTypeInfo+12).ToPointer()) ; 
			if(typeKind == ASSEMTYPEKIND.ASSEMTYPEKIND_INTERFACE)
			{
				tn.ImageIndex = TypeNode.InterfaceImageIndex;
			}
			else if(typeKind == ASSEMTYPEKIND.ASSEMTYPEKIND_CLASSES)
			{
				tn.ImageIndex = TypeNode.ClassImageIndex;
			}
			else if(typeKind == ASSEMTYPEKIND.ASSEMTYPEKIND_STRUCT)
			{
				tn.ImageIndex = TypeNode.StructImageIndex;
			}
			else if(typeKind == ASSEMTYPEKIND.ASSEMTYPEKIND_ENUM)
			{
				tn.ImageIndex = TypeNode.EnumImageIndex;
			}
			else
			{
				return;
			}
			// Using the same image when selected stops the icon from changing as the node is
			// highlighted.
			tn.SelectedImageIndex = tn.ImageIndex;

	}	// SetTypeNodeImageIndex
	
	/// <summary>
	/// Reads the same offset-12 kind as SetTypeNodeImageIndex; an unknown kind leaves Kind as it
	/// was.
	/// </summary>
	protected  unsafe void SetTypeNodeKind(tagASSEMTYPEINFO* pTypeInfo, TypeNode tn)
	{
			ASSEMTYPEKIND typeKind = *((ASSEMTYPEKIND*)((IntPtr)pTypeInfo+12).ToPointer()) ; 
			if(typeKind == ASSEMTYPEKIND.ASSEMTYPEKIND_INTERFACE)
			{
				tn.Kind = "interface";
			}
			else if(typeKind == ASSEMTYPEKIND.ASSEMTYPEKIND_CLASSES)
			{
				tn.Kind = "class";
			}
			else if(typeKind == ASSEMTYPEKIND.ASSEMTYPEKIND_STRUCT)
			{
				tn.Kind = "struct";
			}
			else if(typeKind == ASSEMTYPEKIND.ASSEMTYPEKIND_ENUM)
			{
				tn.Kind = "enum";
			}

	}	// SetTypeNodeKind

	protected void TreeView_AfterSelect(Object sender, TreeViewEventArgs e)
	{
		// The description box shows the node's ToString text for any node, but OK and Type Help
		// are enabled only for type nodes.
		m_textBox.Text = e.Node.ToString();
		if(e.Node is TypeNode)
		{
			m_OK.Enabled = true;
			m_typeHelp.Enabled = true;
		}
		else
		{
			m_OK.Enabled = false;
			m_typeHelp.Enabled = false;
		}
	}	// TreeView_AfterSelect

	protected void TreeView_DoubleClick(Object sender, System.EventArgs e)
	{
		// Only act on double click if node is a typenode and OK button is already enabled
		if( !(m_OK.Enabled) )
		{
			return;
		}
		if(m_treeView.SelectedNode != null)
		{
			if( m_treeView.SelectedNode is TypeNode )
			{
				DialogResult = DialogResult.OK;
				this.Close();
				AfterConfirmOfType();
			}
		}
	}	// TreeView_DoubleClick

	protected void OK_Click(Object sender, System.EventArgs e)
	{
			DialogResult = DialogResult.OK;
			this.Close();
			AfterConfirmOfType();
	}	// OK_Click

	protected void Cancel_Click(Object sender, System.EventArgs e)
	{
			DialogResult = DialogResult.Cancel;
			this.Close();
	}	// Cancel_Click

	
	/// <summary>
	/// Uses the help context in the Tag of the control that asked for help, falling back to the
	/// form's Tag when the sender is not a control or has no Tag; marking the event handled stops
	/// it being passed further.
	/// </summary>
	protected void Help_Requested(Object sender, HelpEventArgs e)
	{
		Control control = sender as Control ;
		string sContext;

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
	
	protected void TypeHelp_Click(Object sender, System.EventArgs e)
	{
		if(m_treeView.SelectedNode != null)
		{
			if( m_treeView.SelectedNode is TypeNode )
			{
				TypeNode tn = m_treeView.SelectedNode as TypeNode;
				if(tn != null)
				{
					// Passes the namespace part of FullName, i.e. everything before its last dot:
					// "System.IO.File" gives "System.IO", and a name with no dot gives null.
					string location = tn.Assembly;
					string name = tn.FullName ;
					int lastDot = tn.FullName.LastIndexOf('.');
					if(lastDot >= 0)
					{
						name = name.Substring(0,lastDot);
					}
					else
					{
						name = null;
					}

					IntPtr handle = this.Handle ;

					m_vee2Net.ShowHelp(handle, location, "T_", name, tn.Text, null);
				}
			}
		}

	}	// TypeHelp_Click

	protected void ToolBarButton_Click(Object sender, ToolBarButtonClickEventArgs e)
	{
		// Only the Find button at index 1 reacts; the separator at index 0 does nothing.
		if(m_tBar.Buttons.IndexOf(e.Button) == 1)
		{
			this.ShowFindControl();
		}
	}

	protected void FindCloseButton_Clicked(object sender, EventArgs e)
	{
		// The form shrinks by the find control's width, which it keeps after being removed,
		// undoing the growth from ShowFindControl.
		this.Controls.Remove(m_mainSplitter);
		this.Controls.Remove(m_findControl);

		this.ClientSize = new System.Drawing.Size( this.ClientSize.Width - m_findControl.Width,this.ClientSize.Height);

	}

		
	protected override void OnLoad(System.EventArgs e)
	{
		base.OnLoad(e);
		
		// enable OK if final choice has been made ...
		if ((m_treeView.SelectedNode != null) && (m_treeView.SelectedNode is TypeNode) && (m_treeView.SelectedNode.Tag != null))
		{
			m_OK.Enabled = true;
		}
		else
		{
			m_OK.Enabled = false;
		}
	}	// OnLoad

	protected override void OnSizeChanged(EventArgs e)
	{
		base.OnSizeChanged(e);
		int panelWidth;
		// The null check is needed because setting ClientSize in the constructor raises this event
		// before the panels exist.
		if(m_mainPanel != null)
		{
			panelWidth = m_mainPanel.Width;
			// Without the find panel the main panel follows the form, taking the client width
			// minus 10 (a 360-wide client gives 350); with the panel shown it keeps its width, and
			// 268 is the floor.
			if( !(this.Controls.Contains(m_findControl)) )
			{
				panelWidth = this.ClientSize.Width - 10;
			}
			if(m_mainPanel.Width < 268)
			{
				panelWidth = 268;
			}

			m_mainPanel.Size = new System.Drawing.Size (panelWidth, m_mainPanel.Height);
		}
	}	// OnSizeChanged




}	// class DotNetSelectTypeDlg
