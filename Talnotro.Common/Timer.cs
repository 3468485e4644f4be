using System;
using System.Threading;
using System.Threading.Tasks;

namespace Talnotro.Common
{
    /// <summary>
    /// Таймер для определения простоя
    /// </summary>
    public class Timer
    {
        /// <summary>
        /// Взведен ли таймер?
        /// </summary>
        protected bool working;
        /// <summary>
        /// Флаг сработавшего таймера
        /// </summary>
        protected bool elapsed = false;
        /// <summary>
        /// Последний запуск
        /// </summary>
        protected int lastResetTick = 0;
        /// <summary>
        /// Время простоя
        /// </summary>
        protected TimeSpan interval;

        /// <summary>
        /// Событие срабатывает при первом истечении интервала при опросе CheckElapsedTime,
        /// если тот вызывается периодически
        /// </summary>
        public virtual event EventHandler Elapsed;

        /// <summary>
        /// Задать интервал времени простоя перед срабатыванием таймера
        /// </summary>
        public virtual TimeSpan Interval
        {
            get { return interval; }
            set { interval = value; }
        }

        /// <summary>
        /// Сбросить таймер и начать отсчет времени простоя сначала
        /// </summary>
        public virtual void ResetTimer()
        {
            working = true;
            elapsed = false;
            lastResetTick = Environment.TickCount;
        }

        /// <summary>
        /// Остановить таймер
        /// </summary>
        public virtual void Stop()
        {
            working = false;
            elapsed = false;
        }

        /// <summary>
        /// Асинхронная задача на проверку истечения времени
        /// </summary>
        public async Task BackgroundTask(CancellationToken cancellationToken)
        {
            // Runs until the token is cancelled. Task.Delay then throws, so awaiting callers see
            // cancellation. Polling once a second can make Elapsed fire up to a second late.
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                if (working)
                {
                    CheckElapsedTime();
                }
            }
        }

        /// <summary>
        /// Вернуть текущий интервал времени простоя
        /// </summary>
        protected virtual TimeSpan GetElapsedTime()
        {
            // TickCount wraps after about 24.9 days. Unchecked int subtraction still gives the
            // right difference for spans shorter than that.
            return TimeSpan.FromMilliseconds(Environment.TickCount - lastResetTick);
        }

        /// <summary>
        /// Проверить простой и, если наступил, вызвать событие Elapsed
        /// </summary>
        protected virtual void CheckElapsedTime()
        {
            // The comparison is strict: with a 5 s interval, exactly 5000 ms does not fire.
            if (GetElapsedTime() > interval)
            {
                // Elapsed fires once per idle period, until ResetTimer is called or the idle time
                // falls below the interval.
                if (!elapsed)
                {
                    elapsed = true;
                    if (Elapsed != null)
                    {
                        Elapsed(this, EventArgs.Empty);
                    }
                }
            }
            else
            {
                // Re-arms the event, for example when Interval is raised above the current idle
                // time.
                elapsed = false;
            }
        }
    }
}
