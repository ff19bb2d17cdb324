/*
 * Acts as an ISite that owns a new Container, starts in design mode, keeps a settable name, and
 * returns null for its component and for every service lookup.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

// Define a minimal ISite
public class ControlSite : ISite
{
    private Container m_container;
    private bool m_bDesignMode;
    private string m_name;

    public ControlSite()
    {
        // Design mode starts as true, so callers must set DesignMode to false before it reports
        // run-time behavior.
        this.m_bDesignMode = true;
        this.m_container = new Container();
    }

    public virtual IComponent Component
    {
        get
        {
            return null;
        }
    }

    public virtual IContainer Container
    {
        get
        {
            return this.m_container;
        }
    }

    public virtual bool DesignMode
    {
        // U1 marshals the bool across interop as a single byte rather than the default four-byte
        // form.
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return this.m_bDesignMode;
        }
        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            this.m_bDesignMode = value;
        }
    }

    public virtual string Name
    {
        get
        {
            return this.m_name;
        }
        set
        {
            this.m_name = value;
        }
    }

    public virtual object GetService(Type serviceType)
    {
        // Every service type yields null, so callers must handle a missing service.
        return null;
    }
}
