/*
 * Provides a docked search pane that looks through a tree view for type nodes whose text contains
 * a typed string, lists each match with its namespace and assembly, and selects the matching tree
 * node on double click. Pressing Enter in the text box calls StartFind, which clears the list and
 * posts Find through BeginInvoke. Find walks the top nodes, their children and, for children that
 * are not type nodes, their grandchildren, counting each node it visits and passing every match to
 * ShowProgress. ShowProgress moves to the control's thread with Invoke when needed, drives the
 * progress bar from Current and Max, and adds one row per reported node. The caller must set
 * TotalNodes, because it becomes the bar maximum.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

public class DotNetFindControl : UserControl 
{	
	private Label m_label;
	private Button m_closeButton;
	private Panel m_panel;
	private Panel m_mainPanel;
	private Panel m_captionPanel;
	private DotNetFindTextBox m_textBox;
	private ListView m_listView;
	private ProgressBar m_progressBar;

	private Pen m_captionForePen;
	private Pen m_captionBackPen;
	
	private bool m_mouseOverClose;

	private TreeView m_treeView;
	private TreeNodeCollection m_nodes;
	private ToolTip m_toolTip;

	private int m_totalNodes;
	private bool m_cancel;

	public event EventHandler CloseButtonClicked;
	
	#region windows form designer generated code

	public DotNetFindControl(TreeView treeView, ImageList images)
	: base()
	{
		this.ClientSize = new System.Drawing.Size(400, 410);

		this.Tag = "net_operations_builder";	// used for context sensitivity

		m_treeView = treeView;
		m_nodes = treeView.Nodes;

		InitializeComponent(images);
	}

	private void InitializeComponent(ImageList images)
	{
		SuspendLayout();

		m_label = new Label();
		m_label.Text = "Find a Type (Type a string and hit Enter to " +
					 "start the search)";
		m_label.TextAlign = ContentAlignment.TopLeft;
		m_label.Dock = DockStyle.Fill;
		m_label.BackColor = System.Drawing.SystemColors.ActiveCaption;
		m_label.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
		m_label.Size = new System.Drawing.Size(100, 20);

		m_closeButton = new Button();
		m_closeButton.Dock = DockStyle.Right;
		m_closeButton.BackColor = System.Drawing.SystemColors.ActiveCaption;
		m_closeButton.FlatStyle = FlatStyle.Popup;
		m_closeButton.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
		m_closeButton.Size = new System.Drawing.Size(20, 20);

		m_progressBar = new ProgressBar();
		m_progressBar.Dock = DockStyle.Bottom;
	
		m_textBox = new DotNetFindTextBox();
		m_textBox.FindControl = this;
		m_textBox.Location = new System.Drawing.Point(0, 20);
		m_textBox.Size = new System.Drawing.Size(this.ClientSize.Width, 50);
		m_textBox.Text = "None";
										 
		m_listView = new ListView();
		m_listView.FullRowSelect = true;
		m_listView.SmallImageList = images;
		m_listView.Location = new System.Drawing.Point(0, 40);
		m_listView.Size = new System.Drawing.Size(this.ClientSize.Width, 
				this.ClientSize.Height - (40 + m_progressBar.Height));
		m_listView.View = View.Details;
		m_listView.Columns.Add("Type", 150, HorizontalAlignment.Left);
		m_listView.Columns.Add("Namespace", 150, HorizontalAlignment.Left);
		m_listView.Columns.Add("Assembly", 100, HorizontalAlignment.Left);

		m_panel = new Panel();
		m_panel.Dock = DockStyle.Fill;
		
		m_captionPanel = new Panel();
		m_captionPanel.Dock = DockStyle.Top;
		m_captionPanel.Size = new System.Drawing.Size(
				this.ClientSize.Width, 20);
		
		m_mainPanel = new Panel();
		m_mainPanel.Dock = DockStyle.Fill;

		// tool tip
		m_toolTip = new ToolTip();
		m_toolTip.SetToolTip(m_textBox, "Type a string and hit Enter to start the search");
		m_toolTip.SetToolTip(m_listView, "Double click to jump to the type");
		m_toolTip.ShowAlways = true;
								
		m_captionPanel.Controls.Add(m_label);
		m_captionPanel.Controls.Add(m_closeButton);

		m_panel.Controls.Add(m_listView);
		m_panel.Controls.Add(m_textBox);
		
		m_mainPanel.Controls.Add(m_captionPanel);
		m_mainPanel.Controls.Add(m_panel);

		this.Controls.Add(m_mainPanel);
		this.Controls.Add(m_progressBar);

		// events
		m_closeButton.MouseEnter +=new EventHandler(this.CloseButton_MouseEnter);
		m_closeButton.MouseLeave +=new EventHandler(this.CloseButton_MouseLeave);
		m_closeButton.Paint +=new PaintEventHandler(this.CloseButton_Paint);
		m_closeButton.Click +=new EventHandler(this.CloseButton_Click);

		m_textBox.KeyUp +=new KeyEventHandler(this.TextBox_KeyUp);

		m_listView.DoubleClick +=new EventHandler(this.ListView_DoubleClick);
		m_listView.SelectedIndexChanged +=new EventHandler(this.ListView_SelectedIndexChanged);
		m_listView.Enter +=new EventHandler(this.ListView_Enter);

		ResumeLayout(false);
	}

	#endregion

	public int		TotalNodes					{ get { return m_totalNodes; } set { m_totalNodes = value; } }

	public TreeNodeCollection	Nodes				{ get { return m_nodes; } }

	public void StartFind()
	{
		m_listView.Items.Clear();
		
		// BeginInvoke queues Find on the control's message loop, so it runs after this key handler
		// returns; the text is captured now.
		BeginInvoke(
								new FindDelegate(this.Find),
								new object[]{m_nodes, m_textBox.Text});
	}

	public void Find(TreeNodeCollection nodes, string findText)
	{
		Thread thread = Thread.CurrentThread;
		// TotalNodes becomes the bar maximum, so it must cover every node counted below, or
		// setting the bar value fails.
		ShowProgressArgs e = new ShowProgressArgs(m_totalNodes, 0, null); 
		// Upper-casing both sides makes the match case-insensitive; an empty search text matches
		// every type node, since IndexOf of an empty string returns 0.
		findText = findText.ToUpper();
		int count = 0;
		
		ShowProgress(thread, e);

		int i = 0;
		while(i < nodes.Count)
		{
			// Every visited node adds one; for one top node with two type children, count runs 1,
			// 2, 3.
			count++;
			TreeNode node = nodes[i];
			int j = 0;
			while(j < node.Nodes.Count)
			{
				count++;
				TreeNode n = node.Nodes[j];

				// Type children are tested directly; any other child is treated as a container
				// whose children are tested one level down.
				TypeNode tn = n as TypeNode;
				if (tn != null)
				{
					if (tn.Text.ToUpper().IndexOf(findText) >= 0)
					{
						e.Current = count;
						e.Node = tn;
						ShowProgress(thread, e);
						if (e.Cancel)
							break;
					}
				}
				else
				{
					// add nodes dependant upon the namespace node
					int k = 0;
					while(k < n.Nodes.Count)
					{
						count++;
						tn = n.Nodes[k] as TypeNode;
						if (tn != null 
						&& tn.Text.ToUpper().IndexOf(findText) >= 0)
						{
							e.Current = count;
							e.Node = tn;
							ShowProgress(thread, e);
							// This break leaves only the inner loop; the check below then leaves
							// the middle loop, and the one after it leaves the outer loop.
							if (e.Cancel)
								break;
						}
						
						k++;
					}
					// A report with no node after each container advances the bar even when
					// nothing matched.
					e.Current = count;
					e.Node = null;
					ShowProgress(thread, e);

					if (e.Cancel)
						break;
				}

				j++;
			}

			if (e.Cancel)
				break;
			i++;
		}
		
		// all done; the last match was already listed, so the final report carries no node
		e.Node = null;
		// With Done set, ShowProgress adds "No type found." only if the list is still empty.
		e.Done = true;
		ShowProgress(thread, e);
	}

	public void MoveFocusToSearchBox()
	{
		if (m_textBox.CanFocus)
		{
			m_textBox.Focus();
			m_textBox.SelectionStart = 0;
			m_textBox.SelectionLength = m_textBox.Text.Length;
		}
	}

	// uses the progress control to show progress because this method
	// can be called asynchronously
	protected void ShowProgress(Object sender, ShowProgressArgs e)
	{
		if (!this.InvokeRequired)
		{
			// done
			if (e.Done && m_listView.Items.Count == 0)
			{
				ListViewItem lvi = new ListViewItem("No type found.");
				m_listView.Items.Add(lvi);
			}
			else // update progress and stuff item
			{
				m_progressBar.Maximum = e.Max;
				m_progressBar.Value = e.Current;
				
				if (e.Node != null)
				{
					ListViewItem lvi = new ListViewItem(
						e.Node.Text, e.Node.ImageIndex);

					// namespace
					NamespaceNode nn = e.Node.Parent as NamespaceNode;
					if (nn != null)
						lvi.SubItems.Add(nn.Text);
					else
						lvi.SubItems.Add(" ");
							
					// assembly
					AssemblyNode an;
					// The assembly is the namespace's parent, or the type's own parent when the
					// type sits directly under an assembly.
					if (nn != null)
						an = nn.Parent as AssemblyNode;
					else
						an = e.Node.Parent as AssemblyNode;
					if (an != null)
						lvi.SubItems.Add(an.Text);
					else
						lvi.SubItems.Add(" ");

					// Double click reads this Tag to select the node in the tree.
					lvi.Tag = e.Node;
					m_listView.Items.Add(lvi);
				}
			}
		}
		else
		{
			// use delegates to make thread safe calls to methods that
			// update controls
			ShowProgressHandler d = new ShowProgressHandler( this.ShowProgress ); 
			object[] args = new object[]{sender, e};
			
			// Invoke blocks until the UI thread has run ShowProgress, so Find sees any change to
			// the shared args object, such as Cancel.
			this.Invoke(d, args);
		}
	}

	// form events ************************************************

	protected override void OnSizeChanged(EventArgs e)
	{
		base.OnSizeChanged(e);

		if (m_textBox != null && m_listView != null)
		{
			// The progress bar is docked to the bottom and spans the client width; 40 is the
			// list's top, below the 20-pixel caption and the text box.
			m_textBox.Size = new Size(m_progressBar.Width, m_textBox.Height);
			m_listView.Size = new Size(m_progressBar.Width, this.ClientSize.Height - (40 + m_progressBar.Height));
		}
	}

	// label events **********************************************

	protected void CloseButton_MouseEnter(Object sender, System.EventArgs e)
	{
		m_mouseOverClose = true;
	}

	protected void CloseButton_MouseLeave(Object sender, System.EventArgs e)
	{
		m_mouseOverClose = false;
	}

	protected void CloseButton_Paint(Object sender, System.Windows.Forms.PaintEventArgs e)
	{
		// Width and height are one less so that Right and Bottom fall on the last visible pixel.
		Rectangle r = new Rectangle(0,0, 
				m_closeButton.Width - 1, m_closeButton.Height - 1);	
		
		if (!m_mouseOverClose)
		{
			// draw outer edge
			e.Graphics.DrawLine(CaptionBackPen, 
					r.Left, r.Top, r.Right, r.Top);

			e.Graphics.DrawLine(CaptionBackPen, 
					r.Right, r.Top, r.Right, r.Bottom);

			e.Graphics.DrawLine(CaptionBackPen, 
					r.Right, r.Bottom, r.Left, r.Bottom);

			e.Graphics.DrawLine(CaptionBackPen, 
					r.Left, r.Bottom, r.Left, r.Top);
		}

		// The inner frame is drawn 4 pixels inside, and is drawn whether or not the mouse is over
		// the button.
		r.Inflate(-4, -4);

		// draw inner edge
		e.Graphics.DrawLine(CaptionBackPen, 
				r.Left, r.Top, r.Right, r.Top);

		e.Graphics.DrawLine(CaptionBackPen, 
				r.Right, r.Top, r.Right, r.Bottom);

		e.Graphics.DrawLine(CaptionBackPen, 
				r.Right, r.Bottom, r.Left, r.Bottom);

		e.Graphics.DrawLine(CaptionBackPen, 
				r.Left, r.Bottom, r.Left, r.Top);

		// draw x
		Pen p = CaptionForePen;

		// For a 20-pixel button, r is 11 wide here, so dx is -1 and the X spans 9 pixels.
		int dx = (10 - r.Width);
		if (dx > 0)
			dx = -1;

		int dy = (10 - r.Height);
		if (dy > 0)
			dy = -1;
	
		r.Inflate(dx, dy);

		e.Graphics.DrawLine(p, r.Left, r.Top, r.Right, r.Bottom);
		e.Graphics.DrawLine(p, r.Left, r.Bottom, r.Right, r.Top);

		// double thick lines
		r.X--;

		e.Graphics.DrawLine(p, r.Left, r.Top, r.Right, r.Bottom);
		e.Graphics.DrawLine(p, r.Left, r.Bottom, r.Right, r.Top);
	}

	protected void CloseButton_Click(Object sender, System.EventArgs e)
	{
		// let the parent handle this
		if (CloseButtonClicked != null)
			CloseButtonClicked(sender, e);
	}

	// text events ***********************************************

	protected void TextBox_KeyUp(object sender, KeyEventArgs e)
	{
		if (e.KeyCode == Keys.Return)
		{
			// The static Busy flag stays set until the next non-Enter key, which clears it and
			// resets a full bar to 0.
			DotNetFindTextBox.Busy = true;
			StartFind();
		}
		else if (DotNetFindTextBox.Busy)
		{
			DotNetFindTextBox.Busy = false;
			if (m_progressBar.Value == m_progressBar.Maximum)
				m_progressBar.Value = 0;
		}
	}

	// list events *************************************************

	protected void ListView_DoubleClick(object sender, System.EventArgs e)
	{
		if (m_listView.SelectedItems.Count > 0)
		{
			// expand selected node
			ListViewItem lvi = m_listView.SelectedItems[0];
			// The "No type found." row has no Tag, so double-clicking it does nothing.
			if (lvi != null && lvi.Tag != null)
			{
				m_treeView.SelectedNode = lvi.Tag as TreeNode; 
				m_treeView.SelectedNode.EnsureVisible(); 				
			}
		}
	}

	protected void ListView_SelectedIndexChanged(object sender, EventArgs e)
	{
		m_toolTip.SetToolTip(m_listView, "Double click to jump to the type");
	}

	protected void ListView_Enter(object sender, EventArgs e)
	{
		// Later SetToolTip calls go to this new instance.
		m_toolTip = new ToolTip();
	}


	private Pen CaptionForePen
	{
		get
		{
			// Each pen is created once, on first use, from the system caption colour.
			if (m_captionForePen == null)
			{
				Color color = Color.FromKnownColor(KnownColor.ActiveCaptionText);
				m_captionForePen = new Pen(color, 1);
			}
			return m_captionForePen;
		}
	}

	private Pen CaptionBackPen
	{
		get
		{
			if (m_captionBackPen == null)
			{
				Color color = Color.FromKnownColor(KnownColor.ActiveCaption);
				m_captionBackPen = new Pen(color, 1);
			}
			return m_captionBackPen;
		}
	}
}
