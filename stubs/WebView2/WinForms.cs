// Stand-in for Microsoft.Web.WebView2.WinForms on non-Windows builds: the control itself stays an
// empty panel in the window, since the page shows in the browser that CoreWebView2 starts while the
// control is visible.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public Color DefaultBackgroundColor
    {
        get => BackColor;
        set => BackColor = value;
    }

    /// <summary>Null until EnsureCoreWebView2Async has run, as with WebView2.</summary>
    public CoreWebView2? CoreWebView2 { get; private set; }

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        environment ??= await CoreWebView2Environment.CreateAsync();
        // Page messages arrive on listener threads; WebView2 raises its events on the control's thread.
        CoreWebView2 ??= new CoreWebView2(environment, action =>
        {
            if (IsHandleCreated && !IsDisposed) BeginInvoke(action);
            else action();
        }) { Shown = Visible };
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        FollowVisibility();
    }

    /// <summary>Mono tells a child when its form is shown but not when it is hidden, so the parent's change counts too.</summary>
    protected override void OnParentChanged(EventArgs e)
    {
        base.OnParentChanged(e);
        if (Parent is not null) Parent.VisibleChanged += (_, _) => FollowVisibility();
    }

    /// <summary>Visible is false while the form is hidden too, so the page window follows the form.</summary>
    private void FollowVisibility()
    {
        if (CoreWebView2 is not null) CoreWebView2.Shown = Visible;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) CoreWebView2?.Dispose();
        base.Dispose(disposing);
    }
}
