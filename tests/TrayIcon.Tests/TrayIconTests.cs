/*
 * Runs the tray icon program through the shared TrayRun fixture: Run takes a ';'-separated list of
 * menu actions plus the program's arguments and returns the lines the program printed, such as
 * menu items, started processes and windows. The tests check the menu built from the arguments,
 * which tools start, the uninstall command, and the log on a user exit or a failed start. All
 * tests share the fixture's folder, so the menu test deletes the tool files it creates and the
 * icon test puts its icon back.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace TrayIcon.Tests
{
    public class TrayIconTests : IClassFixture<TrayRun>
    {
        /// <summary>
        /// Product code given as the second argument; the menu item and msiexec both use it
        /// lower-cased.
        /// </summary>
        private const string Code = "{6C198BBF-CACA-4631-A5D3-5F44C92ACB3E}";
        private readonly TrayRun tray;

        public TrayIconTests(TrayRun tray)
        {
            this.tray = tray;
        }

        /// <summary>
        /// Runs with only Exit and keeps the menu lines, each 'name | path' once the 6-character
        /// 'item: ' prefix is cut.
        /// </summary>
        private string[] Items(params string[] args) =>
            tray.Run("Exit", args).Where(p => p.StartsWith("item: ")).Select(p => p.Substring(6)).ToArray();

        [Fact]
        public void WithoutArgumentsTheMenuHoldsTheFourToolsAndExit()
        {
            var items = Items();

            // Four tools under the program folder, two separators with empty name and path, then
            // Exit.
            Assert.Equal(new[]
            {
                "Health Monitor | " + Path.Combine(tray.Dir, "HealthMonitor", "HealthMonitor.exe"),
                "Agent Configuration | " + Path.Combine(tray.Dir, "DotNetAgent", "DotNetAgent.SettingsUI.exe"),
                "Bulk Installation | " + Path.Combine(tray.Dir, "BulkInstallTool", "DotNetAgent.BulkInstall.exe"),
                "Custom Instrumentation | " + Path.Combine(tray.Dir, "AgentApi", "DotNetAgent.Api.Manager.exe"),
                " | ",
                " | ",
                "Exit | "
            }, items);
        }

        /// <summary>
        /// The notify argument matches after trimming and ignoring case.
        /// </summary>
        [Theory]
        [InlineData("notify")]
        [InlineData(" NoTiFy ")]
        public void NotifyShowsTheInstalledBalloon(string argument)
        {
            Assert.Contains("window: Agent Installed Successfully.", tray.Run("Exit", argument));
        }

        [Fact]
        public void ExactlyTwoArgumentsAddTheUninstallItemWithTheLowerCaseCode()
        {
            Assert.Contains(Items("notify", Code), p => p.StartsWith("Uninstall") && p.EndsWith(" | " + Code.ToLower()));
            // A third argument drops the uninstall item.
            Assert.DoesNotContain(Items("notify", Code, "extra"), p => p.StartsWith("Uninstall"));
        }

        [Fact]
        public void EachMenuItemAndTheDoubleClickStartTheirTool()
        {
            var tools = new[] { "HealthMonitor/HealthMonitor.exe", "DotNetAgent/DotNetAgent.SettingsUI.exe", "BulkInstallTool/DotNetAgent.BulkInstall.exe", "AgentApi/DotNetAgent.Api.Manager.exe" };
            foreach (var tool in tools)
            {
                // Puts a file at each tool path so the program finds and starts it.
                tray.StandIn(tool);
            }

            var output = tray.Run("Health Monitor;Agent Configuration;Bulk Installation;Custom Instrumentation;double-click;Exit");

            var started = output.Where(p => p.StartsWith("started: ")).OrderBy(p => p).ToArray();
            // The double-click starts Health Monitor a second time, hence tools[0] again; each
            // start line ends in a space after the path, and both lists are sorted since the order
            // is not checked.
            var expected = tools.Concat(new[] { tools[0] }).Select(p => "started: " + Path.Combine(tray.Dir, p) + " ").OrderBy(p => p).ToArray();
            Assert.Equal(expected, started);
            foreach (var tool in tools)
            {
                // Removed so later tests find the tools missing.
                File.Delete(Path.Combine(tray.Dir, tool));
            }
        }

        [Fact]
        public void UninstallStartsMsiexecWithTheCodeAndEnds()
        {
            tray.StandIn("bin/msiexec.exe");

            var output = tray.Run("Uninstall", "notify", Code);

            // msiexec is started from bin with /x and the lower-cased code.
            Assert.Contains("started: " + Path.Combine(tray.Dir, "bin", "msiexec.exe") + " /x " + Code.ToLower(), output);
            Assert.Contains("main returned", output);
            Assert.Contains("icon in tray: False", output);
            Assert.Equal(0, tray.ExitCode);
        }

        [Fact]
        public void AMissingToolIsNotStartedAndExitEndsTheProgram()
        {
            var output = tray.Run("Agent Configuration;Exit");

            Assert.DoesNotContain(output, p => p.StartsWith("started: "));
            Assert.Equal("main returned", output.Last());
            Assert.Contains("icon in tray: False", output);
            Assert.Equal(0, tray.ExitCode);
            // The exit message is the second-to-last line of the agent log.
            Assert.EndsWith("Tray Icon exited by user.", File.ReadLines(tray.AgentLog).Reverse().Skip(1).First());
        }

        [Fact]
        public void AMissingIconStopsStartUpAndIsLogged()
        {
            var icon = Path.Combine(tray.Dir, "Images", "BulkInstall.ico");
            // Moved away to make start-up fail; the finally block puts it back for the other
            // tests.
            File.Move(icon, icon + ".away");
            try
            {
                var output = tray.Run("Exit");

                // Start-up stops before any menu item is printed.
                Assert.Equal(new[] { "main returned" }, output);
                // The failure is logged on a line holding ' Ex: ' with the exception type and the
                // missing file's name.
                var error = File.ReadLines(tray.AgentLog).Last(p => p.Contains(" Ex: "));
                Assert.Contains("FileNotFoundException", error);
                Assert.Contains("BulkInstall.ico", error);
            }
            finally
            {
                File.Move(icon + ".away", icon);
            }
        }
    }
}
