using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using GameWork.Threading;
using GameWork.Threading.Messages;
using Xunit;

namespace GameWork.Tests
{
    public class ThreadMessageTests
    {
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
            manager.BeginProcessingMessages();

            List<string> received = new List<string>();
            bool[] sent = new bool[3];
            Thread uiThread = new Thread(() =>
            {
                ThreadHelpers.SetThreadID((int)EThreadID.UI);
                Stopwatch waited = Stopwatch.StartNew();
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
            Assert.Equal(new[] { "Score:0", "Score:1", "Score:2" }, received.ToArray());
        }
    }
}
