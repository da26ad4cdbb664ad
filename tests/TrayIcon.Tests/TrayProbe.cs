using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace TrayIcon.Tests
{
    /// <summary>
    /// Test helper run as its own process beside a copy of the tray program: it starts the program's
    /// Main with the given arguments and, once the message loop idles, prints the menu and the
    /// open windows, then clicks the given items in turn ("double-click" double-clicks the icon). Once
    /// Main returns, it prints whether the icon is still in the tray (left to its finalizer at exit).
    /// Usage: TrayIcon.Tests.exe "item;item..." [tray arguments...], each item named by the start of its text.
    /// </summary>
    public static class TrayProbe
    {
        public static void Main(string[] args)
        {
            EventHandler idle = null;
            NotifyIcon notifyIcon = null;
            idle = (sender, e) =>
            {
                Application.Idle -= idle;
                notifyIcon = FindNotifyIcon();
                var menu = notifyIcon.ContextMenuStrip;
                foreach (ToolStripItem item in menu.Items)
                {
                    Console.WriteLine("item: {0} | {1}", item.Text, item.Tag);
                }
                foreach (Form form in Application.OpenForms)
                {
                    Console.WriteLine("window: " + form.Text);
                }
                foreach (var click in args[0].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Console.WriteLine("click: " + click);
                    if (click == "double-click")
                    {
                        typeof(NotifyIcon).GetMethod("OnMouseDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(notifyIcon, new object[] { new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0) });
                    }
                    else
                    {
                        menu.Items.Cast<ToolStripItem>().First(p => p.Text.StartsWith(click)).PerformClick();
                    }
                }
            };
            Application.Idle += idle;
            Type.GetType("DotNetAgent.TrayIcon.Program, DotNetAgent.TrayIcon")
                .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { args.Skip(1).ToArray() });
            if (notifyIcon != null)
            {
                Console.WriteLine("icon in tray: " + typeof(NotifyIcon).GetField("systray_active", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(notifyIcon));
            }
            Console.WriteLine("main returned");
        }

        /// <summary>Mono keeps every native window in Hwnd.windows; the icon's window knows its NotifyIcon.</summary>
        private static NotifyIcon FindNotifyIcon()
        {
            var hwnd = typeof(Control).Assembly.GetType("System.Windows.Forms.Hwnd");
            var windows = (IDictionary)hwnd.GetField("windows", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            return windows.Values.Cast<object>()
                .Select(p => Control.FromHandle((IntPtr)hwnd.GetProperty("Handle").GetValue(p)))
                .Where(p => p != null && p.GetType().Name == "NotifyIconWindow")
                .Select(p => (NotifyIcon)p.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(p))
                .First();
        }
    }
}
