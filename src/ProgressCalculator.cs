using System;

namespace Ixdalin.Omneo.Helpers
{
    /// <summary>
    /// Maps the progress of one part of a process onto the progress of the whole.
    /// </summary>
    public static class ProgressCalculator
    {
        /// <summary>
        /// Returns start plus the share of part that value is of maximum.
        /// </summary>
        public static double CalculateProgress(double start, double part, double value, double maximum)
        {
            return start + part * value / maximum;
        }

        /// <summary>
        /// Returns a progress that rises from start towards start plus part without reaching it,
        /// for a part whose length is not known.
        /// </summary>
        public static double CalculateAsymptoticProgress(double start, double part, double value, double timeConstant)
        {
            return start + part * (1.0 - Math.Exp(-value / timeConstant));
        }
    }
}
