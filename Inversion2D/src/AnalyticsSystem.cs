/*
 * Buffers gameplay telemetry recorded on the main thread and writes it out from one background
 * worker through BradaNo.GameAnalytics. Each record call copies its values into one of four
 * bounded queues, stamped with the current UploadTriggerCount and frame time; a full queue drops
 * the record. OnGameplayStart and OnGameplayEnd advance UploadTriggerCount, and the worker runs
 * one drain pass per advance. In a pass, generic metrics and fighter events are written merged in
 * timestamp order and frame times are packed per arena. The record file is then flushed and, after
 * a close marker, closed. Wait lets the main thread block briefly until the worker reports nothing
 * pending.
 */
using System;
using System.Linq;
using System.Text;
using GameWork;
using GameWork.Performance;
using GameWork.Threading;
using Microsoft.Xna.Framework;
using System.Threading;
using System.Diagnostics;

namespace Inversion2D
{
	public class AnalyticsSystem
	{
		/// <summary>
		/// Both flags start set, so nothing is queued until EnableAnalytics and EnableRecording
		/// have both run. bDisabled alone also blocks StartAnalyticsThread and makes the worker
		/// idle. They are volatile because the worker thread reads them.
		/// </summary>
		volatile bool bDisabled = true;
		volatile bool bRecordingDisabled = true;

		/// <summary>
		/// Marker tags sent through the generic metrics queue; the worker matches the tag text
		/// against them to open or close the record file instead of storing a metric.
		/// </summary>
		const string OpenRecordFileEventName = "OpenRecordFile";
		const string CloseRecordFileEventName = "CloseRecordFile";

		// Importance levels passed to RecordFighterEvent: 1 for movement, 5 for actions, 10 for
		// events kept while live (GameAnalytics_GADotCom keeps only importance 10 and up).
		public static class EAnalyticEventType
		{
			public const int FighterJump = 1;
			public const int FighterAction = 5;
		}

		public static class EFighterEventType
		{
			public const int TookDamage = 5;
		}

		public static class EFighterEvent
		{
			public const int FE_InputChange = 1;
			public const int SetTeam = 5;
		}


		/// <summary>
		/// Guards bPendingItems for HasPendingItems and SetHasPendingItems, which run on both the
		/// main thread and the worker.
		/// </summary>
		private Mutex PendingItemsMutex = new Mutex();

		/// <summary>
		/// UploadGroup holds UploadTriggerCount at enqueue time and Time holds CurrentFrameTime.
		/// The worker uses the first to decide which pass writes the record and the second to order
		/// it against fighter events.
		/// </summary>
		private struct GenericMetricsDatapoint
		{
			public int UploadGroup;
			public double Time;
			public StringBuilder Tag;
			public string Arena;
			public int IntVal;
			public float FloatVal;
			public StringBuilder Payload;
		}
		private struct FrameTimeDataPoint
		{
			public int UploadGroup;
			public int FrameIndex;
			public float DeltaTime;
			public double CurrentTime;
			public string Arena;
		}
		/// <summary>
		/// A by-value snapshot of a fighter taken when the event is recorded, so the worker never
		/// reads the live Fighter.
		/// </summary>
		private struct FighterPhysicsDataPoint
		{
			public int UploadGroup;
			public int Importance;
			public double Time;
			public Vector2 Location;
			public Vector2 Velocity;
			public Vector2 Right;
			public Fighter.EGroundInteractionState GroundState;
			public short NetID;
		}
		private struct FighterEventDataPoint
		{
			public FighterPhysicsDataPoint PhysicsData;
			public StringBuilder EventPath;
			public float FloatValue;
			public StringBuilder Payload;
			public string Arena;
		}
		/// <summary>
		/// Fixed capacities of 10240, 65536, 32768 and 32768 entries; the recording methods on the
		/// main thread are the only writers and RunGameAnalytics the only reader.
		/// </summary>
		private SingleReaderSingleWriterValueQueue<GenericMetricsDatapoint> GenericMetricsQueue = new SingleReaderSingleWriterValueQueue<GenericMetricsDatapoint>(10240);
		private SingleReaderSingleWriterValueQueue<FrameTimeDataPoint> FrameTimesQueue = new SingleReaderSingleWriterValueQueue<FrameTimeDataPoint>(65536);
		private SingleReaderSingleWriterValueQueue<FighterPhysicsDataPoint> FighterPhysicsQueue = new SingleReaderSingleWriterValueQueue<FighterPhysicsDataPoint>(32768);
		private SingleReaderSingleWriterValueQueue<FighterEventDataPoint> FighterEventQueue = new SingleReaderSingleWriterValueQueue<FighterEventDataPoint>(32768);

