/*
 * Runs one delayed player or power command at a set time. SetTimer cancels any pending run, stores
 * the time and command, and Start either arms the System.Timers.Timer or runs the command at once
 * when the time is under half a second away. When the timer fires, TimerElapsed stops it so the
 * command runs only once, then starts PerformAction, which raises TimerExecuted afterwards.
 * TimerStatusChanged is raised on every start and cancel, and these events may come from a
 * thread-pool thread.
 */
using System;
using System.Threading.Tasks;
using System.Timers;
using MediaMonkey_Remote_Library.Communication;
using MediaMonkey_Remote_Library.Windows;
using NLog;

namespace MediaMonkey_Remote_Library.MediaMonkey
{
    public class SleepTimer
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private readonly Timer _timer = new Timer();

        public SleepTimer()
        {
            _timer.Elapsed += TimerElapsed;
        }

        public event Action<SleepTimer> TimerExecuted;
        public event Action<SleepTimer> TimerStatusChanged;

        public DateTime ActionTime { get; set; }

        public Commands Command { get; set; }

        /// <summary>
        /// True only while the timer is armed; it turns false as soon as the timer fires.
        /// </summary>
        public bool IsActive => _timer.Enabled;

        protected virtual void OnTimerStatusChanged(SleepTimer obj)
        {
            TimerStatusChanged?.Invoke(obj);
        }

        protected virtual void OnTimerExecuted(SleepTimer obj)
        {
            TimerExecuted?.Invoke(obj);
        }

        public void SetTimer(DateTime time, Commands command)
        {
            Cancel();

            ActionTime = time;
            Command = command;

            Start();
        }

        private void Start()
        {
            // Past times give a negative duration and take the immediate branch. For example, a
            // time 300 ms ahead runs at once, while one 2 s ahead arms a 2000 ms interval.
            var duration = ActionTime.Subtract(DateTime.Now);

            if (duration.TotalMilliseconds < 500)
            {
                // Runs on the caller's thread. Cancel inside TimerElapsed still raises
                // TimerStatusChanged.
                TimerElapsed(null, null);
                return;
            }

            _timer.Interval = duration.TotalMilliseconds;
            _timer.Start();
            OnTimerStatusChanged(this);
        }

        public void Cancel()
        {
            _timer.Stop();
            OnTimerStatusChanged(this);
        }

        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping first makes the repeating timer fire only once and reports the inactive
            // state.
            Cancel();
            // Not awaited: the elapsed handler returns while the player call is still in progress;
            // a failure is logged.
            PerformAction().ContinueWith(t => logger.Error(t.Exception, "Sleep timer action " + Command + " failed."), TaskContinuationOptions.OnlyOnFaulted);
        }

        public async Task PerformAction()
        {
            var m = MMRS.Instance.Controller;

            // Command is read when the action runs, so changing it after arming changes what
            // happens.
            switch (Command)
            {
                case Commands.Stop:
                    await m.Player5.StopPlaybackAsync();
                    break;
                case Commands.StopAfterCurrent:
                    await m.Player5.SetStopAfterCurrentAsync(true);
                    break;
                case Commands.Play:
                    await m.Player5.StartPlaybackAsync();
                    break;
                case Commands.Pause:
                    await m.Player5.PausePlaybackAsync();
                    break;
                // Each power action except lock pauses playback first; lock leaves playback
                // running.
                case Commands.ComputerShutDown:
                    await Pause(m);
                    Power.Shutdown();
                    break;
                case Commands.ComputerHibernate:
                    await Pause(m);
                    Power.Hibernate();
                    break;
                case Commands.ComputerLock:
                    Power.Lock();
                    break;
                case Commands.ComputerSleep:
                    await Pause(m);
                    Power.Sleep();
                    break;
                // These commands do nothing here but still raise TimerExecuted.
                case Commands.Toggle:
                    break;
                case Commands.ComputerScreenOff:
                    break;
                case Commands.ComputerScreenOn:
                    break;
            }

            // Not reached when a player call throws, so TimerExecuted signals only a command that
            // completed.
            OnTimerExecuted(this);
        }

        /// <summary>
        /// Pauses before a power action; a player that can't be reached doesn't stop that action.
        /// </summary>
        private static async Task Pause(Controller m)
        {
            try
            {
                await m.Player5.PausePlaybackAsync();
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Could not pause before the power action.");
            }
        }
    }
}
