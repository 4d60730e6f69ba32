/*
 * Renders each log4net event to text through the appender's layout and raises one static event,
 * shared by all instances, with that text.
 */
using log4net;
using log4net.Core;


namespace LogAppender
{
    public class LogEventDelegator : log4net.Appender.AppenderSkeleton
    {
        public static event LogMessage LogMessage;

        private void InvokeLogMessage(string Message)
        {
            // The local copy keeps the null check and the call on the same handler list if a
            // subscriber leaves in between.
            LogMessage handler = LogMessage;
            if (handler != null)
            {
                handler(Message);
            }
        }

        protected override void Append(log4net.Core.LoggingEvent loggingEvent)
        {
            InvokeLogMessage(RenderLoggingEvent(loggingEvent));
        }
    }
}
