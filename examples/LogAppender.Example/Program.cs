/*
 * Configures log4net from an in-memory XML string that sends every logger to a LogEventDelegator
 * appender with an INFO threshold, subscribes a console printer to its static LogMessage event,
 * then logs one message at each level from Debug to Error.
 */
using System;
using System.IO;
using System.Text;
using log4net;
using log4net.Config;
using LogAppender;

// Plays log4net's caller: configures the appender from XML, subscribes and logs.
class Program
{
	const string Config =
		"<log4net>" +
		"<appender name=\"Delegator\" type=\"LogAppender.LogEventDelegator, LogAppender\">" +
		"<threshold value=\"INFO\" />" +
		"<layout type=\"log4net.Layout.PatternLayout\"><conversionPattern value=\"%-5level %logger - %message\" /></layout>" +
		"</appender>" +
		"<root><level value=\"ALL\" /><appender-ref ref=\"Delegator\" /></root>" +
		"</log4net>";

	static void Main()
	{
		// The XML configures the repository of this assembly, which is the one that
		// LogManager.GetLogger(string) uses for calls made from here.
		XmlConfigurator.Configure(LogManager.GetRepository(typeof(Program).Assembly), new MemoryStream(Encoding.UTF8.GetBytes(Config)));
		LogEventDelegator.LogMessage += message => Console.WriteLine("received: " + message);
		ILog log = LogManager.GetLogger("Example");
		// The root level ALL passes this event on to the appender, but the appender's INFO
		// threshold drops it.
		log.Debug("below the threshold, not delivered");
		log.Info("information message");
		log.Warn("warning message");
		log.Error("error message");
	}
}
