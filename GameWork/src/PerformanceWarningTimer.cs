/*
 * Measures a task with a PerformanceTimer and compares its duration with an allowance in seconds.
 * The constructor that takes a name starts timing at once; the allowance-only one waits for Start.
 */
#region Using Directives

using System;

using Microsoft.Xna.Framework;

#endregion

namespace GameWork
{
namespace Performance
{
    // Times a task and prints a warning on Stop if it took longer than its time allowance
    public struct PerformanceWarningTimer
    {
        public PerformanceTimer     Timer;
        public string               TaskName;
        public float                TimeAllowance;

        /// <summary>
        /// Does not start the timer; call Start before Stop.
        /// </summary>
        public PerformanceWarningTimer( float timeAllowance )
        {
            TaskName = "Unnamed Task";
            TimeAllowance = timeAllowance;
            Timer = new PerformanceTimer();
        }
        public PerformanceWarningTimer( string task, float timeAllowance )
        {
            // A null name falls back to "Unnamed Task", so the warning text always has a name.
            TaskName = ( task == null ? "Unnamed Task" : task );
            TimeAllowance = timeAllowance;
            Timer = new PerformanceTimer();
            Start();
        }

        #region Methods
        public void Start()
        {
            Timer.Start();
        }
        public void Start( string task, float timeAllowance )
        {
            TaskName = ( task == null ? "Unnamed Task" : task );
            TimeAllowance = timeAllowance;
            Timer.Start();
        }
        public void Stop()
        {
            Timer.Stop();
            float TimeAllowed = TimeAllowance;
            // Prints only when the global warning setting is on and the duration is strictly
            // greater than the allowance.
            if( EngineGlobalSettings.bPrintPerformanceWarnings && Timer.Duration > TimeAllowed )
            {
                Console.WriteLine( "Waited " + Timer.Duration + " seconds for " + TaskName + "!" );
            }
        }
        #endregion
    };

}
}
