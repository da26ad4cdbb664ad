/*
 * Notification with text and log level; NotifyType is fixed to Message, which sets it apart from
 * weaver results.
 */
using DotNetAgent.Api.Manager.Enums;

namespace DotNetAgent.Api.Manager.ViewModels
{
    /// <summary>
    /// A plain notification; NotifyDataTemplateSelector shows it with "messageTemplate".
    /// </summary>
    public class MessageViewModel : NotifyViewModel
    {
        public MessageViewModel(string message, LogType logType)
        {
            Message = message;
            LogType = logType;
            NotifyType = NotifyType.Message;
        }

        public string Message { get; private set; }

        public LogType LogType { get; private set; }
    }
}
