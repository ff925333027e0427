using System;

namespace ExCSS
{
    /// <summary>
    /// Represents the steps property function.
    /// <a href="https://www.w3.org/TR/css3-transitions/#transition-timing-function-property">See specification</a>.
    /// </summary>
    public sealed class StepsTimingFunction : ITimingFunction
    {
        public StepsTimingFunction(Int32 intervals, Boolean start = false)
        {
            // Clamped to at least 1, so 0 or a negative count becomes one interval.
            Intervals = Math.Max(1, intervals);
            IsStart = start;
        }
        /// <summary>
        /// Gets the number of intervals.
        /// </summary>
        public Int32 Intervals
        {
            get;
        }
        /// <summary>
        /// Is the jump at the start?
        /// </summary>
        public Boolean IsStart
        {
            get;
        }
    }
}