		private static Thread AnalyticsThread;
		private static AnalyticsSystem TheSystem;
		private string CurrentArenaName;

		// Atomic flags
		private bool bThreadRunning = false;
		private volatile bool bShouldTerminate = false;
		private volatile bool bDelayed = false;
		/// <summary>
		/// Compared with UploadProcessedCount: whenever the two differ the worker runs one pass.
		/// Example: OnGameplayStart raises it from 0 to 1, so a pass drains group 0 and sets the
		/// processed count to 1. The open marker, all gameplay records and the close marker then
		/// carry group 1 and wait until OnGameplayEnd raises it to 2.
		/// </summary>
		private volatile int UploadTriggerCount = 0;
		private volatile bool bPendingItems = false;
		private volatile bool bProcessing = false;
		private bool bInGameplay = false; // Only used by the main thread
		
		private int UploadProcessedCount = 0; // Only used by the GameAnalytics' thread
		private double CurrentFrameTime = 0; // Only used by the main thread

		/// <summary>
		/// Creates the single instance on first use; every static entry point reaches the shared
		/// state through it.
		/// </summary>
		public static AnalyticsSystem Get()
		{
			if( null == TheSystem )
			{
				TheSystem = new AnalyticsSystem();
			}

			return TheSystem;
		}

		#region Main Thread Interface /////////////////////////////////////////////////////////////////////////////////////

		public static void EnableAnalytics()
		{
			Get().Enable_Internal();
		}

		public static void DisableAnalytics()
		{
			Get().Disable_Internal();
		}

		public static void EnableRecording()
		{
			Get().EnableRecording_Internal();
		}

		public static void DisableRecording()
		{
			Get().DisableRecording_Internal();
		}

		public static bool IsRecordingEnabled()
		{
			return false == Get().bRecordingDisabled;
		}

		public static void StartAnalyticsThread()
		{
			if( Get().bDisabled || Get().bThreadRunning )
				return;

			// The thread is only started while analytics is enabled and no worker runs. It runs
			// until StopAnalyticsThread sets bShouldTerminate. The running flag is set before the
			// thread starts, so a Wait right after this call covers it.
			Get().bThreadRunning = true;
			AnalyticsThread = new Thread(Get().RunGameAnalytics);
			AnalyticsThread.Start();
		}

		public static void StopAnalyticsThread()
		{
			Get().bShouldTerminate = true;
		}

		public static void OnCrash()
		{
			// After a crash, analytics and recording are forced on so the crash data can still be
			// written, also when the exit has already stopped the worker.
			AnalyticsSystem.EnableAnalytics();
			AnalyticsSystem.EnableRecording();
			// Clears a pending stop request so a worker still running keeps looping and a
			// restarted one does not exit on its first check.
			Get().bShouldTerminate = false;

			if( false == Get().bThreadRunning )
				AnalyticsSystem.StartAnalyticsThread();

			BradaNo.GameAnalytics.OnCrash();
		}

		public static string GetLastWrittenFilename()
		{
			return BradaNo.GameAnalytics.GetLastWrittenFilename();
		}

		public static void SetArenaName( String name )
		{
			Get().CurrentArenaName = name;
		}

		/// <summary>
		/// The transition triggers a pass for everything recorded so far, and Wait gives the worker
		/// up to 5.0 to finish it. CurrentFrameTime is reset so the open marker is stamped 0, and
		/// the arena name travels as the marker's payload to OpenRecordFile.
		/// </summary>
		public static void OnGameplayStart( String arenaName )
		{
			OnGameplayTransition();

			Wait( 5.0 );

			var analytics = Get();

			analytics.CurrentFrameTime = 0;

			RecordMetrics( AnalyticsSystem.OpenRecordFileEventName, 0, 0, arenaName );
			analytics.bInGameplay = true;
		}

		public static void OnGameplayEnd()
		{
			// The close marker is queued before the transition so it carries the group being
			// ended; the file then closes at the end of that same pass.
			RecordMetrics(AnalyticsSystem.CloseRecordFileEventName);

			OnGameplayTransition();
			Get().bInGameplay = false;
		}

		public static bool IsInGameplay()
		{
			var analytics = Get();
			return analytics.bInGameplay;
		}

