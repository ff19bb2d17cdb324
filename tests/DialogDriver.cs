using System;
using System.Linq;
using System.Windows.Forms;
using Agilent.Vee.Vee2NetInterop;

/// <summary>What the tests share: a Vee2Net as the host makes it, a timer that drives a shown dialog, and a control finder.</summary>
public static class DialogDriver
{
    /// <summary>The exception the last driven action threw (its dialog was then closed), or null.</summary>
    public static Exception Failure;

    /// <summary>Makes a Vee2Net on host (a new Managed2Vee when null) and hands it blank images, as the example does.</summary>
    public static Vee2Net NewVee2Net(Managed2Vee host = null)
    {
        Vee2Net vee2Net = new Vee2Net(host ?? new Managed2Vee(), typeof(Managed2Vee).Assembly.Location);
        vee2Net.RawImages = vee2Net.RawToolBarImages = Program.BlankImages(16);
        return vee2Net;
    }

    /// <summary>Runs act on the last opened visible form of type T once it is shown; a failure closes it and is kept in Failure.</summary>
    public static void Drive<T>(Action<T> act) where T : Form
    {
        Failure = null;
        Timer timer = new Timer { Interval = 50 };
        timer.Tick += delegate
        {
            T form = Application.OpenForms.OfType<T>().LastOrDefault(f => f.Visible);
            if (form == null)
                return;
            timer.Stop();
            try { act(form); }
            catch (Exception e) { Failure = e; form.DialogResult = DialogResult.Abort; }
        };
        timer.Start();
    }

    /// <summary>Finds the first control of type T below parent (depth first) whose text is text, or any text when null.</summary>
    public static T Find<T>(Control parent, string text = null) where T : Control
    {
        foreach (Control c in parent.Controls)
        {
            T found = c is T && (text == null || c.Text == text) ? (T)c : Find<T>(c, text);
            if (found != null)
                return found;
        }
        return null;
    }
}
