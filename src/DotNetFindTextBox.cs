/*
 * Text box that claims Enter as its own input key, so Enter reaches the box instead of being taken
 * as a dialog key by the form.
 */
using System.Windows.Forms;
using System.Runtime.InteropServices;

public class DotNetFindTextBox : TextBox
{
    private DotNetFindControl m_findControl;

    public static bool Busy;

    public DotNetFindControl FindControl { set { m_findControl = value; } }

    [return: MarshalAs(UnmanagedType.U1)]
    protected override bool IsInputKey(Keys keyData)
    {
        if (keyData == Keys.Enter)
        {
            return true;
        }
        return base.IsInputKey(keyData);
    } 
}