		/// <summary>
		/// Advancing UploadTriggerCount makes it differ from UploadProcessedCount, which is what
		/// starts a worker pass; records queued after this carry the new value and go to a later
		/// pass.
		/// </summary>
		private static void OnGameplayTransition()
		{
			// Trigger a new upload with everything currently in the buffers
			Thread.MemoryBarrier();
			Interlocked.Increment(ref Get().UploadTriggerCount);
			Thread.MemoryBarrier();
		}

		/// <summary>
		/// Polls with Thread.Sleep(0) until HasPendingItems turns false or
		/// PerformanceTimer.Duration exceeds timeLimit. It returns at once when no worker is
		/// running, because HasPendingItems then reports false.
		/// </summary>
		public static void Wait(double timeLimit)
		{
			PerformanceTimer waitTimer = new PerformanceTimer();
			waitTimer.Start();

			AnalyticsSystem analytics = Get();
			double currentTime = 0;
			while (currentTime <= timeLimit && analytics.HasPendingItems())
			{
				Thread.Sleep(0);

				waitTimer.Stop();
				currentTime = waitTimer.Duration;
			}
		}

		/// <summary>
		/// Polls without yielding until the worker clears bProcessing at the end of its current
		/// pass, or timeLimit elapses; it does not wait for the thread to exit.
		/// </summary>
		public static void WaitUntilTerminated(double timeLimit)
		{
			PerformanceTimer waitTimer = new PerformanceTimer();
			waitTimer.Start();

			AnalyticsSystem analytics = Get();
			double currentTime = 0;
			while (currentTime <= timeLimit && analytics.IsProcessingItems() )
			{
				waitTimer.Stop();
				currentTime = waitTimer.Duration;
			}
		}

		/// <summary>
		/// True only while the worker runs and the flag is set. Recorders set it, each pass sets it
		/// again, and the worker clears it only while idle with all four queues empty.
		/// </summary>
		public bool HasPendingItems()
		{
			PendingItemsMutex.WaitOne();
			bool bHasPending = (true == bPendingItems) && (true == bThreadRunning);
			PendingItemsMutex.ReleaseMutex();

			return bHasPending;
		}

		private void SetHasPendingItems(bool bPending)
		{
			PendingItemsMutex.WaitOne();
			bPendingItems = bPending;
			PendingItemsMutex.ReleaseMutex();
		}

		public bool IsProcessingItems()
		{
			Thread.MemoryBarrier();
			return bProcessing;
		}

		/// <summary>
		/// The caller hands both builders over. When recording is off they are returned to the
		/// StringHelpers pool here; for ordinary metrics the worker returns them after storing.
		/// </summary>
		public static void RecordMetrics(StringBuilder tag, int intVal = 0, float floatVal = 0, StringBuilder payload = null)
		{
			AnalyticsSystem analytics = Get();
			if (true == analytics.bDisabled || true == analytics.bRecordingDisabled)
			{
				if ( null != tag )
					StringHelpers.ReturnStringBuilder(tag);

				if (null != payload)
					StringHelpers.ReturnStringBuilder(payload);

				return;
			}

			// A full queue drops the record instead of blocking the main thread.
			if (analytics.GenericMetricsQueue.IsFull )
				return;

			analytics.SetHasPendingItems(true);

			GenericMetricsDatapoint dataPoint;

			// Stamps the group this record belongs to; the worker skips it until a pass runs with
			// UploadProcessedCount at least this value.
			dataPoint.UploadGroup = analytics.UploadTriggerCount;
			dataPoint.Time = analytics.CurrentFrameTime;
			dataPoint.Tag = tag;
			dataPoint.Arena = analytics.CurrentArenaName;
			dataPoint.IntVal = intVal;
			dataPoint.FloatVal = floatVal;
			dataPoint.Payload = payload;

			analytics.GenericMetricsQueue.Enqueue( ref dataPoint );
		}

		/// <summary>
		/// Wraps the strings in pooled builders; a null payload stays null, and ownership passes to
		/// the StringBuilder overload.
		/// </summary>
		public static void RecordMetrics(string tag, int intVal = 0, float floatVal = 0, string payload = null)
		{
			StringBuilder tagString = StringHelpers.BorrowStringBuilder(tag);

			StringBuilder payloadString = null;
			if (null != payload)
				payloadString = StringHelpers.BorrowStringBuilder(payload);

			RecordMetrics(tagString, intVal, floatVal, payloadString);
		}

		public static void RecordFrameTime( int frameIndex, float deltaTime, double currentTime )
		{
			Get().RecordFrameTime_Internal( frameIndex, deltaTime, currentTime );
		}

