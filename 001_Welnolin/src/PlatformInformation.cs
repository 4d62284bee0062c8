namespace Welnolin
{
    /// <summary>
    /// Facts about the device; Configure logs every property declared here.
    /// </summary>
    public interface PlatformInformation
    {
        string CPUArch { get; }

        int CPUCoreCount { get; }

        string DeviceClass { get; }

        string DeviceModel { get; }

        bool Is64BitProcess { get; }

        string LogPath { get; }

        long TotalPhysicalMemory { get; }
    }
}
