/*
 * Checks that a handler on the static DiagnosticEvent receives messages tagged with the originator
 * set by SetOriginator. A registration call with an empty list is the message source. The finally
 * block unsubscribes and restores the originator, so the static state does not reach other tests.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Common.SimpleImageProcessing;
using Xunit;

public class LoggingTests
{
    [Fact]
    public void SubscribersReceiveMessagesWithTheOriginator()
    {
        var received = new ConcurrentQueue<string>();
        DiagnosticEventHandler handler = (level, originator, format, args) => received.Enqueue(level + "|" + originator + "|" + format);
        ImageProcessingInternalLogging.DiagnosticEvent += handler;
        try
        {
            ImageProcessingInternalLogging.SetOriginator("LoggingTests");
            var info = RegistrationX.GetBestRegistrationResult(Strategy.FourCenter, 1, new List<RegistrationInfo>());
            // The level reaches the handler as INF, and format already contains the result text.
            Assert.Contains("INF|LoggingTests|Used registration: " + info, received);
        }
        finally
        {
            ImageProcessingInternalLogging.DiagnosticEvent -= handler;
            ImageProcessingInternalLogging.RestoreOriginator();
        }
    }
}
