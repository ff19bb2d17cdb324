/*
 * Carries one watch-window entry: its name, value and type as text, plus read-only and field
 * flags. Deriving from MarshalByRefObject means that across an application domain boundary the
 * object is reached through a proxy rather than copied.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
///
/// WatchWindowItemInfo will flow back and forth/
/// for information on watch window properties.
/// 
/// </summary>
public class WatchWindowItemInfo : MarshalByRefObject
{
    private string m_nodeName;
    private string m_nodeValue;
    private string m_nodeType;
    private bool m_readOnly;
    private bool m_isField;

    /// <summary>
    /// MarshalAs U1 makes each bool cross from native code as a single byte.
    /// </summary>
    public WatchWindowItemInfo(string name, string value, string type, 
        [MarshalAs(UnmanagedType.U1)] bool readOnly, 
        [MarshalAs(UnmanagedType.U1)] bool isField)
    {
        m_nodeName = name;
        m_nodeValue = value;
        m_nodeType = type;
        m_readOnly = readOnly;
        m_isField = isField;
    }

    public string NodeName
    {
        get { return m_nodeName; }
        set { m_nodeName = value; }
    }

    public string NodeValue
    {
        get { return m_nodeValue; }
        set { m_nodeValue = value; }
    }

    public string NodeType
    {
        get { return m_nodeType; }
        set { m_nodeType = value; }
    }

    public bool ReadOnly
    {
        get { return m_readOnly; }
        set { m_readOnly = value; }
    }

    public bool IsField
    {
        get { return m_isField; }
        set { m_isField = value; }
    }

}
