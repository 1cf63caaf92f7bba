/*
 * Exercises the cross-thread message manager. Receivers register to be handed a queue, and senders
 * register by thread id. SendMessage then delivers a message to the receiver's queue, which the
 * receiving thread drains with ThreadMessage.ProcessMessages. One test sends three messages
 * between two threads and checks their order. The other overfills a receiver's queue and checks
 * that routing still returns and that every message arrives in order. Both tests use the single
 * manager from GetManager.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using GameWork.Threading;
using GameWork.Threading.Messages;
using Xunit;

namespace GameWork.Tests
{
    public class ThreadMessageTests
    {
        /// <summary>
        /// Receiver for the UI thread id; the manager hands it its queue through SetReceivingQueue,
        /// and the UI thread drains that queue through Queue.
        /// </summary>
        class UIReceiver : IThreadMessageReceiver
        {
            public ThreadMessageQueue Queue;
            public int GetReceiverID() { return (int)EThreadID.UI; }
            public string GetReceiverName() { return "UI"; }
            public void SetReceivingQueue(ThreadMessageQueue q) { Queue = q; }
        }

        [Fact]
        public void MessagesSentOnOneThreadArriveInOrderOnAnother()
        {
            ThreadMessageManager manager = ThreadMessageManager.GetManager();
            UIReceiver receiver = new UIReceiver();
            manager.RegisterReceiver(receiver);
            manager.RegisterSender((int)EThreadID.Simulation);
            // Routing is started here and stopped once both threads have joined; the second test
            // instead routes by calling ProcessMessages itself.
            manager.BeginProcessingMessages();

            List<string> received = new List<string>();
            // Each slot holds SendMessage's result for one message; slots are written on the
            // simulation thread and read only after Join.
            bool[] sent = new bool[3];
            Thread uiThread = new Thread(() =>
            {
                // The draining thread tags itself with the UI id, and received is touched only by
                // this thread until it is joined.
                ThreadHelpers.SetThreadID((int)EThreadID.UI);
                Stopwatch waited = Stopwatch.StartNew();
                // The loop ends when all three messages have arrived or after ten seconds, so a
                // lost message gives a failed assertion rather than a hang.
                while (received.Count < 3 && waited.ElapsedMilliseconds < 10000)
                {
                    ThreadMessage.ProcessMessages(receiver.Queue.Q, msg =>
                    {
                        received.Add(((GenericMessage)msg).MessageName + ":" + ((GenericMessage)msg).Payload);
                        return true;
                    });
                    Thread.Sleep(1);
                }
            });
            Thread simulationThread = new Thread(() =>
            {
                // Sends come from a thread tagged with Simulation, the sender id registered above.
                ThreadHelpers.SetThreadID((int)EThreadID.Simulation);
                for (int i = 0; i < 3; ++i)
                {
                    sent[i] = manager.SendMessage(new GenericMessage("Score", i, EThreadID.Simulation, EThreadID.UI));
                }
            });
            uiThread.Start();
            simulationThread.Start();
            simulationThread.Join();
            uiThread.Join();
            manager.StopProcessingMessages();

            Assert.Equal(new[] { true, true, true }, sent);
            // Payloads 0, 1, 2 must arrive in the order they were sent.
            Assert.Equal(new[] { "Score:0", "Score:1", "Score:2" }, received.ToArray());
        }

        class NetworkReceiver : IThreadMessageReceiver
        {
            public ThreadMessageQueue Queue;
            public int GetReceiverID() { return (int)EThreadID.Network; }
            public string GetReceiverName() { return "Network"; }
            public void SetReceivingQueue(ThreadMessageQueue q) { Queue = q; }
        }

        [Fact]
        public void MessagesForAFullReceiverWaitAndArriveInOrder()
        {
            ThreadMessageManager manager = ThreadMessageManager.GetManager();
            NetworkReceiver receiver = new NetworkReceiver();
            manager.RegisterReceiver(receiver);
            manager.RegisterSender((int)EThreadID.ContentStreaming);

            // 120 messages for a receiver whose queue holds 100: the last 20 wait until it reads.
            List<int> received = new List<int>();
            Thread worker = new Thread(() =>
            {
                // The worker takes the receiver's thread id, so on this one thread it both routes
                // messages and drains the Network queue.
                ThreadHelpers.SetThreadID((int)EThreadID.Network);
                for (int i = 0; i < 120; ++i)
                {
                    manager.SendMessage(new GenericMessage("Load", i, EThreadID.ContentStreaming, EThreadID.Network));
                    // Routing runs at i = 59 and i = 119. The first call routes 60 messages and
                    // the second routes 60 more, a total of 120 against a capacity of 100, which
                    // leaves 20 pending.
                    if (i % 60 == 59)
                        manager.ProcessMessages(true);
                }
                // On the first pass the 100 delivered messages are drained and routing then moves
                // the 20 waiting ones; the second pass drains those 20.
                for (int pass = 0; pass < 2; ++pass)
                {
                    ThreadMessage.ProcessMessages(receiver.Queue.Q, msg =>
                    {
                        received.Add((int)((GenericMessage)msg).Payload);
                        return true;
                    });
                    manager.ProcessMessages(true);
                }
            }) { IsBackground = true };
            worker.Start();
            // Join has a timeout, and IsBackground lets the process exit even if the worker stays
            // blocked inside routing.
            Assert.True(worker.Join(10000), "routing did not return while the receiver's queue was full");
            manager.UnregisterReceiver(receiver);
            manager.UnregisterSender((int)EThreadID.ContentStreaming);
            // Range(0, 120) is 0 through 119, so no message may be lost, duplicated or reordered.
            Assert.Equal(Enumerable.Range(0, 120).ToArray(), received.ToArray());
        }
    }
}
