namespace SpaceMap.Models
{
    /// <summary>A volume or folder on the screen's front page: its name, kind, and size.</summary>
    public sealed class VolumeEntry
    {
        public string Path { get; set; } = "";
        public string Label { get; set; } = "";

        public int Kind { get; set; }

        public bool Folder { get; set; }

        /// <summary>The volume's total size, -1 when unknown.</summary>
        public long Capacity { get; set; } = -1;

        /// <summary>The volume's free space, -1 when unknown.</summary>
        public long FreeBytes { get; set; } = -1;

        /// <summary>The volume's survey history.</summary>
        public VolumeHistory History { get; set; } = new();
    }
}
