using System;
using System.Windows.Forms;

namespace Veltefen.SmartWebBrowser
{
    /// <summary>
    /// The reach-out window: a page from the call-home server in a browser control that fills it.
    /// </summary>
    class ReachOutForm : Form
    {
        private WebBrowser browser;

        public ReachOutForm()
        {
            browser = new WebBrowser();
            browser.Dock = DockStyle.Fill;
            Controls.Add(browser);
        }

        public void SetURL(string url)
        {
            browser.Navigate(new Uri(url));
        }
    }
}
