namespace Athena.Shared.DTOs;

/// <summary>Snapshot of the agent host's CPU, memory, disk, network and GPU usage.</summary>
public class ResourceMetricsDto
{
    public double CpuUsagePercent { get; set; }
    public double MemoryUsagePercent { get; set; }
    public double DiskUsagePercent { get; set; }
    public double NetworkBytesSentPerSec { get; set; }
    public double NetworkBytesReceivedPerSec { get; set; }
    public double DiskResponseTimeMs { get; set; }
    public double DiskReadBytesPerSec { get; set; }
    public double DiskWriteBytesPerSec { get; set; }
    public double DiskQueueLength { get; set; }
    public double DiskReadIops { get; set; }
    public double DiskWriteIops { get; set; }
    public double GpuUsagePercent { get; set; }
    public double GpuMemoryPercent { get; set; }
    /// <summary>
    /// Byte counts are long so GPU memory sizes above the 32-bit range fit without overflow.
    /// </summary>
    public long GpuMemoryUsedBytes { get; set; }
    public long GpuMemoryTotalBytes { get; set; }
    public double GpuTemperatureCelsius { get; set; }
    /// <summary>
    /// Nullable, unlike the numeric fields, which default to 0.
    /// </summary>
    public string? GpuName { get; set; }
    public DateTime CollectedAt { get; set; }
}
