/*
 * Gathers a Windows machine's inventory, mostly from WMI queries and the registry. It covers the
 * OS, hardware, boot security, processors, memory, volumes, physical disks, network, shares,
 * installed software, services and environment variables, and, when streaming, hotfixes, optional
 * features, local groups, a rustdesk.exe install and an optional missing-update scan. Every
 * collector runs on the thread pool through ThrottledCollectAsync, whose static semaphore lets at
 * most four run at once across all instances. CollectFullInventoryAsync fills one InventoryDto
 * from twelve collectors, while CollectInventoryStreamingAsync yields each module as it finishes,
 * followed by metrics and agent info. Most collectors catch their own errors and return whatever
 * they gathered before the failure.
 */
using System.Collections;
using System.Diagnostics;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Athena.Shared.DTOs;
using Taltedex.Agent.Helpers;

namespace Taltedex.Agent.Services;

/// <summary>
/// SupportedOSPlatform("windows") marks the class as Windows-only for the platform analyzer,
/// matching its use of WMI, the registry and ServiceController, which are Windows APIs.
/// </summary>
[SupportedOSPlatform("windows")]
public class InventoryCollector : IInventoryCollector
{
    private readonly ILogger<InventoryCollector> _logger;
    /// <summary>
    /// Read only once per run, after all modules have finished, so the metrics snapshot reflects
    /// the machine at the end of collection.
    /// </summary>
    private readonly IResourceMetricsCollector _metricsCollector;
    /// <summary>
    /// Optional. When null, the streaming run never adds the "missingupdates" module, and nothing
    /// else in the class touches it.
    /// </summary>
    private readonly IUpdateScanner? _updateScanner;

    /// <summary>
    /// updateScanner may be omitted, leaving _updateScanner null. The other two dependencies are
    /// stored as given.
    /// </summary>
    public InventoryCollector(ILogger<InventoryCollector> logger, IResourceMetricsCollector metricsCollector, IUpdateScanner? updateScanner = null)
    {
        _logger = logger;
        _metricsCollector = metricsCollector;
        _updateScanner = updateScanner;
    }

    // ── Shared WMI throttle (limits parallel ManagementObjectSearcher queries) ─

    private static readonly SemaphoreSlim _wmiThrottle = new(4);

    // Async wrapper that throttles WMI-heavy collectors via the shared semaphore
    // and returns the result cleanly for use with ContinueWith continuations.
    private async Task<T> ThrottledCollectAsync<T>(Func<T> collector, CancellationToken cancellationToken)
    {
        // The wait sits outside the try on purpose. If the token is cancelled while waiting,
        // WaitAsync throws without taking a slot, so the finally block, which would release a slot
        // never acquired, is not reached.
        await _wmiThrottle.WaitAsync(cancellationToken);
        try
        {
            // Task.Run moves the blocking collector onto the thread pool, and the slot stays held
            // for its whole run. The token only stops a collector that has not started yet; it
            // does not interrupt one already running.
            return await Task.Run(collector, cancellationToken);
        }
        finally
        {
            // Releasing in finally means a collector that throws still frees its slot. Otherwise
            // four failures would leave every later caller of either collection method waiting
            // forever on the shared semaphore.
            _wmiThrottle.Release();
        }
    }

    // ── Private types ────────────────────────────────────────────────────

    private class WmiNetworkData
    {
        public bool IsDhcpEnabled { get; set; }
        /// <summary>
        /// Null when WMI returned no DNSServerSearchOrder array. It is passed unchanged into
        /// NetworkInterfaceDto.DnsServers, so consumers must accept a null list as well as an empty
        /// one.
        /// </summary>
        public List<string>? DnsServers { get; set; }
    }

    // ── Full inventory collection ─────────────────────────────

    public async Task<InventoryDto> CollectFullInventoryAsync(CancellationToken cancellationToken = default)
    {
        // Runs only the twelve collectors below. Updates, features, local groups, the rustdesk.exe
        // probe and the missing-update scan appear only in the streaming path.
        _logger.LogInformation("Starting full inventory collection...");
        var startTime = DateTime.Now;

        // Created before the try so the caller always gets an object back, at least with hostname
        // and timestamp, even when collection fails early.
        var inventory = new InventoryDto
        {
            AgentHostname = Environment.MachineName,
            CollectedAt = DateTime.Now
        };

        try
        {
            // All twelve tasks start at once and queue on the shared semaphore. Each continuation
            // writes a different property of inventory, so no two continuations write the same
            // field. With OnlyOnRanToCompletion, a collector that throws or is cancelled leaves
            // its property unset and its continuation cancelled, which makes the WhenAll below
            // throw. Properties set by other continuations remain.
            var tasks = new List<Task>
            {
                ThrottledCollectAsync(CollectOperatingSystem, cancellationToken)
                    .ContinueWith(t => inventory.OperatingSystem = t.Result, TaskContinuationOptions.OnlyOnRanToCompletion),
                ThrottledCollectAsync(CollectHardware, cancellationToken)
                    .ContinueWith(t => inventory.Hardware = t.Result, TaskContinuationOptions.OnlyOnRanToCompletion),
                ThrottledCollectAsync(CollectBootSecurity, cancellationToken)
                    .ContinueWith(t => inventory.BootSecurity = t.Result, TaskContinuationOptions.OnlyOnRanToCompletion),
                ThrottledCollectAsync(CollectProcessors, cancellationToken)
                    .ContinueWith(t => inventory.Processors = t.Result, TaskContinuationOptions.OnlyOnRanToCompletion),
                ThrottledCollectAsync(CollectMemorySlots, cancellationToken)
                    .ContinueWith(t => inventory.MemorySlots = t.Result, TaskContinuationOptions.OnlyOnRanToCompletion),
                ThrottledCollectAsync(CollectStorageDevices, cancellationToken)
                    .ContinueWith(t => inventory.StorageDevices = t.Result, TaskContinuationOptions.OnlyOnRanToCompletion),
                ThrottledCollectAsync(CollectPhysicalDisks, cancellationToken)
                    .ContinueWith(t => inventory.PhysicalDisks = t.Result, TaskContinuationOptions.OnlyOnRanToCompletion),
                ThrottledCollectAsync(CollectNetwork, cancellationToken)
                    .ContinueWith(t =>
                    {
                        (inventory.NetworkConfig, inventory.NetworkInterfaces) = t.Result;
                        // The lambda returns t.Result so this continuation is a Task<T> like the
                        // others. The deconstruction assigns both NetworkConfig and
                        // NetworkInterfaces from the single tuple that CollectNetwork returns.
                        return t.Result;
                    }, TaskContinuationOptions.OnlyOnRanToCompletion),
                ThrottledCollectAsync(CollectNetworkShares, cancellationToken)
                    .ContinueWith(t => inventory.NetworkShares = t.Result, TaskContinuationOptions.OnlyOnRanToCompletion),
                ThrottledCollectAsync(CollectSoftware, cancellationToken)
                    .ContinueWith(t => inventory.Software = t.Result, TaskContinuationOptions.OnlyOnRanToCompletion),
                ThrottledCollectAsync(CollectServices, cancellationToken)
                    .ContinueWith(t => inventory.WindowsServices = t.Result, TaskContinuationOptions.OnlyOnRanToCompletion),
                ThrottledCollectAsync(CollectEnvironmentVariables, cancellationToken)
                    .ContinueWith(t => inventory.EnvironmentVariables = t.Result, TaskContinuationOptions.OnlyOnRanToCompletion),
            };

            // Awaits the continuations, not the collectors, so every property that will be set has
            // been set once this returns. A cancelled continuation makes this await throw into the
            // catch below, and the metrics and agent info steps are then skipped.
            await Task.WhenAll(tasks);

            inventory.ResourceMetrics = _metricsCollector.GetCurrentMetrics();
            // Runs after the modules finish, although the agent info it builds uses only process
            // and environment data.
            inventory.AgentInfo = CollectAgentInfo(inventory);

            // Elapsed time is wall-clock time and includes the time collectors spent waiting for
            // semaphore slots.
            var elapsed = DateTime.Now - startTime;
            _logger.LogInformation("Inventory collection completed in {ElapsedMs}ms", elapsed.TotalMilliseconds);
        }
        catch (Exception ex)
        {
            // The error is logged and swallowed. The caller still receives the partially filled
            // inventory from the return below and cannot tell from the return value that something
            // failed.
            _logger.LogError(ex, "Error during inventory collection");
        }

        return inventory;
    }

