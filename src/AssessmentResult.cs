/*
 * Holds one assessment run's outcome, time, hex and integer results, machine name and log text.
 */
using System;

namespace TSLauncher
{
    public class AssessmentResult
    {
        public bool Success { get; set; }
        public DateTime ExecutionTime { get; set; }
        public string HexResult { get; set; }
        public int IntResult { get; set; }
        public string Machine { get; set; }
        public string LogText {get; set;}
    }
}
