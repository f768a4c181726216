namespace SpaceMap.Models
{
    /// <summary>A volume's survey history, as the record line reads it.</summary>
    public sealed class VolumeHistory
    {
        /// <summary>
        /// Zero means never surveyed; HistoryLine shows a change only from two surveys up.
        /// </summary>
        public int SurveyCount { get; set; }

        /// <summary>When the newest survey finished, unix ms.</summary>
        public long LastAtMs { get; set; }

        /// <summary>The net change, bytes.</summary>
        public long Delta { get; set; }

        /// <summary>When the change is counted from, unix ms.</summary>
        public long DeltaSinceMs { get; set; }

        /// <summary>The folder most of the change is in, "" when none.</summary>
        public string Mostly { get; set; } = "";
    }
}
