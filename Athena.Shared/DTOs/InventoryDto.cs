namespace Athena.Shared.DTOs;

/// <summary>Full hardware and software inventory of an agent host.</summary>
public class InventoryDto
{
    public string AgentHostname { get; set; } = string.Empty;
    public DateTime CollectedAt { get; set; }
    public OperatingSystemInfoDto? OperatingSystem { get; set; }
    public HardwareInfoDto? Hardware { get; set; }
    public BootSecurityInfoDto? BootSecurity { get; set; }
    public List<ProcessorDto> Processors { get; set; } = new();
    public List<MemorySlotDto> MemorySlots { get; set; } = new();
    public List<StorageDeviceDto> StorageDevices { get; set; } = new();
    public List<PhysicalDiskDto> PhysicalDisks { get; set; } = new();
    public NetworkConfigDto? NetworkConfig { get; set; }
    public List<NetworkInterfaceDto> NetworkInterfaces { get; set; } = new();
    public List<NetworkShareDto> NetworkShares { get; set; } = new();
    public List<SoftwareInfoDto> Software { get; set; } = new();
    public List<WindowsServiceDto> WindowsServices { get; set; } = new();
    public List<EnvironmentVariableDto> EnvironmentVariables { get; set; } = new();
    public ResourceMetricsDto? ResourceMetrics { get; set; }
    public AgentInfoDto? AgentInfo { get; set; }
}

/// <summary>Operating system edition, version and role of the host.</summary>
public class OperatingSystemInfoDto
{
    public string? ProductName { get; set; }
    public string? DisplayVersion { get; set; }
    public string? OsBuild { get; set; }
    public string? RegisteredOwner { get; set; }
    public DateTime? InstallDate { get; set; }
    public string Architecture { get; set; } = string.Empty;
    public string? SystemRoot { get; set; }
    public string? OsVersion { get; set; }
    public string OsSku { get; set; } = string.Empty;
    public bool IsServerOs { get; set; }
    public bool IsServerCore { get; set; }
    public string? Domain { get; set; }
}

/// <summary>System board, BIOS, chassis and summary CPU/RAM data of the host.</summary>
public class HardwareInfoDto
{
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public long TotalRamBytes { get; set; }
    public string? SerialNumber { get; set; }
    public string? BiosVersion { get; set; }
    public string? AssetTag { get; set; }
    public string ChassisType { get; set; } = string.Empty;
    public string? Uuid { get; set; }
    public string? Processor { get; set; }
    public int ProcessorCores { get; set; }
    public int ProcessorSpeed { get; set; }
    public bool IsVirtualMachine { get; set; }
}

/// <summary>Firmware mode, Secure Boot, TPM and pending-restart state of the host.</summary>
public class BootSecurityInfoDto
{
    public string? BiosManufacturer { get; set; }
    public string? BiosVersion { get; set; }
    public DateTime? BiosReleaseDate { get; set; }
    public string SetupMode { get; set; } = string.Empty;
    public bool SecureBootEnabled { get; set; }
    public bool TpmPresent { get; set; }
    public bool TpmEnabled { get; set; }
    public bool TpmActivated { get; set; }
    public string TpmVersion { get; set; } = string.Empty;
    public bool RestartPending { get; set; }
}

/// <summary>One physical processor socket.</summary>
public class ProcessorDto
{
    public string? Name { get; set; }
    public string? Manufacturer { get; set; }
    public int Cores { get; set; }
    public int LogicalProcessors { get; set; }
    public int MaxSpeedMhz { get; set; }
    public string? Socket { get; set; }
}

/// <summary>One physical memory slot and the module in it.</summary>
public class MemorySlotDto
{
    public string? Slot { get; set; }
    public long CapacityBytes { get; set; }
    public int SpeedMhz { get; set; }
    public string MemoryType { get; set; } = string.Empty;
    public string? Manufacturer { get; set; }
    public string? PartNumber { get; set; }
    public bool IsEmpty { get; set; }
}

