 /*
  * Shows a ReachOutForm web window at a requested size and screen position, and runs it in its own
  * message loop on the calling thread. The object overload unpacks a string array passed at thread
  * start, records the thread in windowThread and forwards to the sizing overload. WindowOpened is
  * set on entry and cleared only by CloseWindow.
  */
 using System;
using System.Collections.Generic;
using Veltefen.Tracker.Config;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Web;
using System.Threading;
using Veltefen.SmartWebBrowser;

namespace Veltefen.Tracker
{
    class ReachOut
    {
        /// <summary>
        /// Set at the start of both LoadReachOutWindow overloads and reset only by CloseWindow, not
        /// when Application.Run returns.
        /// </summary>
        private static bool windowOpened = false;
        internal static bool WindowOpened
        {
            get { return windowOpened; }
            set { windowOpened = value; }
        }
        /// <summary>
        /// Set only by the object overload, to the thread that will run the window's message loop.
        /// </summary>
        public static Thread windowThread;
        public static void LoadReachOutWindow(object parameters)
        {
            WindowOpened = true;
            windowThread = Thread.CurrentThread;
            // Element 0 is not read; elements 1 to 3 are the size text, the position code and the
            // URL. A non-numeric or out-of-range position makes Convert.ToUInt16 throw.
            string[] para = (string[])parameters;

            string windowSize = para[1];
            ushort startPosition = Convert.ToUInt16(para[2]);
            string url = para[3];

            LoadReachOutWindow(windowSize, url, startPosition);
        }

        public static void LoadReachOutWindow(string size, string url, ushort startPosition)
        {
            WindowOpened = true;
            // The size has the form "WxH", and each part is either pixels or a percentage of the
            // primary working area, such as "800x50%". Text without an x leaves window[1] out of
            // range.
            string[] window = size.Split('x');
            ReachOutForm webForm =new ReachOutForm();
            webForm.SetURL(url);
            webForm.StartPosition = FormStartPosition.Manual;

            int screenX = Screen.PrimaryScreen.WorkingArea.Width;
            int screenY = Screen.PrimaryScreen.WorkingArea.Height;

            // Shrinking the client area to zero and then setting it to that outer size plus 100
            // leaves a valid client area. Outer size minus client size then gives the width and
            // height taken by the border and title bar.
            webForm.ClientSize = new System.Drawing.Size(0, 0);
            int widthMargin = webForm.Size.Width;
            int heightMargin = webForm.Size.Height;
            webForm.ClientSize = new System.Drawing.Size(widthMargin + 100, heightMargin + 100);

            widthMargin = webForm.Width - webForm.ClientSize.Width;
            heightMargin = webForm.Height - webForm.ClientSize.Height;

            #region WindowSizes

            if (window[0].EndsWith("%"))
            {
                // A percentage sets the outer width from the working area, including the border,
                // with no clamp; for example, 50% of 1920 gives 960.
                int percentageValue = Convert.ToInt32(window[0].Remove(window[0].Length - 1));
                double newWidth = ((double)screenX / 100d) * percentageValue;
                webForm.Width = Convert.ToInt32(newWidth);
            }
            else
            {
                // Pixel values size the client area: the border margin is added and the result is
                // clamped to the working area. For example, 800 with a 16-pixel margin gives 816.
                webForm.Width = Convert.ToInt32(window[0]) + widthMargin;
                if (webForm.Width > screenX)
                {
                    webForm.Width = screenX;
                }
            }

            if (window[1].EndsWith("%"))
            {
                int percentageValue = Convert.ToInt32(window[1].Remove(window[1].Length - 1));
                double newHeight = ((double)screenY / 100d) * percentageValue;
                webForm.Height = Convert.ToInt32(newHeight);
            }
            else
            {
                webForm.Height = Convert.ToInt32(window[1]) + heightMargin;
                if (webForm.Height > screenY)
                {
                    webForm.Height = screenY;
                }
            }

            int xCoord = 0;
            int yCoord = 0;

            // Codes 1 to 9 form a 3x3 grid read row by row, from top-left to bottom-right; any
            // other code leaves the window at 0,0. For example, code 5 on a 1920x1040 area with a
            // 960x520 window gives 480,260.
            switch (startPosition)
            {
                case 1: //topleft
                    xCoord = 0;
                    yCoord = 0;
                    break;
                case 2:
                    yCoord = 0;
                    xCoord = (screenX - webForm.Width) / 2;
                    break;
                case 3:
                    yCoord = 0;
                    xCoord = screenX - webForm.Width;
                    break;
                case 4:
                    xCoord = 0;
                    yCoord = (screenY - webForm.Height) / 2;
                    break;
                case 5:    //center
                    yCoord = (screenY - webForm.Height) / 2;
                    xCoord = (screenX - webForm.Width) / 2;
                    break;
                case 6:
                    yCoord = (screenY - webForm.Height) / 2;
                    xCoord = screenX - webForm.Width;
                    break;
                case 7:    //bottomleft
                    xCoord = 0;
                    yCoord = screenY - webForm.Height;
                    break;
                case 8:
                    yCoord = screenY - webForm.Height;
                    xCoord = (screenX - webForm.Width) / 2;
                    break;
                case 9:    //bottomright
                    yCoord = screenY - webForm.Height;
                    xCoord = screenX - webForm.Width;
                    break;
            }

            #endregion WindowSizes

            webForm.Location = new System.Drawing.Point(xCoord, yCoord);
            webForm.TopMost = true;
            // Blocks in a message loop on this thread until the form closes; TopMost keeps the
            // form above other windows meanwhile.
            Application.Run(webForm);
        }

        /// <summary>
        /// Only clears the flag; this method does not close the form.
        /// </summary>
        public static void CloseWindow()
        {
            WindowOpened = false;
        }

    }
}
