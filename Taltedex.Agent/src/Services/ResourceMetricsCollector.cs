/*
 * Samples Windows resource usage (CPU, memory, system-drive space, network throughput, disk
 * latency, queue length, throughput and IOPS, and NVIDIA GPU stats) and packs it into a
 * ResourceMetricsDto. The constructor runs Initialize, which creates each performance counter with
 * a priming read, records a network byte baseline, probes for nvidia-smi and starts a 200 ms timer
 * that tracks peak disk response time and queue length. Getters read counters on demand, while
 * network rates come from byte-count deltas between calls, GPU readings are refreshed at most
 * every 2 s, and disk peaks are cleared each time they are read. GetCurrentMetrics refreshes
 * network and GPU state once and then calls the getters, and Dispose stops the timer before
 * releasing the counters.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using CliWrap;
using CliWrap.Buffered;
using Microsoft.Extensions.Logging;
using Athena.Shared.DTOs;

namespace Taltedex.Agent.Services;

/// <summary>
/// Collects real-time system resource metrics using Windows Performance Counters.
/// Implements IDisposable to properly clean up performance counters.
/// </summary>
[SupportedOSPlatform("windows")]
public class ResourceMetricsCollector : IResourceMetricsCollector, IDisposable
{
    private readonly ILogger<ResourceMetricsCollector> _logger;
    
    /// <summary>
    /// Each counter stays null if Initialize throws before reaching it, and every getter checks for
    /// null and returns 0 in that case.
    /// </summary>
    private PerformanceCounter? _cpuCounter;
    private PerformanceCounter? _diskResponseTimeCounter;
    private PerformanceCounter? _diskReadCounter;
    private PerformanceCounter? _diskWriteCounter;
    private PerformanceCounter? _diskQueueLengthCounter;
    private PerformanceCounter? _diskReadIopsCounter;
    private PerformanceCounter? _diskWriteIopsCounter;
    
    /// <summary>
    /// Set only after every step in Initialize has succeeded, and read and written under _initLock.
    /// </summary>
    private bool _isInitialized = false;
    private readonly object _initLock = new object();
    
    // Network metrics tracking
    private long _previousBytesSent = 0;
    private long _previousBytesReceived = 0;
    /// <summary>
    /// MinValue means no baseline has been taken yet, which InitializeNetworkTracking replaces with
    /// the current time.
    /// </summary>
    private DateTime _previousNetworkSampleTime = DateTime.MinValue;
    /// <summary>
    /// These hold the last computed rates, so a call made less than 100 ms after the previous
    /// update returns the earlier value unchanged.
    /// </summary>
    private double _networkBytesSentPerSec = 0;
    private double _networkBytesReceivedPerSec = 0;
    
    // GPU metrics tracking (NVIDIA only)
    private double _gpuUsagePercent = 0;
    /// <summary>
    /// These hold the last values parsed successfully, and a field whose parse fails keeps its
    /// previous value.
    /// </summary>
    private double _gpuMemoryPercent = 0;
    private long _gpuMemoryUsedBytes = 0;
    private long _gpuMemoryTotalBytes = 0;
    private double _gpuTemperatureCelsius = 0;
    /// <summary>
    /// Stays null when no GPU is detected, and the DTO then carries a null GpuName.
    /// </summary>
    private string? _gpuName;
    private bool _hasNvidiaGpu = false;
    /// <summary>
    /// Replaced in InitializeGpuTracking by the full install path when that file exists, otherwise
    /// left as a bare name resolved through PATH.
    /// </summary>
    private string _nvidiaSmiPath = "nvidia-smi";
    
    // GPU polling is rate-limited because nvidia-smi shells out.
    // Cache the reading for 2 s.
    private DateTime _lastGpuUpdate = DateTime.MinValue;
    /// <summary>
    /// Used by UpdateGpuMetrics to skip shelling out again within 2 s of the last query.
    /// </summary>
    private readonly TimeSpan _gpuUpdateInterval = TimeSpan.FromSeconds(2);

    // Disk metrics background sampling
    private Timer? _diskMetricsSampler;
    /// <summary>
    /// Peak values seen by the timer since the last read, and each getter returns its peak and
    /// resets it to 0.
    /// </summary>
    private double _diskResponseTimeMaxMs = 0;
    private double _diskQueueLengthMax = 0;
    /// <summary>
    /// Guards both peaks, because the timer callback runs on a thread-pool thread while the getters
    /// run on the caller's thread.
    /// </summary>
    private readonly object _diskMetricsLock = new object();

    public ResourceMetricsCollector(ILogger<ResourceMetricsCollector> logger)
    {
        _logger = logger;
        Initialize();
    }

    /// <summary>
    /// The lock and flag keep the setup from running twice. If any step throws, the remaining steps
    /// are skipped, so later counters stay null, the sampler never starts and _isInitialized stays
    /// false.
    /// </summary>
    private void Initialize()
    {
        lock (_initLock)
        {
            if (_isInitialized)
                return;

            try
            {
                // Initialize performance counters
                _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                _cpuCounter.NextValue(); // First call always returns 0

                _diskResponseTimeCounter = new PerformanceCounter("PhysicalDisk", "Avg. Disk sec/Transfer", "_Total");
                // Primed like the others, so the first timer sample already has a previous reading
                // to compare against.
                _diskResponseTimeCounter.NextValue();

                _diskReadCounter = new PerformanceCounter("PhysicalDisk", "Disk Read Bytes/sec", "_Total");
                _diskReadCounter.NextValue(); // First call always returns 0

                _diskWriteCounter = new PerformanceCounter("PhysicalDisk", "Disk Write Bytes/sec", "_Total");
                _diskWriteCounter.NextValue(); // First call always returns 0

                _diskQueueLengthCounter = new PerformanceCounter("PhysicalDisk", "Current Disk Queue Length", "_Total");
                _diskQueueLengthCounter.NextValue();

                _diskReadIopsCounter = new PerformanceCounter("PhysicalDisk", "Disk Reads/sec", "_Total");
                _diskReadIopsCounter.NextValue();

                _diskWriteIopsCounter = new PerformanceCounter("PhysicalDisk", "Disk Writes/sec", "_Total");
                _diskWriteIopsCounter.NextValue();

                // Initialize network traffic tracking
                InitializeNetworkTracking();

                // Initialize GPU detection
                InitializeGpuTracking();

                // Start disk metric background sampler (every 200ms)
                _diskMetricsSampler = new Timer(SampleDiskMetrics, null, TimeSpan.FromMilliseconds(200), TimeSpan.FromMilliseconds(200));

                _isInitialized = true;
                _logger.LogDebug("ResourceMetricsCollector initialized successfully");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to initialize performance counters. CPU metrics may be unavailable");
            }
        }
    }

    private void InitializeNetworkTracking()
    {
        try
        {
            // Takes the starting byte totals so the first UpdateNetworkMetrics call can compute a
            // rate from a real delta instead of from zero.
            var (bytesSent, bytesReceived) = GetTotalNetworkBytes();
            _previousBytesSent = bytesSent;
            _previousBytesReceived = bytesReceived;
            _previousNetworkSampleTime = DateTime.Now;
            _networkBytesSentPerSec = 0;
            _networkBytesReceivedPerSec = 0;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error initializing network tracking");
        }
    }

    /// <summary>
    /// Runs every 200 ms and keeps only the maximum, so a latency spike between two collections is
    /// still reported. Any exception is swallowed so a failing counter does not break the timer.
    /// </summary>
    private void SampleDiskMetrics(object? state)
    {
        try
        {
            lock (_diskMetricsLock)
            {
                if (_diskResponseTimeCounter != null)
                {
                    // The counter reports seconds per transfer, so a reading of 0.004 becomes 4
                    // ms.
                    var responseTimeMs = _diskResponseTimeCounter.NextValue() * 1000f;
                    if (responseTimeMs > _diskResponseTimeMaxMs)
                    {
                        _diskResponseTimeMaxMs = responseTimeMs;
                    }
                }

                if (_diskQueueLengthCounter != null)
                {
                    var queueLength = _diskQueueLengthCounter.NextValue();
                    if (queueLength > _diskQueueLengthMax)
                    {
                        _diskQueueLengthMax = queueLength;
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Sums IPv4 byte counters over interfaces that are up and are neither loopback nor tunnel. If
    /// enumeration throws midway, the sums gathered so far are returned, or (0, 0) if nothing was
    /// read.
    /// </summary>
    private (long sent, long received) GetTotalNetworkBytes()
    {
        long bytesSent = 0;
        long bytesReceived = 0;

        try
        {
            // Get network interfaces that are up and not loopback
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up &&
                            ni.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                            ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel);

            foreach (var ni in interfaces)
            {
                var stats = ni.GetIPv4Statistics();
                bytesSent += stats.BytesSent;
                bytesReceived += stats.BytesReceived;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error reading network interface statistics");
        }

        return (bytesSent, bytesReceived);
    }

    /// <summary>
    /// Computes the rate as the byte delta divided by elapsed seconds, so 5,000,000 bytes sent over
    /// 2.5 s gives 2,000,000 bytes per second, and then makes the current totals the new baseline.
    /// </summary>
    private void UpdateNetworkMetrics()
    {
        try
        {
            var now = DateTime.Now;
            var (currentBytesSent, currentBytesReceived) = GetTotalNetworkBytes();

            var elapsedSeconds = (now - _previousNetworkSampleTime).TotalSeconds;
            
            // Only update if enough time has passed (at least 100ms)
            if (elapsedSeconds > 0.1)
            {
                var sentDelta = currentBytesSent - _previousBytesSent;
                var receivedDelta = currentBytesReceived - _previousBytesReceived;

                // Handle counter overflow/reset
                if (sentDelta >= 0 && receivedDelta >= 0)
                {
                    _networkBytesSentPerSec = sentDelta / elapsedSeconds;
                    _networkBytesReceivedPerSec = receivedDelta / elapsedSeconds;
                }

                _previousBytesSent = currentBytesSent;
                _previousBytesReceived = currentBytesReceived;
                _previousNetworkSampleTime = now;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error updating network metrics");
        }
    }

    /// <summary>
    /// Looks for nvidia-smi.exe under Program Files first and falls back to whatever PATH resolves.
    /// A GPU is assumed present only if querying its name succeeds with non-empty output.
    /// </summary>
    private void InitializeGpuTracking()
    {
        try
        {
            // Check if nvidia-smi exists
            var nvidiaSmiPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "NVIDIA Corporation", "NVSMI", "nvidia-smi.exe");

            if (!File.Exists(nvidiaSmiPath))
            {
                // Try PATH
                nvidiaSmiPath = "nvidia-smi";
            }
            _nvidiaSmiPath = nvidiaSmiPath;

            var result = RunNvidiaSmi("--query-gpu=name --format=csv,noheader,nounits");
            if (!string.IsNullOrEmpty(result))
            {
                _hasNvidiaGpu = true;
                // Trim removes the trailing newline. If the output holds more than one line, all
                // of them end up in the name.
                _gpuName = result.Trim();
                _logger.LogDebug("NVIDIA GPU detected: {GpuName}", _gpuName);
                
                // Get initial metrics
                UpdateGpuMetrics();
            }
            else
            {
                _hasNvidiaGpu = false;
                _logger.LogDebug("No NVIDIA GPU detected");
            }
        }
        catch (Exception ex)
        {
            _hasNvidiaGpu = false;
            _logger.LogDebug(ex, "Error initializing GPU tracking");
        }
    }

    /// <summary>
    /// Blocks on the asynchronous CliWrap call. Validation is turned off, so a non-zero exit code
    /// returns null instead of throwing, and a launch failure such as a missing executable also
    /// returns null.
    /// </summary>
    private string? RunNvidiaSmi(string arguments)
    {
        try
        {
            var output = Cli.Wrap(_nvidiaSmiPath)
                .WithArguments(arguments)
                .WithValidation(CommandResultValidation.None)
                .ExecuteBufferedAsync()
                .GetAwaiter()
                .GetResult();
            
            if (output.ExitCode == 0)
            {
                return output.StandardOutput;
            }
        }
        catch
        {
            // Ignore errors
        }
        
        return null;
    }

    /// <summary>
    /// Does nothing when no NVIDIA GPU was detected or when less than 2 s have passed since the
    /// last query, and callers then read the cached fields.
    /// </summary>
    private void UpdateGpuMetrics()
    {
        if (!_hasNvidiaGpu)
            return;

        var now = DateTime.Now;
        
        // Rate limit GPU queries
        if (now - _lastGpuUpdate < _gpuUpdateInterval)
            return;

        try
        {
            // Query all GPU metrics in one call
            var result = RunNvidiaSmi(
                "--query-gpu=utilization.gpu,memory.used,memory.total,temperature.gpu " +
                "--format=csv,noheader,nounits");

            if (!string.IsNullOrEmpty(result))
            {
                // Expects a line such as "35, 2048, 8192, 61", giving utilization percent, used
                // MB, total MB and temperature in that order.
                var parts = result.Split(',');
                if (parts.Length >= 4)
                {
                    // Parse GPU utilization
                    if (double.TryParse(parts[0].Trim(), out var gpuUsage))
                        _gpuUsagePercent = gpuUsage;

                    // Parse memory used (MB)
                    if (double.TryParse(parts[1].Trim(), out var memUsed))
                        _gpuMemoryUsedBytes = (long)(memUsed * 1024 * 1024);

                    // Parse memory total (MB)
                    if (double.TryParse(parts[2].Trim(), out var memTotal))
                        _gpuMemoryTotalBytes = (long)(memTotal * 1024 * 1024);

                    // Calculate memory percent
                    if (_gpuMemoryTotalBytes > 0)
                        _gpuMemoryPercent = Math.Round(_gpuMemoryUsedBytes * 100.0 / _gpuMemoryTotalBytes, 1);

                    // Parse temperature
                    if (double.TryParse(parts[3].Trim(), out var temp))
                        _gpuTemperatureCelsius = temp;
                }
            }

            // Updated even when the query returned nothing, so a failing nvidia-smi is also
            // retried at most every 2 s.
            _lastGpuUpdate = now;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error updating GPU metrics");
        }
    }

    /// <summary>
    /// The counter reports usage averaged since its previous NextValue call, so the interval
    /// covered is the time between two calls of this method.
    /// </summary>
    public double GetCpuUsagePercent()
    {
        try
        {
            if (_cpuCounter != null)
            {
                var value = _cpuCounter.NextValue();
                return Math.Round(value, 1);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error reading CPU counter");
        }
        return 0;
    }

    /// <summary>
    /// WMI reports both values in kilobytes, but only their ratio is used. A total of 16,000,000
    /// with 4,000,000 free gives 75.0.
    /// </summary>
    public double GetMemoryUsagePercent()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem");
            foreach (var obj in searcher.Get())
            {
                var totalMemory = Convert.ToDouble(obj["TotalVisibleMemorySize"]);
                var freeMemory = Convert.ToDouble(obj["FreePhysicalMemory"]);
                if (totalMemory > 0)
                {
                    var usedPercent = (1.0 - (freeMemory / totalMemory)) * 100.0;
                    return Math.Round(usedPercent, 1);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error reading memory usage");
        }
        return 0;
    }

    /// <summary>
    /// Chooses the ready fixed drive whose root matches the system directory's root, for example
    /// "C:\", or the first ready fixed drive if none matches. Returns 0 when no drive qualifies.
    /// </summary>
    public double GetDiskUsagePercent()
    {
        try
        {
            var systemDrive = Path.GetPathRoot(Environment.SystemDirectory);
            var drives = DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType == DriveType.Fixed);
            
            var drive = drives.FirstOrDefault(d => d.Name.Equals(systemDrive, StringComparison.OrdinalIgnoreCase))
                     ?? drives.FirstOrDefault();
            
            if (drive != null && drive.TotalSize > 0)
            {
                var usedBytes = drive.TotalSize - drive.AvailableFreeSpace;
                var usedPercent = ((double)usedBytes / drive.TotalSize) * 100.0;
                return Math.Round(usedPercent, 1);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error reading disk usage");
        }
        return 0;
    }

    /// <summary>
    /// Each call runs an update, so calling this and the received getter within 100 ms of each
    /// other returns two rates from the same sample.
    /// </summary>
    public double GetNetworkBytesSentPerSec()
    {
        // Update first, then return
        UpdateNetworkMetrics();
        return Math.Round(_networkBytesSentPerSec, 0);
    }

    public double GetNetworkBytesReceivedPerSec()
    {
        // Update first, then return
        UpdateNetworkMetrics();
        return Math.Round(_networkBytesReceivedPerSec, 0);
    }

    /// <summary>
    /// Returns the peak recorded since the previous call and clears it, so two quick calls in a row
    /// give the peak and then 0. The value stays 0 if the sampler never started.
    /// </summary>
    public double GetDiskResponseTimeMs()
    {
        lock (_diskMetricsLock)
        {
            var val = _diskResponseTimeMaxMs;
            _diskResponseTimeMaxMs = 0;
            return Math.Round(val, 2);
        }
    }

    /// <summary>
    /// Like the other on-demand counters, the value averages over the time since this counter's
    /// previous NextValue call.
    /// </summary>
    public double GetDiskReadBytesPerSec()
    {
        try
        {
            if (_diskReadCounter != null)
            {
                var value = _diskReadCounter.NextValue();
                return Math.Round(value, 0);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error reading disk read counter");
        }
        return 0;
    }

    public double GetDiskWriteBytesPerSec()
    {
        try
        {
            if (_diskWriteCounter != null)
            {
                var value = _diskWriteCounter.NextValue();
                return Math.Round(value, 0);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error reading disk write counter");
        }
        return 0;
    }

    /// <summary>
    /// Reports the largest queue length seen by the sampler since the previous call and resets it,
    /// just as GetDiskResponseTimeMs does for latency.
    /// </summary>
    public double GetDiskQueueLength()
    {
        lock (_diskMetricsLock)
        {
            var val = _diskQueueLengthMax;
            _diskQueueLengthMax = 0;
            return Math.Round(val, 2);
        }
    }

    /// <summary>
    /// Rounded to one decimal place, unlike the byte-rate getters, which round to whole numbers.
    /// </summary>
    public double GetDiskReadIops()
    {
        try
        {
            if (_diskReadIopsCounter != null)
            {
                var value = _diskReadIopsCounter.NextValue();
                return Math.Round(value, 1);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error reading disk read IOPS counter");
        }
        return 0;
    }

    public double GetDiskWriteIops()
    {
        try
        {
            if (_diskWriteIopsCounter != null)
            {
                var value = _diskWriteIopsCounter.NextValue();
                return Math.Round(value, 1);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error reading disk write IOPS counter");
        }
        return 0;
    }

    /// <summary>
    /// Network and GPU state are refreshed once and read from the fields directly, so both network
    /// directions come from a single sample. The disk peaks are reset as a side effect of building
    /// this DTO.
    /// </summary>
    public ResourceMetricsDto GetCurrentMetrics()
    {
        // Update network and GPU metrics once
        UpdateNetworkMetrics();
        UpdateGpuMetrics();

        return new ResourceMetricsDto
        {
            CpuUsagePercent = GetCpuUsagePercent(),
            MemoryUsagePercent = GetMemoryUsagePercent(),
            DiskUsagePercent = GetDiskUsagePercent(),
            NetworkBytesSentPerSec = Math.Round(_networkBytesSentPerSec, 0),
            NetworkBytesReceivedPerSec = Math.Round(_networkBytesReceivedPerSec, 0),
            DiskResponseTimeMs = GetDiskResponseTimeMs(),
            DiskReadBytesPerSec = GetDiskReadBytesPerSec(),
            DiskWriteBytesPerSec = GetDiskWriteBytesPerSec(),
            DiskQueueLength = GetDiskQueueLength(),
            DiskReadIops = GetDiskReadIops(),
            DiskWriteIops = GetDiskWriteIops(),
            GpuUsagePercent = _gpuUsagePercent,
            GpuMemoryPercent = _gpuMemoryPercent,
            GpuMemoryUsedBytes = _gpuMemoryUsedBytes,
            GpuMemoryTotalBytes = _gpuMemoryTotalBytes,
            GpuTemperatureCelsius = _gpuTemperatureCelsius,
            GpuName = _gpuName,
            CollectedAt = DateTime.Now
        };
    }

    /// <summary>
    /// Stops the timer before releasing the counters the callback reads. Every field is set to
    /// null, so a later getter call returns 0 and a second Dispose does nothing.
    /// </summary>
    public void Dispose()
    {
        // Stop the disk sampler first so no background tasks hold counters.
        _diskMetricsSampler?.Dispose();
        _diskMetricsSampler = null;

        // Dispose all PerformanceCounters to release OS resources.
        _cpuCounter?.Dispose();
        _cpuCounter = null;

        _diskResponseTimeCounter?.Dispose();
        _diskResponseTimeCounter = null;

        _diskReadCounter?.Dispose();
        _diskReadCounter = null;

        _diskWriteCounter?.Dispose();
        _diskWriteCounter = null;

        _diskQueueLengthCounter?.Dispose();
        _diskQueueLengthCounter = null;

        _diskReadIopsCounter?.Dispose();
        _diskReadIopsCounter = null;

        _diskWriteIopsCounter?.Dispose();
        _diskWriteIopsCounter = null;
    }
}