    // ── Streaming collection ──────────────────────────────────────────

    /// <summary>
    /// Collects inventory data and yields results as each module completes.
    /// </summary>
    public async IAsyncEnumerable<(string moduleName, object data)> CollectInventoryStreamingAsync(
        InventoryContext? context = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // None of this body runs until the caller first calls MoveNextAsync. From then, all
        // sixteen module tasks start together and queue on the shared semaphore. The network
        // module wraps its tuple in an anonymous object with properties named config and ifaces,
        // so consumers see those names rather than NetworkConfig and NetworkInterfaces.
        _logger.LogInformation("Starting streaming inventory collection...");
        var startTime = DateTime.Now;

        // Build all module tasks labelled by their inventory key
        var moduleTasks = new Dictionary<string, Task<object>>
        {
            ["os"] = ThrottledCollectAsync<object>(CollectOperatingSystem, cancellationToken),
            ["hardware"] = ThrottledCollectAsync<object>(CollectHardware, cancellationToken),
            ["bootsecurity"] = ThrottledCollectAsync<object>(CollectBootSecurity, cancellationToken),
            ["processors"] = ThrottledCollectAsync<object>(() => CollectProcessors(), cancellationToken),
            ["memory"] = ThrottledCollectAsync<object>(() => CollectMemorySlots(), cancellationToken),
            ["storage"] = ThrottledCollectAsync<object>(() => CollectStorageDevices(), cancellationToken),
            ["physicaldisks"] = ThrottledCollectAsync<object>(() => CollectPhysicalDisks(), cancellationToken),
            ["network"] = ThrottledCollectAsync<object>(() => { var (config, ifaces) = CollectNetwork(); return new { config, ifaces }; }, cancellationToken),
            ["shares"] = ThrottledCollectAsync<object>(() => CollectNetworkShares(), cancellationToken),
            ["software"] = ThrottledCollectAsync<object>(() => CollectSoftware(), cancellationToken),
            ["services"] = ThrottledCollectAsync<object>(() => CollectServices(), cancellationToken),
            ["environment"] = ThrottledCollectAsync<object>(() => CollectEnvironmentVariables(), cancellationToken),
            ["updates"] = ThrottledCollectAsync<object>(CollectWindowsUpdates, cancellationToken),
            ["features"] = ThrottledCollectAsync<object>(CollectWindowsFeatures, cancellationToken),
            ["localgroups"] = ThrottledCollectAsync<object>(CollectLocalGroups, cancellationToken),
            ["rustdesk"] = ThrottledCollectAsync<object>(CollectRustDesk, cancellationToken),
        };

        // Add missingupdates scan if a CAB file URL or cached file is available
        if (_updateScanner != null && (!string.IsNullOrEmpty(context?.CabFileUrl) || _updateScanner.GetCachedCabFilePath() != null))
        {
            // GetCachedCabFilePath is called again here for logging, separately from the check in
            // the condition above.
            _logger.LogInformation("Including missing updates scan (CAB URL: {CabUrl}, cached: {HasCached})",
                context?.CabFileUrl ?? "none", _updateScanner.GetCachedCabFilePath() != null);
            var scanner = _updateScanner;
            // Unlike the other modules, this task does not go through ThrottledCollectAsync, so it
            // runs outside the four-slot semaphore. A missing URL or hash is passed as an empty
            // string. The fixed "Success" marker is only produced when the scan returns; if the
            // scan throws, the loop below logs the failure and drops the module.
            moduleTasks["missingupdates"] = Task.Run<object>(async () =>
            {
                var missingUpdates = await scanner.ScanForMissingUpdatesAsync(context?.CabFileUrl ?? string.Empty, context?.CabFileHash ?? string.Empty, cancellationToken);
                return new
                {
                    updates = missingUpdates,
                    lastScanned = DateTime.Now,
                    scanResult = "Success"
                };
            }, cancellationToken);
        }

        // Yield each module as its task completes
        while (moduleTasks.Count > 0)
        {
            // Cancellation is checked once per round, between modules. Tasks still waiting on the
            // semaphore end as cancelled through their own token and are then skipped like
            // failures.
            cancellationToken.ThrowIfCancellationRequested();

            (string moduleName, object? data) result = default;

            // WhenAny returns whichever remaining task finished first and does not throw, even
            // when that task faulted. The exception only surfaces at the await inside the try
            // below.
            var completedTask = await Task.WhenAny(moduleTasks.Values);
            // Finds the key by reference equality on the task. Each dictionary entry holds its own
            // task instance, so exactly one key matches.
            var key = moduleTasks.First(x => x.Value == completedTask).Key;
            // Removing the entry before awaiting ensures a failed module is not picked again and
            // that the loop ends once every task has been handled.
            moduleTasks.Remove(key);

            // C# does not allow yield return inside a try block that has a catch clause. The
            // result is therefore captured here and yielded after the try.
            try
            {
                var data = await completedTask;
                result = (key, data);
                _logger.LogDebug("Module '{Module}' collected", key);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to collect module '{Module}'", key);
                // A failed or cancelled module is logged and skipped; the caller never sees an
                // entry for it, and the remaining modules still stream.
                continue; // skip this module
            }

            // Every collector here returns a non-null object, so this check only guards against a
            // null result from a module task.
            if (result.data != null)
            {
                // The null-forgiving operator only silences the nullable warning on the tuple;
                // data has already been checked above.
                yield return result!;
            }
        }

        // ── Metrics ───────────────────────────────────────────────────

        var metrics = _metricsCollector.GetCurrentMetrics();
        _logger.LogTrace("ResourceMetrics: CpuUsagePercent={CpuUsagePercent}, MemoryUsagePercent={MemoryUsagePercent}, DiskUsagePercent={DiskUsagePercent}, NetworkBytesSentPerSec={NetworkBytesSentPerSec}, NetworkBytesReceivedPerSec={NetworkBytesReceivedPerSec}, CollectedAt={CollectedAt}", metrics.CpuUsagePercent, metrics.MemoryUsagePercent, metrics.DiskUsagePercent, metrics.NetworkBytesSentPerSec, metrics.NetworkBytesReceivedPerSec, metrics.CollectedAt);
        // Metrics are yielded after every module, whether or not any module failed.
        yield return ("metrics", metrics);

        // ── Agent info ────────────────────────────────────────────────

        var agentInfo = new AgentInfoDto
        {
            Hostname = Environment.MachineName,
            AgentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
            TimeZone = TimeZoneInfo.Local.DisplayName,
            CurrentUser = Environment.UserName
        };
        // Agent info is built inline with the same fields as CollectAgentInfo, so a change to one
        // should be mirrored in the other.
        _logger.LogTrace("AgentInfo (streaming): Hostname='{Hostname}', AgentVersion='{AgentVersion}', TimeZone='{TimeZone}', CurrentUser='{CurrentUser}'", agentInfo.Hostname, agentInfo.AgentVersion, agentInfo.TimeZone, agentInfo.CurrentUser);
        yield return ("agentInfo", agentInfo);

        var elapsed = DateTime.Now - startTime;
        _logger.LogInformation("Streaming inventory collection completed in {ElapsedMs}ms", elapsed.TotalMilliseconds);
    }

    // ── Individual collectors ──────────────────────────────────────────

