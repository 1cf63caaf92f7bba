using System.Threading;
using GameWork.Performance;

namespace GameWork.Threading
{
	/// <summary>
	/// A helper structure used to build a routing table within the thread message manager
	/// </summary>
	public class ThreadMessageQueue
	{
		public readonly int WriterID;
		public readonly int ReaderID;
		public readonly IThreadMessageReceiver Reader;
		public SingleReaderSingleWriterObjectQueue<ThreadMessage> Q;


		public ThreadMessageQueue( int senderID, IThreadMessageReceiver reader )
		{
			WriterID = senderID;
			Reader = reader;
			ReaderID = reader.GetReceiverID();
			// Each queue holds at most 100 messages; when a receiver is full, directed messages
			// wait in the sender queue and broadcasts are dropped.
			Q = new SingleReaderSingleWriterObjectQueue<ThreadMessage>( 100 );
		}
	}


	/// <summary>
	/// All threads should reference the same instance of this class
	/// It sits in between message senders and receivers
	/// It serves two purposes:
	/// 1: Provides a common interface for sending and receiving messages between threads.  Enforces that messages going through the interface are of type ThreadMessage
	/// 2: Through this interface, we can swap out the method of transporting the messages.  For instance, if one thread has to connect to a plugin which expects a COM-based interface, this is where it would take place.
	/// On the sending side, the wake-up message should be emitted
	/// </summary>
	public class ThreadMessageManager : IThreadMessageSender, IThreadMessageReceiver
	{
		protected static ThreadMessageManager Singleton;
		/// <summary>
		/// Lazy creation is not locked, so the first call must come from a single thread.
		/// </summary>
		public static ThreadMessageManager GetManager()
		{
			if( Singleton == null )
			{
				Singleton = new ThreadMessageManager();
			}

			return Singleton;
		}

		protected bool bShouldProcessMessages;
		protected bool bIsProcessingMessages;
		/// <summary>
		/// Both tables are guarded by ArrayAccessController; the routing loop holds a read lock for
		/// a whole pass.
		/// </summary>
		private DynamicArray<ThreadMessageQueue> SenderQueues = new DynamicArray<ThreadMessageQueue>( 9 );
		private DynamicArray<ThreadMessageQueue> ReceiverQueues = new DynamicArray<ThreadMessageQueue>( 9 );
		private Thread MessageThread;
		private MultiReadSingleWriteController ArrayAccessController = new MultiReadSingleWriteController(false);
		private Mutex ProcessMessagesMutex = new Mutex();
		private int NumIterations = 0;
		private PerformanceTimer ProgramTimer;
		private double AccumulatedProcessingTime;
		private PerformanceTimer LagTimer = new PerformanceTimer();
		private double AccumulatedLagTime;
		private double LargestLagTime;
		public bool HasStarted { get; private set; }


		/// <summary>
		/// Public interface
		/// </summary>
		protected ThreadMessageManager()
		{
			// default constructor - hide it so folks don't instantiate it
		}

		public bool SendMessage( ThreadMessage msg )
		{
			ThreadMessageQueue sendingQueue = GetSenderQueue( msg.Source );
			// Fails for unregistered senders and unknown destinations; -1 means broadcast to every
			// receiver.
			if( sendingQueue == null ) { return false; }
			if( -1 != msg.Destination )
			{
				ThreadMessageQueue receivingQueue = GetReceiverQueue( msg.Destination );
				if( receivingQueue == null ) { return false; }
			}

			// The sender queue has one reader and one writer, so each sender ID must be used by
			// one thread only.
			sendingQueue.Q.Enqueue( msg );
			return true;
		}

		public void RegisterSender( int senderID )
		{
			// Another thread can add the same ID between the read check and the write lock,
			// leaving two queues for it.
			ArrayAccessController.BeginRead();
			for( int i = 0; i < SenderQueues.Count; i++ )
			{
				ThreadMessageQueue queue = SenderQueues[i];
				if( senderID == queue.WriterID )
				{
					ArrayAccessController.FinishRead();
					return;
				}
			}
			ArrayAccessController.FinishRead();

			ArrayAccessController.BeginWrite( this );
			SenderQueues.Add( new ThreadMessageQueue( senderID, this ) );
			ArrayAccessController.FinishWrite( this );
		}

		public void UnregisterSender( int senderID )
		{
			ArrayAccessController.BeginWrite( this );
			for( int i = 0; i < SenderQueues.Count; i++ )
			{
				ThreadMessageQueue queue = SenderQueues[i];
				if( senderID == queue.WriterID )
				{
					SenderQueues.Remove( i );
					ArrayAccessController.FinishWrite( this );
					return;
				}
			}
			ArrayAccessController.FinishWrite( this );
		}

		public void RegisterReceiver( IThreadMessageReceiver receiver )
		{
			ArrayAccessController.BeginRead();
			for( int i = 0; i < ReceiverQueues.Count; i++ )
			{
				ThreadMessageQueue queue = ReceiverQueues[i];
				if( receiver == queue.Reader )
				{
					ArrayAccessController.FinishRead();
					return;
				}
			}
			ArrayAccessController.FinishRead();

			// The manager writes into every receiver queue, so it is the writer of each.
			ThreadMessageQueue q = new ThreadMessageQueue( GetSenderID(), receiver );

			ArrayAccessController.BeginWrite( this );
			ReceiverQueues.Add( q );
			ArrayAccessController.FinishWrite( this );

			// The receiver is handed its queue only after it is in the table, so it may miss
			// nothing routed later.
			receiver.SetReceivingQueue( q );
		}