		private void RecordFrameTime_Internal( int frameIndex, float deltaTime, double currentTime )
		{
			// Updated before the enabled checks so the timestamps given to other records stay
			// current even while recording is off.
			CurrentFrameTime = currentTime;

			if( bDisabled || bRecordingDisabled )
				return;

			if( FrameTimesQueue.IsFull )
				return;

			SetHasPendingItems(true);

			FrameTimeDataPoint dataPoint;

			dataPoint.UploadGroup = UploadTriggerCount;
			dataPoint.FrameIndex = frameIndex;
			dataPoint.DeltaTime = deltaTime;
			dataPoint.CurrentTime = currentTime;
			dataPoint.Arena = CurrentArenaName;

			FrameTimesQueue.Enqueue( ref dataPoint );
		}

		public static void RecordFighterPhysics( Fighter fighter )
		{
		}

		/// <summary>
		/// Same as the StringBuilder overload, with a null eventPath or payload left null rather
		/// than borrowed.
		/// </summary>
		public static void RecordFighterEvent(int importance, Fighter fighter, string eventPath, float floatVal = 0.0f, string payload = null)
		{
			StringBuilder eventPathString = null;
			StringBuilder payloadString = null;

			if (null != eventPath)
				eventPathString = StringHelpers.BorrowStringBuilder(eventPath);

			if (null != payload)
				payloadString = StringHelpers.BorrowStringBuilder(payload);

			RecordFighterEvent(importance, fighter, eventPathString, floatVal, payloadString);
		}

		public static void RecordFighterEvent(int importance, Fighter fighter, StringBuilder eventPath, float floatVal = 0.0f, StringBuilder payload = null)
		{
			Get().RecordFighterEvent_Internal(importance, fighter, eventPath, floatVal, payload);
		}

		/// <summary>
		/// Same ownership rule as RecordMetrics: builders are returned here when recording is off,
		/// and by the worker after the event is stored.
		/// </summary>
		private void RecordFighterEvent_Internal(int importance, Fighter fighter, StringBuilder eventPath, float floatVal = 0.0f, StringBuilder payload = null)
		{
			if (bDisabled || bRecordingDisabled)
			{
				if (null != eventPath)
					StringHelpers.ReturnStringBuilder(eventPath);

				if (null != payload)
					StringHelpers.ReturnStringBuilder(payload);

				return;
			}

			AnalyticsSystem analytics = Get();
			if( analytics.FighterEventQueue.IsFull )
				return;

			analytics.SetHasPendingItems(true);

			FighterEventDataPoint dataPoint;

			// Captures the fighter's state and the importance now, since the worker writes the
			// event later.
			analytics.ExtractFighterPhysicsDataPoint(fighter, importance, out dataPoint.PhysicsData);
			
			dataPoint.EventPath = eventPath;
			dataPoint.FloatValue = floatVal;
			dataPoint.Payload = payload;
			dataPoint.Arena = CurrentArenaName;

			analytics.FighterEventQueue.Enqueue(ref dataPoint);
		}

		private void ExtractFighterPhysicsDataPoint(Fighter fighter, int importance, out FighterPhysicsDataPoint data)
		{
			data.UploadGroup = AnalyticsSystem.Get().UploadTriggerCount;
			data.Importance = importance;
			data.Time = CurrentFrameTime;
			data.Location = fighter.Location;
			data.Velocity = fighter.Velocity2D;
			data.Right = fighter.Right;
			data.NetID = fighter.NetID;
			data.GroundState = fighter.GroundState;
		}


		private void Enable_Internal()
		{
			bDisabled = false;
		}

		/// <summary>
		/// Order matters. Ending gameplay queues the close marker and triggers a pass, and Wait
		/// gives the worker up to 5.0 to write it. Only then is bDisabled set, after which new
		/// records are dropped and the worker idles.
		/// </summary>
		private void Disable_Internal()
		{
			OnGameplayEnd();

			Wait(5.0);

			bDisabled = true;
		}

		private void EnableRecording_Internal()
		{
			bRecordingDisabled = false;
		}

		private void DisableRecording_Internal()
		{
			bRecordingDisabled = true;
		}

		#endregion

