using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using AVProSwitcher;
using Janus.Comms;
using Janus.MessageHandler;
using Xunit;

namespace AVSwitchSharp.Tests
{
    // Janus.MessageHandler.MessageHandler, as AVSwitchCS and AVProConnectMsgHandler use it
    public class MessageQueueTests
    {
        /// <summary>
        /// Passed to Rig as the model for Driver.setModule; every test in this class uses the same
        /// value.
        /// </summary>
        private const ushort OTHER = 1;

        [Fact]
        public void MessagesGoOutOneAtATimeWithTheDelayBetweenThem()
        {
            using (var rig = new Rig(9, OTHER))
            {
                // ConnectTcp returns only after "state 1" is recorded, so the routes below are
                // queued on a live link.
                rig.ConnectTcp();
                rig.Driver.SetOutputToInput(1, 4, 1, "VIDEO");
                rig.Driver.SetOutputToInput(2, 5, 1, "VIDEO");
                rig.Driver.SetOutputToInput(3, 6, 1, "VIDEO");
                // Waiting for the last route guarantees the earlier two events are already in the
                // list before it is read.
                rig.WaitFor("3 6 1 VIDEO");

                // Skip(2) drops the two events the test expects from the connection itself,
                // leaving only the route replies in send order.
                Assert.Equal(new[] { "1 4 1 VIDEO", "2 5 1 VIDEO", "3 6 1 VIDEO" }, rig.Events.Skip(2));
                // The gap between two replies must fall between 450 and 4000 ms. For example,
                // replies at 1200 and 1750 ms give 550 and pass, while replies sent back to back
                // would fail the lower bound.
                Assert.InRange(rig.TimeOf("2 5 1 VIDEO") - rig.TimeOf("1 4 1 VIDEO"), 450, 4000);
                Assert.InRange(rig.TimeOf("3 6 1 VIDEO") - rig.TimeOf("2 5 1 VIDEO"), 450, 4000);
            }
        }

        [Fact]
        public void NewMessageReplacesAQueuedOneWithItsTag()
        {
            using (var rig = new Rig(9, OTHER))
            {
                rig.ConnectTcp();
                // The assertions rely on both output 2 messages still waiting in the queue when
                // the second one is added.
                rig.Driver.SetOutputToInput(1, 1, 1, "VIDEO");
                rig.Driver.SetOutputToInput(2, 2, 1, "VIDEO");
                rig.Driver.SetOutputToInput(2, 5, 1, "VIDEO");
                rig.Driver.SetOutputToInput(3, 3, 1, "VIDEO");
                rig.WaitFor("3 3 1 VIDEO");

                Assert.Equal(new[] { "1 1 1 VIDEO", "2 5 1 VIDEO", "3 3 1 VIDEO" }, rig.Events.Skip(2));
                // The switcher log proves the replaced command never reached the wire, not just
                // that no reply came back for it.
                Assert.DoesNotContain("OUT2 VS IN2", rig.SwitcherLog.ToString());
            }
        }

        private static T ConnectHandler<T>(Rig rig, T handler) where T : MessageHandler
        {
            var tcp = new TCPSocketClient();
            tcp.Initialise("127.0.0.1", rig.Switcher.Port, 32000);
            // The handler is hooked before OpenComms so the transition to OPERATIONAL cannot be
            // missed.
            handler.onConnectStateChanged += (newState, oldState) => rig.Record("handler " + newState);
            handler.Initialize(tcp);
            handler.OpenComms();
            rig.WaitFor("handler " + MessageHandler.OPERATIONAL);
            rig.ClearEvents();
            return handler;
        }

        /// <summary>
        /// For example, Route(3, 3, 5) sends "A01SET OUT3 VS IN3\r\n" at priority 5.
        /// </summary>
        private static MessageItem Route(int output, int input, int priority)
        {
            return new MessageItem(Encoding.ASCII.GetBytes("A01SET OUT" + output + " VS IN" + input + "\r\n"),
                "A01SET OUT" + output + " VS Resp:OUT" + output + " VS", BlockTagsType.NONE, 5000, -1, priority);
        }

        [Fact]
        public void HigherPriorityGoesFirst()
        {
            using (var rig = new Rig(9, OTHER))
            {
                AVProConnectMsgHandler handler = ConnectHandler(rig, new AVProConnectMsgHandler(rig.Driver));
                handler.SendMessage(Route(1, 1, 0));
                handler.SendMessage(Route(2, 2, 0));
                handler.SendMessage(Route(3, 3, 5));
                // Output 2 has the lower priority and is expected last, so its reply marks the end
                // of the run.
                rig.WaitFor("2 2 1 VIDEO");

                // No Skip is needed because ConnectHandler cleared the connection events; the
                // priority 5 route overtakes output 2, which was queued earlier.
                Assert.Equal(new[] { "1 1 1 VIDEO", "3 3 1 VIDEO", "2 2 1 VIDEO" }, rig.Events);
            }
        }

