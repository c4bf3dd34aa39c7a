using System.Globalization;
using System.Windows;

namespace Common.Windows
{
    /// <summary>
    /// Manage Windows position &amp; size.
    /// </summary>
    public class WinPosSetter
    {
        /// <summary>
        /// Set position and size of Window.
        /// </summary>
        /// <param name="window">Window.</param>
        /// <param name="rect">Position &amp; Size.</param>
        public static void SetBounds(Window window, Rect rect)
        {
            window.Left = rect.X;
            window.Top = rect.Y;
            window.Width = rect.Width;
            window.Height = rect.Height;
        }

        /// <summary>
        /// Set position and size of Window.
        /// </summary>
        /// <param name="window">Window.</param>
        /// <param name="rect">Position &amp; Size string "Left,Top,Width,Height".</param>
        /// <returns>Success status.</returns>
        public static bool SetBounds(Window window, string rect)
        {
            if (rect == null)
            {
                return false;
            }
            // Exactly four comma-separated parts are required: "100,50,800,600" sets Left 100, Top
            // 50, Width 800, Height 600, while "100,50,800" returns false. An empty string splits
            // into one part and fails too.
            string[] strarr = rect.Split(new char[] { ',' });
            if (strarr.Length != 4)
            {
                return false;
            }
            // Any parse failure, or any exception from setting a property on the window, is
            // reported as false. The window may already have been changed when the exception
            // happens.
            try
            {
                SetBounds(window, new Rect(
                    double.Parse(strarr[0], CultureInfo.InvariantCulture),
                    double.Parse(strarr[1], CultureInfo.InvariantCulture),
                    double.Parse(strarr[2], CultureInfo.InvariantCulture),
                    double.Parse(strarr[3], CultureInfo.InvariantCulture)));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Set position and size of Window.
        /// If string invalid, set as minimum size.
        /// </summary>
        /// <param name="window">Window.</param>
        /// <param name="rect">Position &amp; Size string "Left,Top,Width,Height".</param>
        public static void SetBoundsDef(Window window, string rect)
        {
            if (!SetBounds(window, rect))
            {
                // Only the size is reset when parsing fails. Left and Top keep whatever value the
                // window already had.
                window.Width = window.MinWidth;
                window.Height = window.MinHeight;
            }
        }


        /// <summary>
        /// Get position &amp; size of Window.
        /// </summary>
        /// <param name="window">Window.</param>
        /// <returns>Position &amp; Size.</returns>
        public static Rect GetBounds(Window window)
        {
            // While maximized, Left/Top/ActualWidth/ActualHeight describe the maximized window, so
            // RestoreBounds is returned to save the normal-state size and position.
            if (window.WindowState == WindowState.Maximized)
            {
                return window.RestoreBounds;
            }
            else
            {
                return new Rect
                {
                    X = window.Left,
                    Y = window.Top,
                    Width = window.ActualWidth,
                    Height = window.ActualHeight
                };
            }
        }

        /// <summary>
        /// Get position &amp; size of Window.
        /// </summary>
        /// <param name="window">Window.</param>
        /// <returns>Position &amp; Size string "Left,Top,Width,Height".</returns>
        public static string GetBoundsStr(Window window)
        {
            Rect rc = GetBounds(window);
            // Numbers use the invariant culture, the same culture double.Parse reads them back with,
            // e.g. "100,50,800.5,600".
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}",
                rc.X, rc.Y, rc.Width, rc.Height);
        }


        /// <summary>
        /// Set size of Window.
        /// </summary>
        /// <param name="window">Window.</param>
        /// <param name="size">Size string "Width,Height".</param>
        /// <returns>Success status.</returns>
        public static bool SetSize(Window window, string size)
        {
            if (size == null)
            {
                return false;
            }
            string[] strarr = size.Split(new char[] { ',' });
            // A "Width,Height" string with any other number of parts is rejected before anything
            // is parsed.
            if (strarr.Length != 2)
            {
                return false;
            }
            try
            {
                // Width is assigned before Height is parsed, so a bad second value leaves the new
                // Width in place and still returns false.
                window.Width = double.Parse(strarr[0], CultureInfo.InvariantCulture);
                window.Height = double.Parse(strarr[1], CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Set size of Window.
        /// If string invalid, set as minimum size.
        /// </summary>
        /// <param name="window">Window.</param>
        /// <param name="size">Size string "Width,Height".</param>
        public static void SetSizeDef(Window window, string size)
        {
            if (!SetSize(window, size))
            {
                window.Width = window.MinWidth;
                window.Height = window.MinHeight;
            }
        }

        /// <summary>
        /// Get size of Window.
        /// </summary>
        /// <param name="window">Window.</param>
        /// <returns>Size string "Width,Height".</returns>
        public static string GetSizeStr(Window window)
        {
            // ActualWidth/ActualHeight are read even when maximized, unlike GetBoundsStr, so this
            // saves the maximized size.
            return string.Format(CultureInfo.InvariantCulture, "{0},{1}",
                window.ActualWidth, window.ActualHeight);
        }


        /// <summary>
        /// Set position of Window.
        /// </summary>
        /// <param name="window">Window.</param>
        /// <param name="point">Position.</param>
        public static void SetPosition(Window window, Point point)
        {
            window.Left = point.X;
            window.Top = point.Y;
        }

        /// <summary>
        /// Set position of Window.
        /// </summary>
        /// <param name="window">Window.</param>
        /// <param name="point">Position string "Left,Top".</param>
        /// <returns>Success status.</returns>
        public static bool SetPosition(Window window, string point)
        {
            if (point == null)
            {
                return false;
            }
            string[] strarr = point.Split(new char[] { ',' });
            if (strarr.Length != 2)
            {
                return false;
            }
            try
            {
                // Both values are parsed before the point is built, so a bad value leaves the
                // position unchanged.
                SetPosition(window, new Point(double.Parse(strarr[0], CultureInfo.InvariantCulture),
                    double.Parse(strarr[1], CultureInfo.InvariantCulture)));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Get position of Window.
        /// </summary>
        /// <param name="window">Window.</param>
        /// <returns>Position string "Left,Top".</returns>
        public static string GetPositionStr(Window window)
        {
            // Goes through GetBounds, so a maximized window reports its restore position.
            Rect rc = GetBounds(window);
            return string.Format(CultureInfo.InvariantCulture, "{0},{1}", rc.X, rc.Y);
        }
    }
}