		/// <summary>
		/// Worker loop. If Init fails, analytics is disabled and the running flag cleared, so
		/// StartAnalyticsThread refuses until analytics is enabled again.
		/// </summary>
		private void RunGameAnalytics(object data) // Executed in a separate thread by clients
		{
			float version = 0.11f;
			if(false == BradaNo.GameAnalytics.Init("PaperboundMP:" + version, false, null))
			{
				Console.WriteLine("***ERROR****Could not start analytics system. Shutting down analytics thread.");
				bDisabled = true;
				bThreadRunning = false;
				return;
			}

			// Capacity is capped at 64 characters, so a fighter tag ("Fighter:" plus the event
			// path) longer than that makes Append throw, and the catch below ends the loop.
			StringBuilder stringBuilder = new StringBuilder(64, 64); // tags
			StringBuilder dataBuilder = new StringBuilder(1024); // extra data

			try
			{
				while (false == bShouldTerminate)
				{
					// Idle branch: while delayed, disabled or with no new trigger, it sleeps 100
					// ms and clears the pending flag only once all four queues are empty. Records
					// of a group not yet triggered keep the flag set.
					if (bDelayed || bDisabled || UploadTriggerCount == UploadProcessedCount )
					{
						Thread.MemoryBarrier();
						if( (false == GenericMetricsQueue.HasItems ) && ( false == FrameTimesQueue.HasItems ) && ( false == FighterPhysicsQueue.HasItems ) && ( false == FighterEventQueue.HasItems ) )
						{
							SetHasPendingItems(false);
						}

						Thread.MemoryBarrier();
						Thread.Sleep(100);
						continue;
					}

					Thread.MemoryBarrier();
					// bProcessing is what WaitUntilTerminated watches. Setting bPendingItems keeps
					// Wait blocked until this pass completes and the idle branch finds the queues
					// empty.
					bProcessing = true;
					bPendingItems = true; // There is one upload process that has not been completed yet
					Thread.MemoryBarrier();

					// Process frame event data. This will get added in timestamp order to avoid any ordering
					// conflicts with non-frame event data
					//
					double safeTimestamp = float.MaxValue;

					bool bProcessedItems = true;
					bool bClosingFile = false;
					// Each round sets safeTimestamp to the earliest eligible head time of the two
					// queues, then drains from each queue the leading items no later than it;
					// rounds repeat until one drains nothing. Example: a generic head at 2.0 and a
					// fighter head at 1.5 give 1.5, so only fighter items at 1.5 go. The next
					// round, with the fighter head at 2.5, writes the generic items at 2.0.
					// float.MaxValue stands for no eligible head.
					while( bProcessedItems )
					{
						bProcessedItems = false;

						safeTimestamp = float.MaxValue;
						if( (true == GenericMetricsQueue.HasItems) && ( GenericMetricsQueue.PeekItem().UploadGroup <= UploadProcessedCount ) )
						{
							if( GenericMetricsQueue.PeekItem().Time < safeTimestamp )
								safeTimestamp = GenericMetricsQueue.PeekItem().Time;
						}

						if( ( true == FighterEventQueue.HasItems ) && ( FighterEventQueue.PeekItem().PhysicsData.UploadGroup <= UploadProcessedCount ) )
						{
							if( FighterEventQueue.PeekItem().PhysicsData.Time < safeTimestamp )
								safeTimestamp = FighterEventQueue.PeekItem().PhysicsData.Time;
						}

						while ( (true == GenericMetricsQueue.HasItems) && (GenericMetricsQueue.PeekItem().UploadGroup <= UploadProcessedCount) && (GenericMetricsQueue.PeekItem().Time <= safeTimestamp) )
						{
							GenericMetricsDatapoint dataPoint = GenericMetricsQueue.Dequeue();
							string tagString = dataPoint.Tag.ToString();

							if( tagString.Equals( OpenRecordFileEventName ) )
							{
								BradaNo.GameAnalytics.OpenRecordFile(dataPoint.Payload);
								bProcessedItems = true;
								continue;
							}

							if( tagString.Equals( CloseRecordFileEventName ) )
							{
								// The close is deferred until after the flush at the end of the
								// pass, so everything drained in this pass, including frame times,
								// reaches the file first.
								bClosingFile = true;
								bProcessedItems = true;
								continue;
							}

							// Generic metrics are stored at importance 10, with "none" when no
							// arena name was set.
							BradaNo.GameAnalytics.StoreMetrics(10, dataPoint.Time,
																		tagString.ToString(), dataPoint.Arena ?? "none", dataPoint.IntVal, dataPoint.FloatVal,
																		(null != dataPoint.Payload) ? dataPoint.Payload.ToString() : null);
							bProcessedItems = true;

							StringHelpers.ReturnStringBuilder(dataPoint.Tag);
							if (null != dataPoint.Payload)
								StringHelpers.ReturnStringBuilder(dataPoint.Payload);
						}

						while( (true == FighterEventQueue.HasItems) && ( FighterEventQueue.PeekItem().PhysicsData.UploadGroup <= UploadProcessedCount ) && ( FighterEventQueue.PeekItem().PhysicsData.Time <= safeTimestamp ) )
						{
							FighterEventDataPoint dataPoint = FighterEventQueue.Dequeue();

							// The tag is "Fighter:" plus the event path, and the fighter's NetID
							// goes in the integer slot. The payload is followed by the Location,
							// Velocity and Right vectors and the ground state as an integer.
							stringBuilder.Clear();
							stringBuilder.Append("Fighter:");
							stringBuilder.Append(dataPoint.EventPath);

							dataBuilder.Clear();
							dataBuilder.Append( dataPoint.Payload );
							StringHelpers.AppendVector( dataBuilder, "Location", dataPoint.PhysicsData.Location, 5 );
							StringHelpers.AppendVector( dataBuilder, "Velocity", dataPoint.PhysicsData.Velocity, 5 );
							StringHelpers.AppendVector( dataBuilder, "Right", dataPoint.PhysicsData.Right, 3 );
							dataBuilder.Append( ",GroundState:" );
							StringHelpers.AppendInt( dataBuilder, (int)dataPoint.PhysicsData.GroundState );

							BradaNo.GameAnalytics.StoreMetrics(dataPoint.PhysicsData.Importance, dataPoint.PhysicsData.Time,
																		stringBuilder.ToString(), dataPoint.Arena, dataPoint.PhysicsData.NetID, dataPoint.FloatValue,
																		dataBuilder.ToString());
							bProcessedItems = true;

							if (null != dataPoint.EventPath)
								StringHelpers.ReturnStringBuilder(dataPoint.EventPath);

							if (null != dataPoint.Payload)
								StringHelpers.ReturnStringBuilder(dataPoint.Payload);
						}
					}

					// Frame times skip the timestamp merge. Only the leading run of eligible
					// entries sharing the head's arena is packed into one "Game:FrameTimes" record
					// of "time:delta," pairs, with the count as its float value. Example: three
					// entries for arena A followed by two for B give one record with count 3, and
					// B's entries wait for a later pass.
					if( FrameTimesQueue.HasItems && ( FrameTimesQueue.PeekItem().UploadGroup <= UploadProcessedCount ) )
					{
						string currentArena = FrameTimesQueue.PeekItem().Arena;
						int arenaFrameCount = 0;
						dataBuilder.Clear();

						while( ( true == FrameTimesQueue.HasItems ) && ( ( FrameTimesQueue.PeekItem().UploadGroup <= UploadProcessedCount ) && ( string.Equals( currentArena, FrameTimesQueue.PeekItem().Arena ) ) ) )
						{
							FrameTimeDataPoint dataPoint = FrameTimesQueue.Dequeue();

							StringHelpers.AppendDouble( dataBuilder, dataPoint.CurrentTime, 3 );
							dataBuilder.Append( ':' );
							StringHelpers.AppendFloat( dataBuilder, dataPoint.DeltaTime, 3 );
							dataBuilder.Append( ',' );

							arenaFrameCount++;
							bProcessedItems = true;
						}

						// Stamped with the latest CurrentFrameTime rather than the times of the
						// packed entries.
						BradaNo.GameAnalytics.StoreMetrics( 0, CurrentFrameTime, "Game:FrameTimes", currentArena, 0, arenaFrameCount, dataBuilder.ToString() );
					}

					BradaNo.GameAnalytics.FlushRecordFile();

					if( true == bClosingFile )
						BradaNo.GameAnalytics.CloseRecordFile();

					// One pass per trigger step: if UploadTriggerCount rose by two, the next loop
					// iteration runs another pass for the following group.
					++UploadProcessedCount;

					Thread.MemoryBarrier();
					bProcessing = false;
					Thread.MemoryBarrier();

					Thread.Sleep(100);
				}
			}
			catch(System.Exception ex)
			{
				Console.WriteLine("Exception encountered in analytics thread. Killing thread.");
				Console.WriteLine(ex);
			}

			try
			{
				BradaNo.GameAnalytics.ShutDown();
			}
			catch(System.Exception ex)
			{
				Console.WriteLine("Encountered exception when shutting down analytics thread:\n\t" + ex.ToString());
			}

			// Lets StartAnalyticsThread start a new worker and makes HasPendingItems report false.
			bThreadRunning = false;
		}
	}
}