    private OperatingSystemInfoDto CollectOperatingSystem()
    {
        _logger.LogDebug("Collecting OS information...");
        // The WindowsVersionHelper values are read outside the try. If one of them throws, the
        // exception leaves this method and fails the whole "os" module rather than producing
        // partial data. Is64BitOperatingSystem reports OS bitness, so any 64-bit Windows reads as
        // "x64" whatever its CPU family.
        var os = new OperatingSystemInfoDto
        {
            ProductName = WindowsVersionHelper.GetProductName(),
            DisplayVersion = WindowsVersionHelper.GetDisplayVersion(),
            OsBuild = WindowsVersionHelper.GetFullBuild(),
            RegisteredOwner = WindowsVersionHelper.GetRegisteredOwner(),
            InstallDate = WindowsVersionHelper.GetInstallDate(),
            Architecture = Environment.Is64BitOperatingSystem ? "x64" : "x86",
            SystemRoot = Environment.GetEnvironmentVariable("SystemRoot")
        };

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Version, OperatingSystemSKU FROM Win32_OperatingSystem");
            // Assignments inside the loop keep the values from the last row returned. A missing
            // OperatingSystemSKU becomes 0, which maps to "Undefined".
            foreach (ManagementObject obj in searcher.Get())
            {
                os.OsVersion = obj["Version"]?.ToString();
                var sku = Convert.ToInt32(obj["OperatingSystemSKU"] ?? 0);
                os.OsSku = GetOsSkuDescription(sku);
            }

            using var productType = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\ProductOptions");
            var pt = productType?.GetValue("ProductType")?.ToString();
            // Only "ServerNT" and "LanmanNT" count as server. A missing key or value leaves pt
            // null, and IsServerOs becomes false.
            os.IsServerOs = pt == "ServerNT" || pt == "LanmanNT";
            // Server Core is inferred from the absence of explorer.exe in the parent of the system
            // directory, and only on server editions. Client editions are never reported as Server
            // Core.
            os.IsServerCore = os.IsServerOs && !File.Exists(
                Path.Combine(Environment.SystemDirectory, "..", "explorer.exe"));

            using var domainSearcher = new ManagementObjectSearcher(
                "SELECT Domain FROM Win32_ComputerSystem");
            foreach (ManagementObject obj in domainSearcher.Get())
            {
                os.Domain = obj["Domain"]?.ToString();
            }
        }
        catch (Exception ex)
        {
            // A failure here skips every later step in the try, so fields set before the failure
            // keep their values and the rest stay at their defaults.
            _logger.LogWarning(ex, "Error collecting OS details");
        }

