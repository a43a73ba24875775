// Stand-in for the WebView2 WinForms control, whose real painting needs Windows. It paints, on
// DefaultBackgroundColor, what the stand-in CoreWebView2 hands it: one "status reason-phrase URL"
// line per request, then the page text. Like any Control it takes keyboard focus.
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        public Color DefaultBackgroundColor {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public bool AllowExternalDrop { get; set; } = true;
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
            if (CoreWebView2 == null) {
                CoreWebView2 = new CoreWebView2(delegate(string text) {
                    Text = text;
                    Invalidate();
                });
            }
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e) {
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Color.Gainsboro,
                TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.WordBreak);
        }
    }
}