        [Fact]
        public void UnansweredMessageIsRetriedThenTheHandlerReconnects()
        {
            using (var rig = new Rig(9, OTHER))
            {
                AVProConnectMsgHandler handler = ConnectHandler(rig, new AVProConnectMsgHandler(rig.Driver));
                int sentBeforeReconnect = 0;
                // Only the first drop to state 0 is counted, because the guard stops later drops
                // from overwriting the count.
                handler.onConnectStateChanged += (newState, oldState) =>
                {
                    if (newState == 0 && sentBeforeReconnect == 0)
                    {
                        sentBeforeReconnect = Regex.Matches(rig.SwitcherLog.ToString(), "received: A01GET NOTHING").Count;
                    }
                };
                handler.SendMessage(new MessageItem(Encoding.ASCII.GetBytes("A01GET NOTHING\r\n"), "A01GET NOTHING Resp:NEVER", 300, 1));
                rig.WaitFor("handler " + MessageHandler.OPERATIONAL);

                // Two copies are expected before the handler gives up: the first send and one
                // retry.
                Assert.Equal(2, sentBeforeReconnect);
                Assert.Equal("handler 0", rig.Events.First());
                // The reconnect must pass through states 1 and 2 before it reaches OPERATIONAL
                // again.
                Assert.Equal(new[] { "handler 1", "handler 2", "handler " + MessageHandler.OPERATIONAL }, rig.Events.Skip(rig.Events.Length - 3));
            }
        }

        [Fact]
        public void AfterTheLinkDropsOnlyTheUnansweredMessageIsSentAgainOnceReconnected()
        {
            using (var rig = new Rig(9, OTHER))
            {
                AVProConnectMsgHandler handler = ConnectHandler(rig, new AVProConnectMsgHandler(rig.Driver));
                handler.SendMessage(Route(1, 1, 0));
                handler.SendMessage(new MessageItem(Encoding.ASCII.GetBytes("A01GET NOTHING\r\n"), "A01GET NOTHING Resp:NEVER", 5000));
                // The link is cut only after the unanswered message has reached the switcher, so
                // it is in flight when the link drops.
                Assert.True(SpinWait.SpinUntil(() => rig.SwitcherLog.ToString().Contains("received: A01GET NOTHING"), 5000));

                int port = rig.Switcher.Port;
                rig.Switcher.Dispose();
                rig.WaitFor("handler 0");
                rig.Switcher = new Switcher(port, 9, TextWriter.Synchronized(rig.SwitcherLog));
                rig.Switcher.Start();
                // Reconnecting takes longer than a reply, so the wait is 10000 ms instead of the
                // default 5000.
                rig.WaitFor("handler " + MessageHandler.OPERATIONAL, 10000);

                Assert.True(SpinWait.SpinUntil(() => Regex.Matches(rig.SwitcherLog.ToString(), "received: A01GET NOTHING").Count == 2, 5000));
                // The route was answered before the drop, so it must not be sent again.
                Assert.Single(Regex.Matches(rig.SwitcherLog.ToString(), "received: A01SET OUT1 VS IN1"));
            }
        }

        [Fact]
        public void ClosedAndOpenedDuringTheDelayBetweenMessagesTheQueueGoesOn()
        {
            using (var rig = new Rig(9, OTHER))
            {
                AVProConnectMsgHandler handler = ConnectHandler(rig, new AVProConnectMsgHandler(rig.Driver));
                handler.SendMessage(Route(1, 1, 0));
                rig.WaitFor("1 1 1 VIDEO");
                // The short sleep lands the close and reopen inside the delay after a reply, which
                // the first test shows is at least 450 ms.
                Thread.Sleep(100);
                handler.CloseComms();
                handler.OpenComms();
                rig.WaitFor("handler " + MessageHandler.OPERATIONAL);

                handler.SendMessage(Route(2, 2, 0));
                rig.WaitFor("2 2 1 VIDEO");
            }
        }

        [Fact]
        public void TheBaseHandlerTakesAWholeReplyAsTheAnswerAndMovesOn()
        {
            using (var rig = new Rig(9, OTHER))
            {
                MessageHandler handler = ConnectHandler(rig, new MessageHandler());
                handler.AddMessage(Route(1, 1, 0));
                handler.AddMessage(Route(2, 2, 0));
                // The second SET reaching the switcher shows that the base handler accepted the
                // first reply and moved on.
                Assert.True(SpinWait.SpinUntil(() => rig.SwitcherLog.ToString().Contains("received: A01SET OUT2 VS IN2"), 5000));
            }
        }
    }
}
