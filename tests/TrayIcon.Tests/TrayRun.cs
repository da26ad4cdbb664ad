using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace TrayIcon.Tests
{
    /// <summary>
    /// A copy of the tray program with the probe in a temp folder, stand-in tools that print how they
    /// were started, and an X display (Xvfb, started here when DISPLAY is not set, with a stand-in tray
    /// host: a window that owns the tray selection, so the icon docks as under a real tray host).
    /// </summary>
    public class TrayRun : IDisposable
    {
        private readonly Process xvfb;
        private readonly IntPtr trayHost;
        private readonly string display = Environment.GetEnvironmentVariable("DISPLAY");

        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "tray-" + Guid.NewGuid().ToString("N"));
        /// <summary>The exit code of the last run.</summary>
        public int ExitCode { get; private set; }
        public string AgentLog => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DotNetAgent", "AgentLogs", "TrayIcon.Tests.log");

        public TrayRun()
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(Dir, "Images"));
            foreach (var file in Directory.GetFiles(bin).Concat(Directory.GetFiles(Path.Combine(bin, "Images"))))
            {
                File.Copy(file, Path.Combine(Dir, file.Substring(bin.Length).TrimStart('/')));
            }
            if (string.IsNullOrEmpty(display))
            {
                xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp -screen 0 640x480x24") { UseShellExecute = false, RedirectStandardOutput = true });
                display = ":" + xvfb.StandardOutput.ReadLine();
                trayHost = XOpenDisplay(display);
                var window = XCreateSimpleWindow(trayHost, XDefaultRootWindow(trayHost), 0, 0, 1, 1, 0, UIntPtr.Zero, UIntPtr.Zero);
                XSetSelectionOwner(trayHost, XInternAtom(trayHost, "_NET_SYSTEM_TRAY_S0", false), window, IntPtr.Zero);
                XSync(trayHost, false);
            }
        }

        public void Dispose()
        {
            if (xvfb != null)
            {
                XCloseDisplay(trayHost);
                xvfb.Kill();
                xvfb.WaitForExit();
            }
            Directory.Delete(Dir, true);
        }

        /// <summary>Puts a stand-in at the path (relative to the tray folder) that prints "started: $0 $*".</summary>
        public void StandIn(string path)
        {
            var file = Path.Combine(Dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "#!/bin/sh\necho \"started: $0 $*\"\n");
            Process.Start("chmod", "+x '" + file + "'").WaitForExit();
        }

        /// <summary>
        /// Runs the tray program through the probe; returns what the probe printed, and the tools it
        /// started, which share its output: reading to the end waits for them too.
        /// </summary>
        public List<string> Run(string clicks, params string[] args)
        {
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Dir, "TrayIcon.Tests.exe"), clicks }.Concat(args).Select(p => "\"" + p + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Dir
            };
            info.EnvironmentVariables["DISPLAY"] = display;
            info.EnvironmentVariables["PATH"] = Path.Combine(Dir, "bin") + ":" + info.EnvironmentVariables["PATH"];
            using (var probe = Process.Start(info))
            {
                var lines = new List<string>();
                string line;
                while ((line = probe.StandardOutput.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                probe.WaitForExit();
                ExitCode = probe.ExitCode;
                return lines;
            }
        }

        [DllImport("libX11")] private static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11")] private static extern IntPtr XCreateSimpleWindow(IntPtr display, IntPtr parent, int x, int y, uint width, uint height, uint border, UIntPtr borderColor, UIntPtr background);
        [DllImport("libX11")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11")] private static extern int XSetSelectionOwner(IntPtr display, IntPtr selection, IntPtr owner, IntPtr time);
        [DllImport("libX11")] private static extern int XSync(IntPtr display, bool discard);
        [DllImport("libX11")] private static extern int XCloseDisplay(IntPtr display);
    }
}