/// <summary>One logical drive (volume) with its size and free space.</summary>
public class StorageDeviceDto
{
    public string DriveLetter { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string FileSystem { get; set; } = string.Empty;
    public long TotalSizeBytes { get; set; }
    public long FreeSpaceBytes { get; set; }
    public string DriveType { get; set; } = string.Empty;
}

/// <summary>One physical disk with its bus, media type and health.</summary>
public class PhysicalDiskDto
{
    public int DiskNumber { get; set; }
    public string? Model { get; set; }
    public string? SerialNumber { get; set; }
    public string MediaType { get; set; } = string.Empty;
    public string InterfaceType { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string HealthStatus { get; set; } = string.Empty;
    public string? FirmwareVersion { get; set; }
    public int PartitionCount { get; set; }
}

/// <summary>Host-wide IP, MAC, gateway and DNS addresses across all adapters.</summary>
public class NetworkConfigDto
{
    public List<string>? IpAddresses { get; set; }
    public List<string>? MacAddresses { get; set; }
    public List<string>? DefaultGateways { get; set; }
    public List<string>? DnsServers { get; set; }
}

/// <summary>One network adapter with its addresses, link state and DHCP/DNS settings.</summary>
public class NetworkInterfaceDto
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    public string? IpAddress { get; set; }
    public string? SubnetMask { get; set; }
    public string? DefaultGateway { get; set; }
    public List<string>? Ipv4Addresses { get; set; }
    public List<string>? Ipv6Addresses { get; set; }
    public bool IsUp { get; set; }
    public long? SpeedBps { get; set; }
    public int? Mtu { get; set; }
    public bool IsDhcpEnabled { get; set; }
    public List<string>? DnsServers { get; set; }
}

/// <summary>One SMB share published by the host.</summary>
public class NetworkShareDto
{
    public string? ShareName { get; set; }
    public string? Path { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>One installed application from the uninstall registry keys.</summary>
public class SoftwareInfoDto
{
    public string Name { get; set; } = string.Empty;
    public string? Version { get; set; }
    public string? Publisher { get; set; }
    public DateTime? InstallDate { get; set; }
    public string? InstallLocation { get; set; }
    public string? Size { get; set; }
}

/// <summary>One Windows service with its state and startup type.</summary>
public class WindowsServiceDto
{
    public string ServiceName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string StartupType { get; set; } = string.Empty;
}

/// <summary>One environment variable with its System or User scope.</summary>
public class EnvironmentVariableDto
{
    public string? Name { get; set; }
    public string? Value { get; set; }
    public string Scope { get; set; } = string.Empty;
}

/// <summary>Identity of the agent process: host, version, time zone and user.</summary>
public class AgentInfoDto
{
    public string Hostname { get; set; } = string.Empty;
    public string? AgentVersion { get; set; }
    public string TimeZone { get; set; } = string.Empty;
    public string CurrentUser { get; set; } = string.Empty;
}

/// <summary>One installed Windows update (hotfix).</summary>
public class WindowsUpdateDto
{
    public string? KbArticle { get; set; }
    public string? Title { get; set; }
    public DateTime? InstallDate { get; set; }
    public string Status { get; set; } = string.Empty;
}

/// <summary>One enabled Windows optional feature.</summary>
public class WindowsFeatureDto
{
    public string? FeatureName { get; set; }
    public string? DisplayName { get; set; }
    public string InstallState { get; set; } = string.Empty;
}

/// <summary>One local group and its members.</summary>
public class LocalGroupDto
{
    public string? GroupName { get; set; }
    public string? Description { get; set; }
    public List<string>? Members { get; set; }
}

/// <summary>RustDesk install, version, ID and service state on the host.</summary>
public class RustDeskInfoDto
{
    public bool IsInstalled { get; set; }
    public string InstallPath { get; set; } = string.Empty;
    public string? Version { get; set; }
    public string Id { get; set; } = string.Empty;
    public bool IsServiceRunning { get; set; }
}
