using System.Collections.Generic;
using PLC00xG2_Configurator.Common;

namespace PLC00xG2_Configurator.GCode
{
    /// <summary>
    /// The G numbers that GCodeValidationRule knows and the parameters each takes.
    /// </summary>
    internal static class GCodeMetaDataSource
    {
        /// <summary>
        /// Every known G number: G1, and G47, the one PLC002 allows.
        /// </summary>
        public static List<int> GetKnownGCodeNumbers()
        {
            return new List<int> { 1, 47 };
        }

        /// <summary>
        /// G numbers that take the flag R: none of the known ones.
        /// </summary>
        public static List<int> GetFlagGCodeNumbers()
        {
            return new List<int>();
        }

        /// <summary>
        /// G numbers that take a loop count L.
        /// </summary>
        public static List<int> GetLoopGCodeNumbers()
        {
            return new List<int> { 1 };
        }

        /// <summary>
        /// G numbers that take a program number P.
        /// </summary>
        public static List<int> GetProgramGCodeNumbers()
        {
            return new List<int> { 1 };
        }

        /// <summary>
        /// One statement per program line of the device.
        /// </summary>
        public static int GetMaxSingleFunctionCount()
        {
            return Constants.MaxValueOfONSetting;
        }
    }
}