        _logger.LogTrace("OS: ProductName='{ProductName}', DisplayVersion='{DisplayVersion}', OsBuild='{OsBuild}', OsVersion='{OsVersion}', OsSku='{OsSku}', Architecture='{Architecture}', Domain='{Domain}', IsServerOs={IsServerOs}, IsServerCore={IsServerCore}, SystemRoot='{SystemRoot}', RegisteredOwner='{RegisteredOwner}', InstallDate={InstallDate}", os.ProductName, os.DisplayVersion, os.OsBuild, os.OsVersion, os.OsSku, os.Architecture, os.Domain, os.IsServerOs, os.IsServerCore, os.SystemRoot, os.RegisteredOwner, os.InstallDate);
        return os;
    }

    /// <summary>
    /// Maps a small fixed set of Win32_OperatingSystem SKU codes to text. Any other value is
    /// returned as "SKU " plus the number, so an unmapped code 27 becomes "SKU 27".
    /// </summary>
    private static string GetOsSkuDescription(int sku)
    {
        return sku switch
        {
            0 => "Undefined",
            1 => "Ultimate Edition",
            2 => "Home Basic Edition",
            3 => "Home Premium Edition",
            4 => "Enterprise Edition",
            5 => "Home Basic N Edition",
            6 => "Business Edition",
            7 => "Standard Server Edition",
            8 => "Datacenter Server Edition",
            9 => "Small Business Server Edition",
            10 => "Enterprise Server Edition",
            48 => "Professional",
            49 => "Professional N",
            98 => "Windows Home",
            101 => "Pro for Workstations",
            121 => "Education",
            125 => "Enterprise LTSC",
            _ => $"SKU {sku}"
        };
    }

    /// <summary>
    /// Reads five WMI classes in sequence inside one try, so a failing query leaves every later
    /// field unset. That includes IsVirtualMachine, which then stays false.
    /// </summary>
    private HardwareInfoDto CollectHardware()
    {
        _logger.LogDebug("Collecting hardware information...");
        var hw = new HardwareInfoDto();

        try
        {
            using var csSearcher = new ManagementObjectSearcher(
                "SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem");
            foreach (ManagementObject obj in csSearcher.Get())
            {
                hw.Manufacturer = obj["Manufacturer"]?.ToString()?.Trim();
                hw.Model = obj["Model"]?.ToString()?.Trim();
                hw.TotalRamBytes = Convert.ToInt64(obj["TotalPhysicalMemory"] ?? 0);
            }

            using var biosSearcher = new ManagementObjectSearcher(
                "SELECT SerialNumber, SMBIOSBIOSVersion, Manufacturer, ReleaseDate FROM Win32_BIOS");
            foreach (ManagementObject obj in biosSearcher.Get())
            {
                hw.SerialNumber = obj["SerialNumber"]?.ToString()?.Trim();
                hw.BiosVersion = obj["SMBIOSBIOSVersion"]?.ToString()?.Trim();
            }

            using var encSearcher = new ManagementObjectSearcher(
                "SELECT ChassisTypes, SMBIOSAssetTag FROM Win32_SystemEnclosure");
            foreach (ManagementObject obj in encSearcher.Get())
            {
                hw.AssetTag = obj["SMBIOSAssetTag"]?.ToString()?.Trim();
                // ChassisTypes arrives as a ushort array, and only its first element is
                // classified. If the value is not a ushort[], the as cast yields null and
                // ChassisType stays unset.
                var chassisTypes = obj["ChassisTypes"] as ushort[];
                if (chassisTypes is { Length: > 0 })
                {
                    hw.ChassisType = GetChassisType(chassisTypes[0]);
                }
            }

            using var uuidSearcher = new ManagementObjectSearcher(
                "SELECT UUID FROM Win32_ComputerSystemProduct");
            foreach (ManagementObject obj in uuidSearcher.Get())
            {
                hw.Uuid = obj["UUID"]?.ToString()?.Trim();
            }

            // Only the first Win32_Processor row is used, because of the break below.
            // CollectProcessors reports every row separately.
            using var procSearcher = new ManagementObjectSearcher(
                "SELECT Name, NumberOfCores, MaxClockSpeed FROM Win32_Processor");
            foreach (ManagementObject obj in procSearcher.Get())
            {
                hw.Processor = obj["Name"]?.ToString()?.Trim();
                hw.ProcessorCores = Convert.ToInt32(obj["NumberOfCores"] ?? 0);
                hw.ProcessorSpeed = Convert.ToInt32(obj["MaxClockSpeed"] ?? 0);
                break;
            }

            hw.IsVirtualMachine = DetectVirtualMachine(hw.Manufacturer, hw.Model);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error collecting hardware details");
        }

        _logger.LogTrace("Hardware: Manufacturer='{Manufacturer}', Model='{Model}', SerialNumber='{SerialNumber}', Uuid='{Uuid}', BiosVersion='{BiosVersion}', AssetTag='{AssetTag}', ChassisType='{ChassisType}', Processor='{Processor}', ProcessorCores={ProcessorCores}, ProcessorSpeed={ProcessorSpeed}MHz, TotalRamBytes={TotalRamBytes}, IsVirtualMachine={IsVirtualMachine}",
            hw.Manufacturer, hw.Model, hw.SerialNumber, hw.Uuid, hw.BiosVersion, hw.AssetTag, hw.ChassisType, hw.Processor, hw.ProcessorCores, hw.ProcessorSpeed, hw.TotalRamBytes, hw.IsVirtualMachine);
        return hw;
    }

    /// <summary>
    /// Groups enclosure type codes into broad classes. For example, 9 gives "Laptop", 23 gives
    /// "Server", and an unlisted 2 gives "Type 2".
    /// </summary>
    private static string GetChassisType(ushort type)
    {
        return type switch
        {
            3 or 4 or 5 or 6 or 7 or 15 or 16 => "Desktop",
            8 or 9 or 10 or 11 or 12 or 14 or 18 or 21 => "Laptop",
            13 or 30 or 31 or 32 => "Tablet",
            23 => "Server",
            34 or 35 or 36 => "Small Form Factor",
            _ => $"Type {type}"
        };
    }

    /// <summary>
    /// Detection is a case-insensitive substring test on "manufacturer model". For example,
    /// manufacturer "QEMU" with model "Standard PC" becomes "qemu standard pc" and matches "qemu".
    /// A null side interpolates as empty, so only the other side is tested. When both are null or
    /// empty, the result is false without testing.
    /// </summary>
    private static bool DetectVirtualMachine(string? manufacturer, string? model)
    {
        if (string.IsNullOrEmpty(manufacturer) && string.IsNullOrEmpty(model))
            return false;

        var combined = $"{manufacturer} {model}".ToLowerInvariant();
        return combined.Contains("virtual") ||
               combined.Contains("vmware") ||
               combined.Contains("hyper-v") ||
               combined.Contains("qemu") ||
               combined.Contains("kvm") ||
               combined.Contains("xen") ||
               combined.Contains("parallels") ||
               combined.Contains("vbox") ||
               combined.Contains("virtualbox");
    }

    private BootSecurityInfoDto CollectBootSecurity()
    {
        _logger.LogDebug("Collecting boot/security information...");
        var bootSec = new BootSecurityInfoDto();

        try
        {
            using var biosSearcher = new ManagementObjectSearcher(
                "SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
            foreach (ManagementObject obj in biosSearcher.Get())
            {
                bootSec.BiosManufacturer = obj["Manufacturer"]?.ToString()?.Trim();
                bootSec.BiosVersion = obj["SMBIOSBIOSVersion"]?.ToString()?.Trim();
                var releaseDate = obj["ReleaseDate"]?.ToString();
                if (!string.IsNullOrEmpty(releaseDate))
                {
                    // ManagementDateTimeConverter expects the CIM datetime format. A malformed
                    // string throws into the outer catch, which skips the Secure Boot, TPM and
                    // pending-restart checks.
                    bootSec.BiosReleaseDate = ManagementDateTimeConverter.ToDateTime(releaseDate);
                }
            }

            try
            {
                // OpenSubKey returns null for a missing key and does not throw. A missing key means
                // legacy BIOS, and a missing key or value leaves SecureBootEnabled false.
                using var fwKey = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
                bootSec.SetupMode = fwKey != null ? "UEFI" : "BIOS";
                bootSec.SecureBootEnabled = Convert.ToInt32(fwKey?.GetValue("UEFISecureBootEnabled") ?? 0) == 1;
            }
            catch
            {
                // Any registry access error is treated the same as a missing key: legacy BIOS with
                // Secure Boot off.
                bootSec.SetupMode = "BIOS";
                bootSec.SecureBootEnabled = false;
            }

            try
            {
                // Queries a separate WMI namespace. If the namespace is missing or access is
                // denied, the catch below reports no TPM. A query that succeeds with zero rows
                // also leaves TpmPresent false.
                using var tpmSearcher = new ManagementObjectSearcher(
                    @"root\CIMv2\Security\MicrosoftTpm", "SELECT * FROM Win32_Tpm");
                foreach (ManagementObject obj in tpmSearcher.Get())
                {
                    bootSec.TpmPresent = true;
                    bootSec.TpmEnabled = Convert.ToBoolean(obj["IsEnabled_InitialValue"] ?? false);
                    bootSec.TpmActivated = Convert.ToBoolean(obj["IsActivated_InitialValue"] ?? false);
                    var specVersion = obj["SpecVersion"]?.ToString();
                    if (!string.IsNullOrEmpty(specVersion))
                    {
                        // Any non-empty SpecVersion that contains "2.0" reads as "2.0", and every
                        // other non-empty value reads as "1.2".
                        bootSec.TpmVersion = specVersion.Contains("2.0") ? "2.0" : "1.2";
                    }
                }
            }
            catch
            {
                bootSec.TpmPresent = false;
            }

            // CheckRestartPending handles its own registry errors, so it cannot trip the outer
            // catch.
            bootSec.RestartPending = CheckRestartPending();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error collecting boot/security details");
        }

        _logger.LogTrace("BootSecurity: SetupMode='{SetupMode}', SecureBootEnabled={SecureBootEnabled}, TpmPresent={TpmPresent}, TpmEnabled={TpmEnabled}, TpmActivated={TpmActivated}, TpmVersion='{TpmVersion}', RestartPending={RestartPending}, BiosManufacturer='{BiosManufacturer}', BiosVersion='{BiosVersion}', BiosReleaseDate={BiosReleaseDate}", bootSec.SetupMode, bootSec.SecureBootEnabled, bootSec.TpmPresent, bootSec.TpmEnabled, bootSec.TpmActivated, bootSec.TpmVersion, bootSec.RestartPending, bootSec.BiosManufacturer, bootSec.BiosVersion, bootSec.BiosReleaseDate);
        return bootSec;
    }

    /// <summary>
    /// A restart counts as pending when either registry key can be opened or Session Manager holds
    /// a PendingFileRenameOperations value. Errors on one path are ignored and the next is tried.
    /// </summary>
    private static bool CheckRestartPending()
    {
        string[] keysToCheck =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"
        };

        // The first key that exists wins. Its values are never read, so only the key's presence
        // matters.
        foreach (var keyPath in keysToCheck)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(keyPath);
                if (key != null) return true;
            }
            catch { }
        }

        try
        {
            // Queued file renames are a value under Session Manager, not a subkey.
            using var sessionManager = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
            if (sessionManager?.GetValue("PendingFileRenameOperations") != null) return true;
        }
        catch { }

        return false;
    }

    /// <summary>
    /// Adds one entry per Win32_Processor row. Missing numeric properties become 0, and an error
    /// partway keeps the entries added so far.
    /// </summary>
    private List<ProcessorDto> CollectProcessors()
    {
        _logger.LogDebug("Collecting processor information...");
        var processors = new List<ProcessorDto>();

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, Manufacturer, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, SocketDesignation FROM Win32_Processor");
            foreach (ManagementObject obj in searcher.Get())
            {
                processors.Add(new ProcessorDto
                {
                    Name = obj["Name"]?.ToString()?.Trim(),
                    Manufacturer = obj["Manufacturer"]?.ToString()?.Trim(),
                    Cores = Convert.ToInt32(obj["NumberOfCores"] ?? 0),
                    LogicalProcessors = Convert.ToInt32(obj["NumberOfLogicalProcessors"] ?? 0),
                    MaxSpeedMhz = Convert.ToInt32(obj["MaxClockSpeed"] ?? 0),
                    Socket = obj["SocketDesignation"]?.ToString()?.Trim()
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error collecting processor details");
        }

        foreach (var p in processors)
        {
            _logger.LogTrace("Processor: Name='{Name}', Manufacturer='{Manufacturer}', Cores={Cores}, LogicalProcessors={LogicalProcessors}, MaxSpeedMhz={MaxSpeedMhz}, Socket='{Socket}'", p.Name, p.Manufacturer, p.Cores, p.LogicalProcessors, p.MaxSpeedMhz, p.Socket);
        }

        _logger.LogTrace("Processors: Total count={Count}", processors.Count);
        return processors;
    }

    private List<MemorySlotDto> CollectMemorySlots()
    {
        _logger.LogDebug("Collecting memory information...");
        var slots = new List<MemorySlotDto>();

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT BankLabel, Capacity, Speed, MemoryType, SMBIOSMemoryType, Manufacturer, PartNumber FROM Win32_PhysicalMemory");
            foreach (ManagementObject obj in searcher.Get())
            {
                // A missing Capacity counts as 0, so that row is also marked IsEmpty.
                var capacity = Convert.ToInt64(obj["Capacity"] ?? 0);
                slots.Add(new MemorySlotDto
                {
                    Slot = obj["BankLabel"]?.ToString()?.Trim(),
                    CapacityBytes = capacity,
                    SpeedMhz = Convert.ToInt32(obj["Speed"] ?? 0),
                    MemoryType = GetMemoryType(Convert.ToInt32(obj["SMBIOSMemoryType"] ?? 0)),
                    Manufacturer = obj["Manufacturer"]?.ToString()?.Trim(),
                    PartNumber = obj["PartNumber"]?.ToString()?.Trim(),
                    IsEmpty = capacity == 0
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error collecting memory details");
        }

        foreach (var s in slots)
        {
            _logger.LogTrace("MemorySlot: Slot='{Slot}', CapacityBytes={CapacityBytes}, SpeedMhz={SpeedMhz}, MemoryType='{MemoryType}', Manufacturer='{Manufacturer}', PartNumber='{PartNumber}', IsEmpty={IsEmpty}", s.Slot, s.CapacityBytes, s.SpeedMhz, s.MemoryType, s.Manufacturer, s.PartNumber, s.IsEmpty);
        }

        _logger.LogTrace("MemorySlots: Total count={Count}", slots.Count);
        return slots;
    }

    /// <summary>
    /// Maps SMBIOS memory type codes. For example, 26 gives "DDR4", 0 or less gives "Unknown", and
    /// an unlisted positive 27 gives "Type 27".
    /// </summary>
    private static string GetMemoryType(int smbiosType)
    {
        return smbiosType switch
        {
            20 => "DDR",
            21 => "DDR2",
            22 => "DDR2 FB-DIMM",
            24 => "DDR3",
            26 => "DDR4",
            34 => "DDR5",
            _ => smbiosType > 0 ? $"Type {smbiosType}" : "Unknown"
        };
    }

    private List<StorageDeviceDto> CollectStorageDevices()
    {
        _logger.LogDebug("Collecting storage information...");
        var devices = new List<StorageDeviceDto>();

        try
        {
            // The IsReady filter drops drives with no usable media, such as an empty removable
            // drive, whose size and format properties would throw. A throw on one drive still ends
            // the whole loop through the outer catch.
            var drives = DriveInfo.GetDrives().Where(d => d.IsReady);

            foreach (var drive in drives)
            {
                devices.Add(new StorageDeviceDto
                {
                    DriveLetter = drive.Name.TrimEnd('\\'),
                    Label = drive.VolumeLabel,
                    FileSystem = drive.DriveFormat,
                    TotalSizeBytes = drive.TotalSize,
                    FreeSpaceBytes = drive.AvailableFreeSpace,
                    DriveType = drive.DriveType.ToString()
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error collecting storage details");
        }

        foreach (var d in devices)
        {
            _logger.LogTrace("StorageDevice: DriveLetter='{DriveLetter}', Label='{Label}', FileSystem='{FileSystem}', TotalSizeBytes={TotalSizeBytes}, FreeSpaceBytes={FreeSpaceBytes}, DriveType='{DriveType}'", d.DriveLetter, d.Label, d.FileSystem, d.TotalSizeBytes, d.FreeSpaceBytes, d.DriveType);
        }

        _logger.LogTrace("StorageDevices: Total count={Count}", devices.Count);
        return devices;
    }

    /// <summary>
    /// Tries the storage-namespace MSFT_PhysicalDisk class first and falls back to Win32_DiskDrive
    /// on any exception. The fallback reports Unknown media type and health, and takes the
    /// partition count straight from WMI instead of querying it.
    /// </summary>
    private List<PhysicalDiskDto> CollectPhysicalDisks()
    {
        _logger.LogDebug("Collecting physical disks...");
        var disks = new List<PhysicalDiskDto>();

        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"root\Microsoft\Windows\Storage",
                "SELECT DeviceId, FriendlyName, SerialNumber, MediaType, BusType, Size, HealthStatus, FirmwareVersion FROM MSFT_PhysicalDisk");
            foreach (ManagementObject obj in searcher.Get())
            {
                var disk = new PhysicalDiskDto
                {
                    DiskNumber = int.TryParse(obj["DeviceId"]?.ToString(), out var dn) ? dn : 0,
                    Model = obj["FriendlyName"]?.ToString()?.Trim(),
                    SerialNumber = obj["SerialNumber"]?.ToString()?.Trim(),
                    MediaType = GetMediaType(Convert.ToUInt16(obj["MediaType"] ?? 0)),
                    InterfaceType = GetBusType(Convert.ToUInt16(obj["BusType"] ?? 0)),
                    SizeBytes = Convert.ToInt64(obj["Size"] ?? 0),
                    HealthStatus = GetHealthStatus(Convert.ToUInt16(obj["HealthStatus"] ?? 0)),
                    FirmwareVersion = obj["FirmwareVersion"]?.ToString()?.Trim()
                };

                // Issues one extra WMI query per disk. All of these run inside this collector's
                // single semaphore slot.
                disk.PartitionCount = GetPartitionCount(disk.DiskNumber);
                disks.Add(disk);
            }
        }
        catch (Exception ex)
        {
            // Logged only at Debug level, because reaching the fallback is an expected path on
            // systems without the storage namespace.
            _logger.LogDebug(ex, "MSFT_PhysicalDisk not available, falling back to Win32_DiskDrive");
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT Index, Model, SerialNumber, InterfaceType, Size, Partitions, FirmwareRevision FROM Win32_DiskDrive");
                foreach (ManagementObject obj in searcher.Get())
                {
                    disks.Add(new PhysicalDiskDto
                    {
                        DiskNumber = Convert.ToInt32(obj["Index"] ?? 0),
                        Model = obj["Model"]?.ToString()?.Trim(),
                        SerialNumber = obj["SerialNumber"]?.ToString()?.Trim(),
                        MediaType = "Unknown",
                        InterfaceType = obj["InterfaceType"]?.ToString()?.Trim() ?? "Unknown",
                        SizeBytes = Convert.ToInt64(obj["Size"] ?? 0),
                        HealthStatus = "Unknown",
                        PartitionCount = Convert.ToInt32(obj["Partitions"] ?? 0),
                        FirmwareVersion = obj["FirmwareRevision"]?.ToString()?.Trim()
                    });
                }
            }
            catch (Exception fallbackEx)
            {
                _logger.LogWarning(fallbackEx, "Error collecting physical disks from Win32_DiskDrive");
            }
        }

        foreach (var d in disks)
        {
            _logger.LogTrace("PhysicalDisk: DiskNumber={DiskNumber}, Model='{Model}', SerialNumber='{SerialNumber}', MediaType='{MediaType}', InterfaceType='{InterfaceType}', SizeBytes={SizeBytes}, HealthStatus='{HealthStatus}', PartitionCount={PartitionCount}, FirmwareVersion='{FirmwareVersion}'", d.DiskNumber, d.Model, d.SerialNumber, d.MediaType, d.InterfaceType, d.SizeBytes, d.HealthStatus, d.PartitionCount, d.FirmwareVersion);
        }

        _logger.LogTrace("PhysicalDisks: Total count={Count}", disks.Count);
        return disks;
    }

    /// <summary>
    /// Only 3, 4 and 5 are named. Every other code, including 0 from a missing value, reads
    /// "Unknown".
    /// </summary>
    private static string GetMediaType(ushort mediaType)
    {
        return mediaType switch
        {
            3 => "HDD",
            4 => "SSD",
            5 => "SCM",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// A missing BusType becomes 0, which falls to "Unknown". The same applies to any code above
    /// 17.
    /// </summary>
    private static string GetBusType(ushort busType)
    {
        return busType switch
        {
            1 => "SCSI",
            2 => "ATAPI",
            3 => "ATA",
            4 => "IEEE 1394",
            5 => "SSA",
            6 => "Fibre Channel",
            7 => "USB",
            8 => "RAID",
            9 => "iSCSI",
            10 => "SAS",
            11 => "SATA",
            12 => "SD",
            13 => "MMC",
            14 => "Virtual",
            15 => "File Backed Virtual",
            16 => "Storage Spaces",
            17 => "NVMe",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// 0 reads "Healthy", 1 "Warning" and 2 "Unhealthy". Both 5 and every other code read
    /// "Unknown".
    /// </summary>
    private static string GetHealthStatus(ushort healthStatus)
    {
        return healthStatus switch
        {
            0 => "Healthy",
            1 => "Warning",
            2 => "Unhealthy",
            5 => "Unknown",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// The disk number is an int interpolated into the WQL, so no quoting is needed. Count
    /// enumerates the result set, and any error yields 0.
    /// </summary>
    private int GetPartitionCount(int diskNumber)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                $"SELECT * FROM Win32_DiskPartition WHERE DiskIndex = {diskNumber}");
            return searcher.Get().Count;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Combines .NET NetworkInterface data with WMI adapter data, matched by MAC. The aggregate
    /// config gets its DNS servers from .NET, while each interface's DnsServers comes from WMI. The
    /// two lists can therefore differ for the same adapter.
    /// </summary>
    private (NetworkConfigDto config, List<NetworkInterfaceDto> interfaces) CollectNetwork()
    {
        _logger.LogDebug("Collecting network information...");
        // The four lists are created up front, which is what makes the null-forgiving operators
        // below hold.
        var config = new NetworkConfigDto
        {
            IpAddresses = new List<string>(),
            MacAddresses = new List<string>(),
            DefaultGateways = new List<string>(),
            DnsServers = new List<string>()
        };
        var interfaces = new List<NetworkInterfaceDto>();

        // Get WMI network config data keyed by MAC address
        var wmiNetData = GetWmiNetworkConfig();

        try
        {
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            foreach (var ni in networkInterfaces)
            {
                // Only loopback adapters are skipped. Tunnel and disconnected adapters are still
                // reported, with IsUp showing their state.
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                var ipProperties = ni.GetIPProperties();
                var ipv4Addresses = new List<string>();
                var ipv6Addresses = new List<string>();
                string? firstIpv4 = null;
                string? firstSubnet = null;

                foreach (var addr in ipProperties.UnicastAddresses)
                {
                    if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ipv4Addresses.Add(addr.Address.ToString());
                        // IpAddress and SubnetMask come from the first IPv4 address in enumeration
                        // order. Later IPv4 addresses appear only in Ipv4Addresses.
                        if (firstIpv4 == null)
                        {
                            firstIpv4 = addr.Address.ToString();
                            firstSubnet = addr.IPv4Mask?.ToString();
                        }
                        // Unlike gateways and DNS servers, the aggregate IPv4 list is not
                        // de-duplicated across adapters.
                        config.IpAddresses!.Add(addr.Address.ToString());
                    }
                    else if (addr.Address.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        ipv6Addresses.Add(addr.Address.ToString());
                    }
                }

                // BitConverter gives uppercase hex bytes joined by dashes, so bytes
                // 0A,1B,2C,3D,4E,5F become "0A:1B:2C:3D:4E:5F" after the replace. An adapter with
                // no physical address yields an empty string.
                var mac = BitConverter.ToString(ni.GetPhysicalAddress().GetAddressBytes()).Replace("-", ":");
                // An empty MAC, or one of all zeros, is kept out of the aggregate list. The
                // interface itself is still added below with that value.
                if (!string.IsNullOrEmpty(mac) && mac != "00:00:00:00:00:00")
                {
                    config.MacAddresses!.Add(mac);
                }

                // Only the first gateway of each adapter is read. The aggregate list keeps each
                // gateway once, using an exact string comparison.
                var gateway = ipProperties.GatewayAddresses.FirstOrDefault()?.Address.ToString();
                if (!string.IsNullOrEmpty(gateway) && config.DefaultGateways!.Contains(gateway) == false)
                {
                    config.DefaultGateways!.Add(gateway);
                }

                var dns = ipProperties.DnsAddresses;
                foreach (var dnsAddr in dns)
                {
                    var dnsStr = dnsAddr.ToString();
                    if (!config.DnsServers!.Contains(dnsStr))
                    {
                        config.DnsServers!.Add(dnsStr);
                    }
                }

                var ipv4Props = ipProperties.GetIPv4Properties();

                // Get WMI network data for this adapter (DHCP status & per-adapter DNS)
                wmiNetData.TryGetValue(mac.ToUpperInvariant(), out var wmiData);

                interfaces.Add(new NetworkInterfaceDto
                {
                    Name = ni.Name,
                    Description = ni.Description,
                    MacAddress = mac,
                    IpAddress = firstIpv4,
                    SubnetMask = firstSubnet,
                    DefaultGateway = gateway,
                    Ipv4Addresses = ipv4Addresses,
                    Ipv6Addresses = ipv6Addresses,
                    IsUp = ni.OperationalStatus == OperationalStatus.Up,
                    SpeedBps = ni.Speed > 0 ? ni.Speed : null,
                    Mtu = ipv4Props?.Mtu,
                    IsDhcpEnabled = wmiData?.IsDhcpEnabled ?? false,
                    DnsServers = wmiData?.DnsServers
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error collecting network details");
        }

        _logger.LogTrace("NetworkConfig: IpAddresses=[{IpAddresses}], MacAddresses=[{MacAddresses}], DefaultGateways=[{DefaultGateways}], DnsServers=[{DnsServers}]", string.Join(", ", config.IpAddresses ?? new List<string>()), string.Join(", ", config.MacAddresses ?? new List<string>()), string.Join(", ", config.DefaultGateways ?? new List<string>()), string.Join(", ", config.DnsServers ?? new List<string>()));
        foreach (var ni in interfaces)
        {
            _logger.LogTrace("NetworkInterface: Name='{Name}', Description='{Description}', MacAddress='{MacAddress}', IpAddress='{IpAddress}', SubnetMask='{SubnetMask}', DefaultGateway='{DefaultGateway}', IsUp={IsUp}, SpeedBps={SpeedBps}, Mtu={Mtu}, IsDhcpEnabled={IsDhcpEnabled}, Ipv4Addresses=[{Ipv4Addresses}], Ipv6Addresses=[{Ipv6Addresses}], DnsServers=[{DnsServers}]", ni.Name, ni.Description, ni.MacAddress, ni.IpAddress, ni.SubnetMask, ni.DefaultGateway, ni.IsUp, ni.SpeedBps, ni.Mtu, ni.IsDhcpEnabled, string.Join(", ", ni.Ipv4Addresses ?? new List<string>()), string.Join(", ", ni.Ipv6Addresses ?? new List<string>()), string.Join(", ", ni.DnsServers ?? new List<string>()));
        }

        _logger.LogTrace("NetworkInterfaces: Total count={Count}", interfaces.Count);
        return (config, interfaces);
    }

    /// <summary>
    /// Returns an empty dictionary when WMI fails, which sends every adapter down the no-WMI-data
    /// path in CollectNetwork.
    /// </summary>
    private Dictionary<string, WmiNetworkData> GetWmiNetworkConfig()
    {
        var result = new Dictionary<string, WmiNetworkData>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT MACAddress, DHCPEnabled, DNSServerSearchOrder FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE");
            foreach (ManagementObject obj in searcher.Get())
            {
                var mac = obj["MACAddress"]?.ToString();
                if (string.IsNullOrEmpty(mac)) continue;

                // Anything other than a boolean true, including a missing value, counts as DHCP
                // disabled.
                var dhcpEnabled = obj["DHCPEnabled"] is bool b && b;
                var dnsServers = obj["DNSServerSearchOrder"] is string[] dnsArr
                    ? dnsArr.ToList()
                    : null;

                // If two rows share a MAC, the later row overwrites the earlier one.
                result[mac] = new WmiNetworkData
                {
                    IsDhcpEnabled = dhcpEnabled,
                    DnsServers = dnsServers
                };
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error getting WMI network configuration");
        }

        return result;
    }

    /// <summary>
    /// Lists every row that Win32_Share returns, with no filtering by share type, and marks each
    /// one IsActive.
    /// </summary>
    private List<NetworkShareDto> CollectNetworkShares()
    {
        _logger.LogDebug("Collecting network shares...");
        var shares = new List<NetworkShareDto>();

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, Path, Description, Type FROM Win32_Share");
            foreach (ManagementObject obj in searcher.Get())
            {
                var shareType = Convert.ToUInt32(obj["Type"] ?? 0);
                shares.Add(new NetworkShareDto
                {
                    ShareName = obj["Name"]?.ToString(),
                    Path = obj["Path"]?.ToString(),
                    Description = obj["Description"]?.ToString(),
                    IsActive = true
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error collecting network shares");
        }

        foreach (var s in shares)
        {
            _logger.LogTrace("NetworkShare: ShareName='{ShareName}', Path='{Path}', Description='{Description}', IsActive={IsActive}", s.ShareName, s.Path, s.Description, s.IsActive);
        }

        _logger.LogTrace("NetworkShares: Total count={Count}", shares.Count);
        return shares;
    }

    /// <summary>
    /// Reads only the machine-wide 64-bit and WOW6432Node uninstall keys. Software installed per
    /// user is therefore not listed.
    /// </summary>
    private List<SoftwareInfoDto> CollectSoftware()
    {
        _logger.LogDebug("Collecting installed software...");
        var software = new List<SoftwareInfoDto>();

        try
        {
            string[] uninstallKeys =
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (var keyPath in uninstallKeys)
            {
                using var uninstallKey = Registry.LocalMachine.OpenSubKey(keyPath);
                if (uninstallKey == null) continue;

                foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                {
                    // Errors are handled per entry. A bad value, such as a non-numeric
                    // SystemComponent that makes Convert.ToInt32 throw, drops only that entry.
                    try
                    {
                        using var subKey = uninstallKey.OpenSubKey(subKeyName);
                        if (subKey == null) continue;

                        var displayName = subKey.GetValue("DisplayName")?.ToString();
                        // Entries without a DisplayName are skipped, as are those flagged
                        // SystemComponent = 1 just below.
                        if (string.IsNullOrEmpty(displayName)) continue;

                        var systemComponent = Convert.ToInt32(subKey.GetValue("SystemComponent") ?? 0);
                        if (systemComponent == 1) continue;

                        DateTime? installDate = null;
                        var installDateStr = subKey.GetValue("InstallDate")?.ToString();
                        // Only an eight-character value in exact yyyyMMdd form parses. Any other
                        // format leaves InstallDate null.
                        if (!string.IsNullOrEmpty(installDateStr) && installDateStr.Length == 8 &&
                            DateTime.TryParseExact(installDateStr, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var parsedDate))
                        {
                            installDate = parsedDate;
                        }

                        // The size is divided by 1024 with integer division and labelled MB. For
                        // example, 524288 gives "512 MB", 1000 gives "0 MB", and 0 or a missing
                        // value gives null.
                        var estimatedSize = Convert.ToInt64(subKey.GetValue("EstimatedSize") ?? 0);

                        software.Add(new SoftwareInfoDto
                        {
                            Name = displayName,
                            Version = subKey.GetValue("DisplayVersion")?.ToString(),
                            Publisher = subKey.GetValue("Publisher")?.ToString(),
                            InstallDate = installDate,
                            InstallLocation = subKey.GetValue("InstallLocation")?.ToString(),
                            Size = estimatedSize > 0 ? $"{estimatedSize / 1024} MB" : null
                        });
                    }
                    catch { continue; }
                }
            }

            // Entries are de-duplicated by exact, case-sensitive Name, keeping the first. Because
            // the 64-bit key is read first, its entry wins over a WOW6432Node entry with the same
            // name. The result is then sorted by name.
            software = software
                .GroupBy(s => s.Name)
                .Select(g => g.First())
                .OrderBy(s => s.Name)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error collecting software details");
        }

        foreach (var s in software)
        {
            _logger.LogTrace("Software: Name='{Name}', Version='{Version}', Publisher='{Publisher}', InstallDate={InstallDate}, InstallLocation='{InstallLocation}', Size='{Size}'", s.Name, s.Version, s.Publisher, s.InstallDate, s.InstallLocation, s.Size);
        }

        _logger.LogTrace("Software: Total count={Count}", software.Count);
        return software;
    }

    private List<WindowsServiceDto> CollectServices()
    {
        _logger.LogDebug("Collecting Windows services...");
        var services = new List<WindowsServiceDto>();

        try
        {
            // Start modes come from one WMI query up front, so each service needs only a
            // dictionary lookup. Services missing from that map get "Unknown".
            var serviceStartupTypes = GetAllServiceStartupTypes();

            foreach (var svc in ServiceController.GetServices())
            {
                try
                {
                    var startType = serviceStartupTypes.GetValueOrDefault(svc.ServiceName, "Unknown");

                    services.Add(new WindowsServiceDto
                    {
                        ServiceName = svc.ServiceName,
                        DisplayName = svc.DisplayName,
                        Status = svc.Status.ToString(),
                        StartupType = startType
                    });
                }
                catch { continue; }
            }

            services = services.OrderBy(s => s.DisplayName).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error collecting services");
        }

        foreach (var s in services)
        {
            _logger.LogTrace("Service: ServiceName='{ServiceName}', DisplayName='{DisplayName}', Status='{Status}', StartupType='{StartupType}'", s.ServiceName, s.DisplayName, s.Status, s.StartupType);
        }

        _logger.LogTrace("Services: Total count={Count}", services.Count);
        return services;
    }

    /// <summary>
    /// Every error is swallowed and produces an empty map, in which case every service is reported
    /// with StartupType "Unknown".
    /// </summary>
    private static Dictionary<string, string> GetAllServiceStartupTypes()
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, StartMode FROM Win32_Service");
            foreach (ManagementObject obj in searcher.Get())
            {
                var name = obj["Name"]?.ToString();
                var mode = obj["StartMode"]?.ToString() ?? "Unknown";
                if (!string.IsNullOrEmpty(name))
                {
                    result[name] = mode;
                }
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Lists Machine-scope variables and then User-scope variables of the account running the
    /// agent. A name set in both scopes appears twice. The trace log below writes only names and
    /// scopes, never values.
    /// </summary>
    private List<EnvironmentVariableDto> CollectEnvironmentVariables()
    {
        _logger.LogDebug("Collecting environment variables...");
        var vars = new List<EnvironmentVariableDto>();

        try
        {
            foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Machine))
            {
                vars.Add(new EnvironmentVariableDto
                {
                    Name = entry.Key?.ToString(),
                    Value = entry.Value?.ToString(),
                    Scope = "System"
                });
            }

            foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables(EnvironmentVariableTarget.User))
            {
                vars.Add(new EnvironmentVariableDto
                {
                    Name = entry.Key?.ToString(),
                    Value = entry.Value?.ToString(),
                    Scope = "User"
                });
            }

            // "System" sorts before "User", so machine variables come first, each scope ordered by
            // name.
            vars = vars.OrderBy(v => v.Scope).ThenBy(v => v.Name).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error collecting environment variables");
        }

        foreach (var v in vars)
        {
            _logger.LogTrace("EnvironmentVariable: Name='{Name}', Scope='{Scope}'", v.Name, v.Scope);
        }

        _logger.LogTrace("EnvironmentVariables: Total count={Count}", vars.Count);
        return vars;
    }

    /// <summary>
    /// Builds the result only from the process environment and the executing assembly. AgentVersion
    /// is null when that assembly carries no version.
    /// </summary>
    private AgentInfoDto CollectAgentInfo(InventoryDto inventory)
    {
        var agentInfo = new AgentInfoDto
        {
            Hostname = Environment.MachineName,
            AgentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
            TimeZone = TimeZoneInfo.Local.DisplayName,
            CurrentUser = Environment.UserName
        };
        _logger.LogTrace("AgentInfo: Hostname='{Hostname}', AgentVersion='{AgentVersion}', TimeZone='{TimeZone}', CurrentUser='{CurrentUser}'", agentInfo.Hostname, agentInfo.AgentVersion, agentInfo.TimeZone, agentInfo.CurrentUser);
        return agentInfo;
    }

    // ── Streaming-only collectors ───────────────────────────────────────────

    private List<WindowsUpdateDto> CollectWindowsUpdates()
    {
        _logger.LogDebug("Collecting Windows updates...");
        // Lists the rows of Win32_QuickFixEngineering, mapping HotFixID to KbArticle and
        // Description to Title. Every entry is marked "Installed".
        var updates = new List<WindowsUpdateDto>();

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT * FROM Win32_QuickFixEngineering");
            foreach (ManagementObject obj in searcher.Get())
            {
                updates.Add(new WindowsUpdateDto
                {
                    KbArticle = obj["HotFixID"]?.ToString(),
                    Title = obj["Description"]?.ToString(),
                    InstallDate = ParseWmiDate(obj["InstalledOn"]?.ToString()),
                    Status = "Installed"
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error collecting Windows updates");
        }

        foreach (var u in updates)
        {
            _logger.LogTrace("WindowsUpdate: KbArticle='{KbArticle}', Title='{Title}', InstallDate={InstallDate}, Status='{Status}'", u.KbArticle, u.Title, u.InstallDate, u.Status);
        }

        _logger.LogTrace("WindowsUpdates: Total count={Count}", updates.Count);
        return updates;
    }

    /// <summary>
    /// Parses with the invariant culture, since WMI gives hotfix dates month first (M/d/yyyy)
    /// whatever the locale; a string that does not parse gives null rather than throwing.
    /// </summary>
    private DateTime? ParseWmiDate(string? dateStr)
    {
        if (string.IsNullOrEmpty(dateStr)) return null;
        if (DateTime.TryParse(dateStr, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt)) return dt;
        return null;
    }

    /// <summary>
    /// Only rows with InstallState = 1 are queried, and each is labelled "Enabled".
    /// </summary>
    private List<WindowsFeatureDto> CollectWindowsFeatures()
    {
        _logger.LogDebug("Collecting Windows features...");
        var features = new List<WindowsFeatureDto>();

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT * FROM Win32_OptionalFeature WHERE InstallState = 1");
            foreach (ManagementObject obj in searcher.Get())
            {
                features.Add(new WindowsFeatureDto
                {
                    FeatureName = obj["Name"]?.ToString(),
                    DisplayName = obj["Caption"]?.ToString(),
                    InstallState = "Enabled"
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error collecting Windows features");
        }

        foreach (var f in features)
        {
            _logger.LogTrace("WindowsFeature: FeatureName='{FeatureName}', DisplayName='{DisplayName}', InstallState='{InstallState}'", f.FeatureName, f.DisplayName, f.InstallState);
        }

        _logger.LogTrace("WindowsFeatures: Total count={Count}", features.Count);
        return features;
    }

    /// <summary>
    /// Issues one member query per local group, all within this collector's single semaphore slot.
    /// A group whose member query fails is still listed, with an empty member list.
    /// </summary>
    private List<LocalGroupDto> CollectLocalGroups()
    {
        _logger.LogDebug("Collecting local groups...");
        var groups = new List<LocalGroupDto>();

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT * FROM Win32_Group WHERE LocalAccount = TRUE");
            foreach (ManagementObject obj in searcher.Get())
            {
                var groupName = obj["Name"]?.ToString();

                var members = new List<string>();

                try
                {
                    var escapedGroupName = groupName?.Replace("'", @"\\'");
                    // Members are found through Win32_GroupUser, associated by the machine name as
                    // Domain and the group name.
                    var query = $"SELECT * FROM Win32_GroupUser WHERE GroupComponent=\"Win32_Group.Domain='{Environment.MachineName}',Name='{escapedGroupName}'\"";
                    using var memberSearcher = new ManagementObjectSearcher(query);
                    foreach (ManagementObject m in memberSearcher.Get())
                    {
                        var partComponent = m["PartComponent"]?.ToString();
                        if (!string.IsNullOrEmpty(partComponent))
                        {
                            // Takes the first quoted Name value in the PartComponent path and
                            // ignores its Domain part. For example, a path ending
                            // Domain="HOST",Name="user1" yields "user1", so accounts from
                            // different domains with the same name look identical.
                            var match = Regex.Match(partComponent, @"Name=""([^""]+)""");
                            if (match.Success)
                            {
                                members.Add(match.Groups[1].Value);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Error getting members for group {GroupName}", groupName);
                }

                groups.Add(new LocalGroupDto
                {
                    GroupName = groupName,
                    Description = obj["Description"]?.ToString(),
                    Members = members
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error collecting local groups");
        }

        foreach (var g in groups)
        {
            _logger.LogTrace("LocalGroup: GroupName='{GroupName}', Description='{Description}', Members=[{Members}]", g.GroupName, g.Description, string.Join(", ", g.Members ?? new List<string>()));
        }

        _logger.LogTrace("LocalGroups: Total count={Count}", groups.Count);
        return groups;
    }

    /// <summary>
    /// Checks for rustdesk.exe under RustDeskService.InstallPath. When the file is absent, it
    /// returns at once with only IsInstalled false. Otherwise it reads the file version, runs the
    /// executable with --get-id, and checks the "RustDesk" service. Each of those steps fails
    /// independently.
    /// </summary>
    private RustDeskInfoDto CollectRustDesk()
    {
        _logger.LogDebug("Collecting RustDesk information...");
        var info = new RustDeskInfoDto();

        var installPath = RustDeskService.InstallPath;
        var exePath = Path.Combine(installPath, "rustdesk.exe");

        info.IsInstalled = File.Exists(exePath);

        if (!info.IsInstalled)
        {
            _logger.LogDebug("RustDesk is not installed");
            return info;
        }

        info.InstallPath = installPath;

        try
        {
            var fileInfo = FileVersionInfo.GetVersionInfo(exePath);
            // ProductVersion may be null, which leaves Version unset.
            info.Version = fileInfo.ProductVersion;
            _logger.LogDebug("RustDesk version: {Version}", info.Version);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get RustDesk version");
        }

        try
        {
            // Runs the executable hidden, with output redirected so the reply to --get-id can be
            // read.
            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = "--get-id",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            using var process = Process.Start(startInfo);
            if (process != null)
            {
                // ReadToEnd returns only when the process closes its output. The read therefore
                // completes before the 5000 ms WaitForExit, which limits only the wait for the
                // process to exit after that.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit(5000);
                // The whole trimmed output becomes the Id, which is an empty string if nothing was
                // printed.
                info.Id = output.Trim();
                _logger.LogDebug("RustDesk ID: {Id}", info.Id);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get RustDesk ID");
        }

        try
        {
            using var serviceController = new ServiceController("RustDesk");
            // Reading Status on a service that does not exist throws InvalidOperationException,
            // which the catch below treats as not running. Any other error leaves IsServiceRunning
            // at its default.
            info.IsServiceRunning = serviceController.Status == ServiceControllerStatus.Running;
            _logger.LogDebug("RustDesk service running: {IsRunning}", info.IsServiceRunning);
        }
        catch (System.InvalidOperationException)
        {
            info.IsServiceRunning = false;
            _logger.LogDebug("RustDesk service not found");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to check RustDesk service status");
        }

        _logger.LogTrace("RustDesk: IsInstalled={IsInstalled}, Id={Id}, Version={Version}, ServiceRunning={ServiceRunning}", info.IsInstalled, info.Id, info.Version, info.IsServiceRunning);
        return info;
    }
}
