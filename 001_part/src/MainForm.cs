using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class MainForm : Form
{
    internal MainForm()
    {
        Text = "喵Box";
        ClientSize = new System.Drawing.Size(1180, 760);
        StartPosition = FormStartPosition.CenterScreen;
        // The WebView2 control is created only once the runtime is known to be there; without it
        // the main window closes.
        Shown += async delegate
        {
            if (!await WebViewRuntimeSetup.EnsureAsync(this, RuntimeAvailable)) { Close(); return; }
            var view = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(view);
            view.Source = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui", "index.html"));
        };
    }

    private static bool RuntimeAvailable()
    {
        // Throws WebView2RuntimeNotFoundException without the runtime, and DllNotFoundException
        // where the loader can't load.
        try { return CoreWebView2Environment.GetAvailableBrowserVersionString() != null; }
        catch (Exception) { return false; }
    }

    protected override void WndProc(ref Message m)
    {
        // A second launch broadcasts the activation message: the running window comes forward.
        if (Program.ActivationMessage != 0 && m.Msg == (int)Program.ActivationMessage)
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }
        base.WndProc(ref m);
    }
}
