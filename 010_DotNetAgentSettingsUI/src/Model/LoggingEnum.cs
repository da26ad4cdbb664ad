/*
 * Log levels from OFF at -1 up to DEBUG at 4, each tagged with its display text through a
 * Description attribute.
 */
using System.ComponentModel;

namespace DotNetAgent.SettingsUI.Model
{
    public enum LoggingEnum
    {
        [Description("OFF")]
        OFF = -1,
        [Description("CRITICAL")]
        CRITICAL = 0,
        [Description("ERROR")]
        ERROR = 1,
        [Description("WARNING")]
        WARNING = 2,
        [Description("INFO")]
        INFO = 3,
        [Description("DEBUG")]
        DEBUG = 4
    }
}