		public void UnregisterReceiver( IThreadMessageReceiver receiver )
		{
			ArrayAccessController.BeginWrite( this );
			for( int i = 0; i < ReceiverQueues.Count; i++ )
			{
				ThreadMessageQueue queue = ReceiverQueues[i];
				if( receiver == queue.Reader )
				{
					ReceiverQueues.Remove( i );
					ArrayAccessController.FinishWrite( this );
					return;
				}
			}
			ArrayAccessController.FinishWrite( this );
		}

		public void ProcessMessages()
		{
			ProcessMessages( false );
		}

		public void ProcessMessages( bool bExitWhenEmpty )
		{
			ProgramTimer = new PerformanceTimer();
			ProgramTimer.Start();

			bIsProcessingMessages = true;
			bShouldProcessMessages = true;
			while( bShouldProcessMessages )
			{
				PerformanceTimer LoopTimer = new PerformanceTimer();
				LoopTimer.Start();

				// The lag timer measures the sleep between passes and is only valid once one pass
				// has run.
				if( NumIterations > 0 )
				{
					LagTimer.Stop();
					AccumulatedLagTime += LagTimer.Duration;
					if( LagTimer.Duration > LargestLagTime )
					{
						LargestLagTime = LagTimer.Duration;
					}
				}

				ProcessMessagesMutex.WaitOne();
				ArrayAccessController.BeginRead();
				for( int i = 0; i < SenderQueues.Count; i++ )
				{
					ThreadMessageQueue sender = SenderQueues[i];
					bool bRetry = false;

					do
					{
						bRetry = false;

						// A directed message for a full receiver stays at the head of its sender
						// queue until a later pass, so ordering is kept.
						while( sender.Q.HasItems )
						{
							ThreadMessage msg = sender.Q.PeekItem();
							if( -1 == msg.Destination )
							{
								// broadcast the message
								sender.Q.Dequeue();
								for( int j = 0; j < ReceiverQueues.Count; j++ )
								{
									ThreadMessageQueue receiver = ReceiverQueues[j];
									if( !receiver.Q.IsFull )
									{
										receiver.Q.Enqueue( msg );
									}
									else
									{
										Logger.LogFailure( "ERROR: " + msg.GetName() + " will not make it to receiver " + receiver.Reader.GetReceiverName() + " because the receiver's queue is full.", false );
										Logger.Log( "First item in queue is " + receiver.Q.PeekItem().GetName() );
									}
								}
							}
							else
							{
								// directed message
								ThreadMessageQueue receiver = GetReceiverQueue( msg.Destination );
								if( receiver != null ) 
								{
									if( !receiver.Q.IsFull )
									{
										sender.Q.Dequeue();
										receiver.Q.Enqueue( msg );
										// After a successful delivery the sender is drained again,
										// picking up messages written during the pass.
										bRetry = true;
									}
									else
									{
										// leave the item at the head of the sender queue until the receiver has room
										break;
									}
								}
								else
								{
									sender.Q.Dequeue();
								}
							}
						}
					} while( bRetry );
				}
				ArrayAccessController.FinishRead();
				ProcessMessagesMutex.ReleaseMutex();

				LoopTimer.Stop();
				AccumulatedProcessingTime += LoopTimer.Duration;
				LagTimer.Start();
				NumIterations++;

				if( bExitWhenEmpty )
				{
					bShouldProcessMessages = false;
				}
				else
				{
					// Sleeps about a millisecond between passes to avoid spinning a core.
					Thread.Sleep( 1 );
				}
			}
			bIsProcessingMessages = false;

			ProgramTimer.Stop();
		}

		public void BeginProcessingMessages()
		{
			if( MessageThread == null )
			{
				// The 50 is the maximum stack size in bytes, which the runtime raises to its own
				// minimum.
				MessageThread = new Thread( new ThreadStart( ProcessMessages ), 50 );
				MessageThread.Priority = ThreadPriority.Highest;
				MessageThread.Start();
				HasStarted = true;
			}
		}

		public void StopProcessingMessages()
		{
			// The loop stops after its current pass; it is not joined here.
			bShouldProcessMessages = false;
		}

		private ThreadMessageQueue GetSenderQueue( int writerID )
		{
			ArrayAccessController.BeginRead();
			for( int i = 0; i < SenderQueues.Count; ++i )
			{
				if( writerID == SenderQueues[i].WriterID )
				{
					ArrayAccessController.FinishRead();
					// Returns the queue after dropping the lock, so an unregister can remove it
					// while the caller still holds it.
					return SenderQueues[i];
				}
			}
			ArrayAccessController.FinishRead();

			return null;
		}

		private ThreadMessageQueue GetReceiverQueue( int readerID )
		{
			ArrayAccessController.BeginRead();
			for( int i = 0; i < ReceiverQueues.Count; ++i )
			{
				if( readerID == ReceiverQueues[i].Reader.GetReceiverID() )
				{
					ArrayAccessController.FinishRead();
					return ReceiverQueues[i];
				}
			}
			ArrayAccessController.FinishRead();

			return null;
		}

		/// <summary>
		/// Reentrant external interface meant to make this class behave like a communication device "a la mode" Thread Communication Device
		/// </summary>
		public int GetReceiverID()
		{
			// -1 matches the broadcast destination, so the manager is never chosen as a directed
			// target.
			return -1;
		}

		public string GetReceiverName()
		{
			return "ThreadMessageManager";
		}

		public void SetReceivingQueue( ThreadMessageQueue Q )
		{
			// don't allow the message manager to have a receiving queue
		}

		public int GetSenderID()
		{
			return -1;
		}

		public string GetSenderName()
		{
			return "ThreadMessageManager";
		}
	}
}
