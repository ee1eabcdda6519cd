/*
 * Counts seconds using awaited one-second delays. It raises Elapsed every WaitTime seconds and
 * TimeoutReached once the timeout count reaches Timeout. Start carries the count over from earlier
 * runs until ResetTimeoutCount clears it.
 */
using System;
using System.Threading.Tasks;

using BelteLix.Persistence;
using Xamarin.Forms;
using SQLite;

namespace BelteLix.Classes
{
    public class Timer
    {
        /// <summary>
        /// Seconds before TimeoutReached; only the constructor sets it.
        /// </summary>
        int Timeout { get; set; }
        int _waitTime;
        public int WaitTime { get { return _waitTime; } set { _waitTime = value; } } //time between checks

        int _timeOutCount;
        public int TimeOutCount { get { return _timeOutCount; } set { _timeOutCount = value; } }

        bool _isRunning;
        int _runCount;
        public bool IsRunning { get { return _isRunning; } set { _isRunning = value; } }

        public event EventHandler Elapsed;
        protected virtual void OnTimerElapsed()
        {
            EventHandler handler = Elapsed;

            if (handler != null)
                handler(this, new EventArgs());
        }

        public event EventHandler TimeoutReached;
        protected virtual void OnTimeoutReached()
        {
            EventHandler handler = TimeoutReached;

            if (handler != null)
                handler(this, new EventArgs());
        }

        public Timer(int waitTime, int timeOut)
        {
            WaitTime = waitTime;
           Timeout = timeOut;           
        }

        /// <summary>
        /// Example: WaitTime 5, Timeout 12 and a count of 0 raise Elapsed at about 5 and 10
        /// seconds, then stop and raise TimeoutReached at 12.
        /// </summary>
        public async Task Start()
        {
            int seconds = 0;
            // Each Start begins a new run; an earlier run still waiting on its delay then ends
            // instead of ticking beside this one.
            int run = ++_runCount;

            IsRunning = true;

            while (IsRunning && run == _runCount)
            {
                // WaitTime must not be zero; the modulo by 0 throws once seconds passes 0.
                if ((seconds != 0) && (seconds % WaitTime == 0))
                {
                    OnTimerElapsed();
                }
                await Task.Delay(1000);
                seconds++;
                // A run ended by Stop or by a newer Start still finishes its pending delay and
                // adds this increment.
                _timeOutCount++;

                if (_timeOutCount >= Timeout)
                {
                    // Stop comes before the event, so a handler may call Start again; this run
                    // then ends.
                    Stop();
                    OnTimeoutReached();
                }
            }
        }

        public void Stop()
        {
            IsRunning = false;
        }

        public void ResetTimeoutCount()
        {
            TimeOutCount = 0;
        }
    }
}
