/*
 * Event arguments carrying a progress position (Current of Max) and a type node, plus settable
 * Cancel and Done flags; all five values live in plain fields set by the constructor or the
 * setters.
 */
using System;
using System.Runtime.InteropServices;

public class ShowProgressArgs : System.EventArgs
{
    public ShowProgressArgs(int max, int current, TypeNode node)
    {
        m_max = max;
        m_current = current;
        m_node = node;
    }

    public int Current { get { return m_current; } set { m_current = value; } }
    public int Max { get { return m_max; } set { m_max = value; } }
    public TypeNode Node { get { return m_node; } set { m_node = value; } }
    /// <summary>
    /// Cancel and Done marshal as one-byte booleans rather than the default four-byte BOOL.
    /// </summary>
    public bool Cancel
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get { return m_cancel; }
        [param: MarshalAs(UnmanagedType.U1)]
        set { m_cancel = value; }
    }
    public bool Done
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get { return m_done; }
        [param: MarshalAs(UnmanagedType.U1)]
        set { m_done = value; }
    }

    private int m_max;
    private int m_current;
    private TypeNode m_node;
    private bool m_cancel;
    private bool m_done;
}
