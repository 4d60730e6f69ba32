/*
 * Checks that LogEventDelegator forwards formatted log4net messages to subscribers of its static
 * LogMessage event, filtered by the appender threshold. The configuration is loaded into a
 * repository named after the test, which leaves the default log4net setup untouched.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using log4net;
using log4net.Config;
using LogAppender;
using Xunit;

namespace Program.Tests.LogAppender
{
	public class LogEventDelegatorTests
	{
		[Fact]
		public void FormattedMessagesAtOrAboveThresholdReachSubscribers()
		{
			// Root admits ALL levels, so the dropped Debug message is due to the appender's INFO
			// threshold. The layout yields the "[LEVEL] message" text asserted below.
			string config = "<log4net><appender name=\"D\" type=\"LogAppender.LogEventDelegator, LogAppender\">" +
				"<threshold value=\"INFO\" /><layout type=\"log4net.Layout.PatternLayout\"><conversionPattern value=\"[%level] %message\" /></layout>" +
				"</appender><root><level value=\"ALL\" /><appender-ref ref=\"D\" /></root></log4net>";
			var repository = LogManager.CreateRepository(nameof(FormattedMessagesAtOrAboveThresholdReachSubscribers));
			XmlConfigurator.Configure(repository, new MemoryStream(Encoding.UTF8.GetBytes(config)));
			var received = new List<string>();
			LogMessage handler = message => received.Add(message);
			LogEventDelegator.LogMessage += handler;
			try
			{
				ILog log = LogManager.GetLogger(repository.Name, "T");
				log.Debug("hidden");
				log.Info("shown");
				log.Error("failed");
			}
			finally
			{
				// The event is static, so the handler is removed even when logging fails, which
				// keeps it from outliving this test.
				LogEventDelegator.LogMessage -= handler;
			}
			Assert.Equal(new[] { "[INFO] shown", "[ERROR] failed" }, received);
		}
	}
}
