/*
 * Tests MessageHandler's queue. Only one message is outstanding at a time, and MessageProcessed
 * releases the next. An unanswered message times out and is resent until its retries run out and
 * messageRetryMaxEvent fires. A heartbeat goes out whenever the queue is idle, and
 * RemoveNextMessage with only a heartbeat set returns without throwing.
 */
using System.Collections.Generic;
using System.Threading;
using J_MessageHandler;
using Xunit;

namespace AVSwitchSharp.Tests
{
    // J_MessageHandler.MessageHandler, the small message queue
    public class JMessageHandlerTests
    {
        [Fact]
        public void MessagesGoOutOneAtATimeAndMessageProcessedMovesOn()
        {
            var handler = new MessageHandler();
            var sent = new List<object>();
            handler.MessageReadyEvent += msg => sent.Add(msg.Message);

            handler.AddMessage(new MessageItem("first", "a"));
            handler.AddMessage(new MessageItem("second", "b"));
            // The second message waits until the first is marked processed.
            Assert.Equal(new object[] { "first" }, sent);

            handler.MessageProcessed();
            Assert.Equal(new object[] { "first", "second" }, sent);
        }

        [Fact]
        public void UnansweredMessageTimesOutIsResentAndAfterThreeRetriesRaisesRetryMax()
        {
            var handler = new MessageHandler();
            // The counts at the moment retry max first fires; -1 would show that it never did.
            int sent = 0, timedOut = 0, sentAtRetryMax = -1, timedOutAtRetryMax = -1;
            var retryMax = new ManualResetEventSlim();
            handler.MessageReadyEvent += msg => sent++;
            handler.MessageTimedOutEvent += msg => timedOut++;
            handler.messageRetryMaxEvent += () =>
            {
                // Only the first firing is recorded, should the event fire more than once.
                if (!retryMax.IsSet)
                {
                    sentAtRetryMax = sent;
                    timedOutAtRetryMax = timedOut;
                    retryMax.Set();
                }
            };

            // 50 is this message's time-out, so four attempts finish well inside the five-second
            // wait.
            handler.AddMessage(new MessageItem("status?", "status", 50));

            Assert.True(retryMax.Wait(5000));
            // Four sends are the first attempt plus three resends, and each of them timed out.
            Assert.Equal(4, sentAtRetryMax);
            Assert.Equal(4, timedOutAtRetryMax);
            handler.MessageProcessed();
        }

        [Fact]
        public void HeartbeatGoesOutWheneverTheQueueIsIdle()
        {
            var handler = new MessageHandler();
            var sent = new List<object>();
            handler.MessageReadyEvent += msg => sent.Add(msg.Message);

            // After 50 ms with nothing queued, the heartbeat goes out.
            handler.SetHeartbeat(new MessageItem("ping", "heartbeat"), 50);
            Assert.True(SpinWait.SpinUntil(() => sent.Count == 1, 5000));

            // The heartbeat is outstanding like any message; once processed, the queue is idle
            // again and the heartbeat repeats.
            handler.MessageProcessed();
            Assert.True(SpinWait.SpinUntil(() => sent.Count == 2, 5000));
            Assert.Equal(new object[] { "ping", "ping" }, sent);
        }

        [Fact]
        public void RemoveNextMessageWithOnlyTheHeartbeatLeavesTheQueueAsItIs()
        {
            var handler = new MessageHandler();
            handler.SetHeartbeat(new MessageItem("ping", "heartbeat"), 60000);

            // The test passes if this returns without throwing.
            handler.RemoveNextMessage();
        }
    }
}
