/*
 * Replays recorded game sessions. LoadGameRecord parses a comma-separated text record into
 * matches, each holding timestamped datapoints and optional per-frame durations. Start,
 * StartNextMatch or StartMatch selects a match, resets the playback clocks and hands control to
 * the game code through StartPlayback. Each Update advances a simulation clock by either real or
 * recorded frame times and passes every datapoint whose time has been reached to the game code.
 * The game code can then call ApplyDatapoint to write the values into game state objects by
 * reflection. Recorded network IDs are translated through a map the game code fills with MapNetID,
 * and playback ends once the match's datapoints run out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Threading;

using Microsoft.Xna.Framework;

namespace GameWork
{
    public class PlaybackSystem
    {
        /// <summary>
        /// Shared instance, created when the type is first used.
        /// </summary>
        public static PlaybackSystem ThePlaybackSystem = new PlaybackSystem();

        /// <summary>
        /// Index into the current match's FrameDurations. It is -1 outside playback and only
        /// advances when recorded frame times are used.
        /// </summary>
        private int CurrentFrameIndex = -1;
        /// <summary>
        /// A value of 0 is treated as normal speed by GetPlaybackSpeed.
        /// </summary>
        public float PlaybackSpeed = 1.0f;
        private DynamicArray<Match> Matches = new DynamicArray<Match>();
        /// <summary>
        /// Playback time that datapoint times are compared against; it is advanced by each frame's
        /// delta.
        /// </summary>
        private double CurrentSimulationTime;
        /// <summary>
        /// Real elapsed time scaled by playback speed, clamped so it never exceeds
        /// CurrentSimulationTime. The gap between the two clocks decides how long RunFrame waits.
        /// </summary>
        private double ActualElapsedGameTime;
        /// <summary>
        /// Next unprocessed entry in the current match's Datapoints.
        /// </summary>
        private int CurrentDatapointIndex;
        private int CurrentMatchIndex;
        private bool bActive;
        private bool bExitOnInput;
        /// <summary>
        /// When true, frames use the recorded durations and RunFrame paces itself to them.
        /// Otherwise each frame uses the real frame time scaled by playback speed.
        /// </summary>
        public bool bUseRecordedFrameTimes = false;
        /// <summary>
        /// Maps net IDs from the recording to the IDs of objects created during playback. Each
        /// reset rebuilds it empty.
        /// </summary>
        private Dictionary<short, short> NetIDMap;

        /// <summary>
        /// The match index and clocks are reset before StartPlayback is called, so the game code
        /// sees a fresh playback state for match 0.
        /// </summary>
        public void Start( GameLoop.GameCode gameCode, bool exitOnInput )
        {
            CurrentMatchIndex = 0;
            ResetPlayback();
            bActive = true;
            bExitOnInput = exitOnInput;
            gameCode.StartPlayback( this );
        }

        /// <summary>
        /// Moves to the following match in load order, then resets and restarts as Start does.
        /// </summary>
        public void StartNextMatch( GameLoop.GameCode gameCode, bool exitOnInput )
        {
            CurrentMatchIndex++;

            ResetPlayback();
            bActive = true;
            bExitOnInput = exitOnInput;
            gameCode.StartPlayback( this );
        }

        /// <summary>
        /// Finds a match by its source file and its position among the matches in that file.
        /// Returns -1 when nothing matches.
        /// </summary>
        public int GetMatchIndex( string filepath, int indexWithinFile )
        {
            for( int i = 0; i < Matches.Count; i++ )
            {
                Match m = Matches[i];
                if( m.Filename.Equals( filepath ) && m.IndexWithinFile.Equals( indexWithinFile ) )
                {
                    return i;
                }
            }
            return -1;
        }

        public void StartMatch( GameLoop.GameCode gameCode, int matchIndex, bool exitOnInput )
        {
            CurrentMatchIndex = matchIndex;

            ResetPlayback();
            bActive = true;
            bExitOnInput = exitOnInput;
            gameCode.StartPlayback( this );
        }

        /// <summary>
        /// Leaves CurrentMatchIndex and the loaded matches untouched, so the same match can be
        /// replayed.
        /// </summary>
        private void ResetPlayback()
        {
            CurrentFrameIndex = 0;
            CurrentDatapointIndex = 0;
            CurrentSimulationTime = 0.0;
            ActualElapsedGameTime = 0.0;
            NetIDMap = new Dictionary<short, short>();
        }

        public void Deactivate()
        {
            ResetPlayback();
            bActive = false;
        }

        /// <summary>
        /// Clears the clocks and drops the ID map first. If playback was active, Deactivate then
        /// resets again, so the frame index ends at 0 with an empty map rather than at -1 with
        /// null. In that case the game code, when given, also gets a zero fixed delta time and an
        /// EndPlayback call. With a null gameCode, only the internal state is reset.
        /// </summary>
        public void End( GameLoop.GameCode gameCode )
        {
            CurrentFrameIndex = -1;
            CurrentDatapointIndex = 0;
            CurrentSimulationTime = 0.0;
            ActualElapsedGameTime = 0.0;
            NetIDMap = null;

            if( bActive )
            {
                Deactivate();
                if( gameCode != null )
                {
                    gameCode.SetFixedDeltaTime( 0.0f );
                    gameCode.EndPlayback( this );
                }
            }
        }

        public bool IsActive()
        {
            return bActive;
        }

        public bool ShouldExitOnInput()
        {
            return bExitOnInput;
        }

        /// <summary>
        /// Returns the recorded duration for the current frame scaled by playback speed. When the
        /// recording has no entry for this frame, the given deltaTime is scaled instead. For
        /// example, a recorded 0.016 at speed 2 gives 0.032.
        /// </summary>
        public float GetCurrentFrameDuration( float deltaTime )
        {
            float frameDuration = deltaTime;
            if( CurrentFrameIndex < Matches[CurrentMatchIndex].FrameDurations.Count )
            {
                frameDuration = Matches[CurrentMatchIndex].FrameDurations[CurrentFrameIndex];
            }
            float playbackSpeed = GetPlaybackSpeed();
            return frameDuration * playbackSpeed;
        }

        public string GetCurrentRecordingProgramName()
        {
            return Matches[CurrentMatchIndex].ProgramName;
        }

        public float GetCurrentRecordingProgramVersion()
        {
            return Matches[CurrentMatchIndex].ProgramVersion;
        }

        /// <summary>
        /// True only while playback is active and the match was recorded by a program version below
        /// minVersion, e.g. 1.2 against 1.5.
        /// </summary>
        public bool IsPlayingOldRecording( float minVersion )
        {
            return IsActive() && GetCurrentRecordingProgramVersion() < minVersion;
        }

        private float GetPlaybackSpeed()
        {
            if( PlaybackSpeed == 0.0f )
            {
                return 1.0f;
            }
            else
            {
                return PlaybackSpeed;
            }
        }

        /// <summary>
        /// A Game:Match:Launch datapoint at the current position is processed before any
        /// simulation, whatever its time, so the match is set up before the first frame runs. When
        /// bSimulate is false, no time passes and no other datapoints are processed.
        /// </summary>
        public void Update( GameLoop.GameCode gameCode, float deltaTime, bool bSimulate )
        {
            Match currentMatch = Matches[CurrentMatchIndex];
            if( currentMatch.Datapoints[CurrentDatapointIndex].EventName.Equals( "Game:Match:Launch" ) )
            {
                ProcessDatapoint( gameCode, currentMatch.Datapoints[CurrentDatapointIndex] );
                CurrentDatapointIndex++;
            }

            if( bSimulate )
            {
                RunFrame( gameCode, deltaTime );
            }

            if( CurrentDatapointIndex >= currentMatch.Datapoints.Count )
            {
                End( gameCode );
            }
        }

        /// <summary>
        /// Each call advances both clocks, then processes all datapoints due by the new simulation
        /// time.
        /// </summary>
        public void RunFrame( GameLoop.GameCode gameCode, float actualDeltaTime )
        {
            float recordedDuration = GetCurrentFrameDuration( actualDeltaTime );

            float deltaTime;            
            if( bUseRecordedFrameTimes )
            {
                if( PlaybackSpeed != 0.0f )
                {
                    //provide a small frame buffer in order to give PlaybackMessages an opportunity to sync up
                    double targetFrameEndTime =
                       Math.Min( CurrentSimulationTime - ActualElapsedGameTime - ( 1.0f / 62.5f ), 0.45 );

                    // The wait is the lead of simulation time over real time minus one 62.5 Hz
                    // frame (0.016), capped at 0.45. A lead of 0.05 gives a wait of 0.034, while a
                    // lead below 0.016 gives a negative value and no wait.
                    Wait( targetFrameEndTime );
                }

                // The recorded duration already includes the playback speed, so it is not scaled
                // again.
                deltaTime = recordedDuration;
            }
            else
            {
                deltaTime = actualDeltaTime * GetPlaybackSpeed();
            }
            gameCode.SetFixedDeltaTime( deltaTime );

            CurrentSimulationTime += deltaTime;
            ActualElapsedGameTime += actualDeltaTime * GetPlaybackSpeed();

            // Real time is kept from running ahead of simulation time, so time lost to a slow
            // frame is forgotten rather than recovered by shortening later waits.
            ActualElapsedGameTime = Math.Min( ActualElapsedGameTime, CurrentSimulationTime );

            ProcessDatapoints( gameCode );

            // The frame index moves only in recorded-time mode, since FrameDurations is only read
            // through it.
            if( bUseRecordedFrameTimes )
            {
                CurrentFrameIndex++;
            }
        }

        /// <summary>
        /// Busy-waits until the timer's Duration reaches waitTime, yielding the thread with
        /// Sleep(0) between checks, and returns the measured duration. The loop is skipped when the
        /// first measurement already reaches waitTime.
        /// </summary>
        private float Wait( double waitTime )
        {
            GameWork.Performance.PerformanceTimer waitTimer = new GameWork.Performance.PerformanceTimer();

            waitTimer.Start();
            waitTimer.Stop();

            while( waitTimer.Duration < waitTime )
            {
                Thread.Sleep( 0 );
                waitTimer.Stop();
            }

            return (float)waitTimer.Duration;
        }

        private void ProcessDatapoints( GameLoop.GameCode gameCode )
        {
            // A tolerance of 1/32768 lets datapoints stamped at the current time, or a rounding
            // error past it, be processed this frame rather than the next.
            double currentTime = CurrentSimulationTime + ( 1.0 / 32768.0 );

            Match currentMatch = Matches[CurrentMatchIndex];
            // The bActive check stops the loop when processing a datapoint ends or deactivates
            // playback.
            while( CurrentDatapointIndex < currentMatch.Datapoints.Count &&
                currentMatch.Datapoints[CurrentDatapointIndex].Time <= currentTime && bActive )
            {
                ProcessDatapoint( gameCode, currentMatch.Datapoints[CurrentDatapointIndex] );
                CurrentDatapointIndex++;
            }            
        }

        private void ProcessDatapoint( GameLoop.GameCode gameCode,
                PlaybackSystem.PlaybackDatapoint datapoint )
        {
           gameCode.ProcessPlaybackDatapoint( this, ref datapoint );
        }

        /// <summary>
        /// Looks up the playback object for the datapoint's recorded net ID and class, then sets
        /// each public field whose name matches a key from that key's string value. Keys with no
        /// matching field, and fields other than Vector2, int or float, are skipped. A Vector2 is
        /// only written when it differs from the current value by a squared length above 0.001,
        /// about 0.032 units. Values are parsed with the invariant culture.
        /// </summary>
        public void ApplyDatapoint( ref PlaybackSystem.PlaybackDatapoint datapoint )
        {
            short playbackNetID = GetPlaybackNetID( datapoint.NetID );
            GameStateObject gso = GameStateObject.GetObject( playbackNetID, datapoint.ClassID );

            foreach( KeyValuePair<string, object> pair in datapoint.Data )
            {
                FieldInfo field = gso.GetType().GetField( pair.Key );
                if( null == field )
                {
                    continue;
                }

                if( typeof( Vector2 ) == field.FieldType )
                {
                    Vector2 newVec = ParseVector( (string)pair.Value );
                    Vector2 currentVec = (Vector2)field.GetValue( gso );
                    Vector2 delta = currentVec - newVec;
                    if( delta.LengthSquared() > 0.001f )
                    {
                        field.SetValue( gso, newVec );
                    }
                }
                else if( typeof( int ) == field.FieldType )
                {
                    field.SetValue( gso, int.Parse( (string)pair.Value,
                        CultureInfo.InvariantCulture ) );
                }
                else if( typeof( float ) == field.FieldType )
                {
                    field.SetValue( gso, float.Parse( (string)pair.Value,
                        CultureInfo.InvariantCulture ) );
                }
            }
        }

        /// <summary>
        /// Dictionary.Add throws if this original ID is already mapped in the current playback;
        /// each reset clears the map.
        /// </summary>
        public void MapNetID( short originalNetID, short playbackNetID )
        {
            NetIDMap.Add( originalNetID, playbackNetID );
        }

        /// <summary>
        /// Throws KeyNotFoundException for an ID that was never mapped; HasPlaybackNetID tests for
        /// a mapping first.
        /// </summary>
        public short GetPlaybackNetID( short originalNetID )
        {
            return NetIDMap[originalNetID];
        }

        public bool HasPlaybackNetID( short originalNetID )
        {
            return NetIDMap.ContainsKey( originalNetID );
        }

        /// <summary>
        /// Ends any current playback without notifying game code, since End gets null. With
        /// bClearOld false, the new matches are appended after those already loaded. The first line
        /// holds the program name and version, separated by a comma or colon. Every following line
        /// is one record entry, up to the end of the file or the first empty line. Any exception is
        /// written to the console, and matches parsed before it are kept.
        /// </summary>
        public void LoadGameRecord( string filepath, bool bClearOld )
        {
            End( null );
            if( bClearOld )
            {
                Matches = new DynamicArray<Match>( 20 );              
            }

            try
            {
                using( StreamReader reader = new StreamReader( filepath ) )
                {
                    char[] commaDelims = new char[] { ',', ':' };
                    
                    string firstLine = reader.ReadLine();
                    string[] firstLineTokens = firstLine.Split( commaDelims );
                    string programName = firstLineTokens[0];
                    float programVersion = float.Parse( firstLineTokens[1], CultureInfo.InvariantCulture );
                                    
                    int matchCount = 0;
                    string line = reader.ReadLine();
                    while( line != null && line.Length > 0 )
                    {
                        ParseGameRecordLine( filepath, programName, programVersion, line, ref matchCount );
                        line = reader.ReadLine();
                    }
                }
            }
            catch( Exception e )
            {
                System.Console.WriteLine( "Encountered exception while loading game record:\n\n"
                    + e.ToString() );
            }
        }

        /// <summary>
        /// Parses one record line: time, event name, an int value and a float value, then any
        /// number of key:value tokens. Game:FrameTimes lines feed the current match's frame
        /// durations instead of becoming datapoints.
        /// </summary>
        private void ParseGameRecordLine( string filepath, string programName, float programVersion, string line, ref int matchCount )
        {
            char[] delimiters = new char[] { ',' };
            string[] tokenArray = line.Split( delimiters, StringSplitOptions.RemoveEmptyEntries );
            DynamicArray<string> tokens = new DynamicArray<string>( tokenArray.Length );
            foreach( string token in tokenArray )
            {
                string trimmedToken = token.Trim();
                if( trimmedToken.Length > 0 )
                {
                    tokens.Add( trimmedToken );
                }
            }                     

            // Commas inside braces split one value across several tokens, so a token that opens
            // '{' absorbs the following tokens until one contains '}'. For example, "Pos:{1" and
            // "2}" become "Pos:{1, 2}".
            for( int i = 0; i < tokens.Count; i++ )
            {
                if( tokens[i].Contains( "{" ) ) //if we are parsing an object or array, reconstruct it from the tokens
                {
                    while( !tokens[i].Contains( "}" ) && i < tokens.Count - 1 )
                    {
                        tokens[i] += ", " + tokens[i + 1];
                        tokens.Remove( i + 1 );
                    }
                }
            }

            int currentToken = 0;

            double time = double.Parse( tokens[currentToken++], CultureInfo.InvariantCulture );
            string eventName = tokens[currentToken++];

            if( eventName.Equals( "Game:FrameTimes" ) )
            {
                ParseFrameTimes( tokens );
                return;
            }

            int intVal = int.Parse( tokens[currentToken++], CultureInfo.InvariantCulture );
            float floatVal = float.Parse( tokens[currentToken++], CultureInfo.InvariantCulture );

            PlaybackDatapoint datapoint = new PlaybackDatapoint();
            datapoint.Data = new DynamicArray<KeyValuePair<string, object>>( 8 );
            datapoint.EventName = eventName;
            datapoint.Time = time;
            // intVal and floatVal are stored boxed as int and float, while every other value stays
            // a string. This is why GetTheIntVal casts but GetInt parses.
            AddKeyValuePair( ref datapoint, "intVal", intVal );
            AddKeyValuePair( ref datapoint, "floatVal", floatVal );

            while( currentToken < tokens.Count )
            {
                AddKeyValuePair( ref datapoint, tokens[currentToken++] );
            }

            //start a new match
            if( eventName.Equals( "App:LocalSession:Begin" ) )
            {
                // Session-begin lines are dropped entirely and never become datapoints.
                return;
            }
            // A new match begins at each Game:Match:Launch, and also for the first datapoint when
            // nothing is loaded. CurrentMatchIndex is pointed at it, so later lines, frame times
            // included, go to this match, and the Launch datapoint itself becomes its first entry.
            // Arena comes from a Level key when one is present.
            if( eventName.Equals( "Game:Match:Launch" ) || Matches.Count == 0 )
            {
                Matches.Add( new Match() );
                Match writeTarget = Matches.Last();
                writeTarget.Filename = filepath;
                writeTarget.IndexWithinFile = matchCount++;
                writeTarget.ProgramName = programName;
                writeTarget.ProgramVersion = programVersion;
                writeTarget.Arena = datapoint.HasKey( "Level" ) ? datapoint.GetString( "Level" ) : null;
                CurrentMatchIndex = Matches.Count - 1;
            }

            // The part of the event name before the first colon is looked up as a type. If that
            // type derives from GameStateObject, the int value is taken as the object's net ID and
            // its class ID is looked up; ApplyDatapoint later uses both to find the object.
            string[] timeAndEvent = eventName.Split( new char[] { ':' } );
            Type type = TypeHelpers.FindType( timeAndEvent[0] );
            if( null != type && TypeHelpers.TypeCanCastTo( type, typeof( GameStateObject ) ) )
            {
                datapoint.NetID = (short)intVal;
                datapoint.ClassID = GameStateClassRegistry.GetClassID( type );
            }
            Matches[CurrentMatchIndex].Datapoints.Add( datapoint );
        }

        private void ParseFrameTimes( DynamicArray<string> tokens )
        {
            // Tokens 0 to 3 are time, event name, int value and frame count (written as the float
            // value, e.g. "120.0"). Each later token is "frame:duration", and only the duration is kept.
            int numFrames = (int)float.Parse( tokens[3], CultureInfo.InvariantCulture );

            // The durations are appended to the match most recently started while loading.
            for( int i = 4; i < tokens.Count; i++ )
            {
                string[] durationData = tokens[i].Split( new char[] { ':' } );
                Matches[CurrentMatchIndex].FrameDurations.Add( float.Parse( durationData[1], CultureInfo.InvariantCulture ) );
            }
        }

        /// <summary>
        /// Splits "key:value" at colons and keeps only the first two parts.
        /// </summary>
        private void AddKeyValuePair( ref PlaybackDatapoint datapoint, string formattedPair )
        {
            string[] parsedPair = formattedPair.Split( new char[] { ':' } );
            AddKeyValuePair( ref datapoint, parsedPair[0], parsedPair[1] );
        }

        private void AddKeyValuePair( ref PlaybackDatapoint datapoint, string key, object val )
        {
            datapoint.Data.Add( new KeyValuePair<string, object>( key, val ) );
        }

        public struct PlaybackDatapoint
        {
            public double Time;
            public short NetID;
            public short ClassID;
            public string EventName;
            public DynamicArray<KeyValuePair<string, object>> Data;

            /// <summary>
            /// Returns the first entry with this key, or -1. The getters below index with it
            /// directly, so they rely on the key being present; HasKey checks that.
            /// </summary>
            public int GetKeyIndex( string name )
            {
                for( int i = 0; i < Data.Count; i++ )
                {
                    if( Data[i].Key.Equals( name ) )
                    {
                        return i;
                    }
                }
                return -1;
            }

            public bool HasKey( string name )
            {
                return -1 != GetKeyIndex( name );
            }

            public string GetString( string name )
            {
                return (string)Data[GetKeyIndex( name )].Value;
            }

            public int GetInt( string name )
            {
                return int.Parse( (string)Data[GetKeyIndex( name )].Value,
                    CultureInfo.InvariantCulture );
            }

            public float GetFloat( string name )
            {
                return float.Parse( (string)Data[GetKeyIndex( name )].Value,
                    CultureInfo.InvariantCulture );
            }

            /// <summary>
            /// Expects the "{x, y}" form that ParseVector reads.
            /// </summary>
            public Vector2 GetVector2( string name )
            {
                return PlaybackSystem.ParseVector( GetString( name ) );
            }
            public System.Guid GetGuid( string name )
            {
                string guidStr = (string)Data[GetKeyIndex( name )].Value;
                return System.Guid.Parse( guidStr );
            }

            public int GetTheIntVal()
            {
                return ((int)Data[GetKeyIndex( "intVal" )].Value);
            }
            public float GetTheFloatVal()
            {
                return ((float)Data[GetKeyIndex( "floatVal" )].Value);
            }
        }

        /// <summary>
        /// One recorded match: where it came from, the recording program's name and version, and
        /// its datapoints in file order with optional per-frame durations.
        /// </summary>
        private class Match
        {
            public string Filename;
            public int IndexWithinFile;
            public string ProgramName;
            public float ProgramVersion;
            public string Arena;
            public DynamicArray<float> FrameDurations;
            public DynamicArray<PlaybackDatapoint> Datapoints;
            private DatapointComparer TheDatapointComparer = new DatapointComparer();

            public Match()
            {
                FrameDurations = new DynamicArray<float>();
                Datapoints = new DynamicArray<PlaybackDatapoint>();
            }

            /// <summary>
            /// Orders the datapoints by ascending Time using DatapointComparer.
            /// </summary>
            public void SortDatapoints()
            {
                GameWork.Sort.Sort<PlaybackDatapoint>.QuickSort( Datapoints, TheDatapointComparer );
            }

            private class DatapointComparer : GameWork.Types.TypeRefComparer<PlaybackDatapoint, PlaybackDatapoint>
            {
                public int Compare( ref PlaybackDatapoint a, ref PlaybackDatapoint b )
                {
                    if( a.Time > b.Time ) return 1;
                    else if( b.Time > a.Time ) return -1;
                    return 0;
                }
            }
        }

        /// <summary>
        /// Reads "{x, y}" by starting after the first character and stepping once over the
        /// separator after X; ParseFloat then skips the spaces that follow. For "{1, 2}", X is read
        /// as 1 and stops at ','. The index then steps onto the space, and Y is read as 2, stopping
        /// at '}'.
        /// </summary>
        public static Vector2 ParseVector( string str )
        {
            Vector2 result = new Vector2();
            int index = 1;
            result.X = ParseFloat( str, ref index );
            index++;
            result.Y = ParseFloat( str, ref index );
            return result;
        }

        /// <summary>
        /// Reads a decimal number starting at index, skipping leading spaces and stopping at the
        /// first character that is not a digit, '.' or '-', with index left there. Each digit after
        /// the point is scaled by a further 0.1, so "-1.25" adds 1, then 0.2 and 0.05, and is
        /// negated to -1.25. A character must follow the number, since the loop reads the next
        /// position after every digit.
        /// </summary>
        public static float ParseFloat( string str, ref int index )
        {
            float result = 0.0f;
            bool bNegative = false;
            bool bDecimal = false;
            float decimalScalar = 1.0f;
            char current = str[index];
            while( ' ' == current )
            {
                index++;
                current = str[index];
            }
            while( ( current >= '0' && current <= '9' ) || current == '.' || current == '-' )
            {
                if( '.' == current )
                {
                    bDecimal = true;
                }
                else if( '-' == current )
                {
                    bNegative = true;
                }
                else
                {
                    int value = current - '0';
                    if( bDecimal )
                    {
                        decimalScalar *= 0.1f;
                        result += value * decimalScalar;
                    }
                    else
                    {
                        result = result * 10.0f + value;
                    }
                }
                index++;
                current = str[index];
            }
            if( bNegative )
            {
                result = -result;
            }
            return result;
        }
    }
}
