namespace Taltedex.Agent.Services;

/// <summary>
/// A registry key as RegistryService lists it.
/// </summary>
public class RegistryKeyDto
{
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public bool HasSubKeys { get; set; }
}

/// <summary>
/// A registry value with its type name (e.g. REG_SZ) and its data as text.
/// </summary>
public class RegistryValueDto
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Data { get; set; } = string.Empty;
}

/// <summary>
/// The outcome of a registry change.
/// </summary>
public class RegistryOperationResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// The subkeys of a key.
/// </summary>
public class RegistrySubKeysResult : RegistryOperationResult
{
    public List<RegistryKeyDto> SubKeys { get; set; } = new();
}

/// <summary>
/// The values of a key.
/// </summary>
public class RegistryValuesResult : RegistryOperationResult
{
    public List<RegistryValueDto> Values { get; set; } = new();
}

/// <summary>
/// A key exported in .reg file format.
/// </summary>
public class RegistryExportResult : RegistryOperationResult
{
    public string RegFileContent { get; set; } = string.Empty;
}

/// <summary>
/// The keys whose name or values match a search term.
/// </summary>
public class RegistrySearchResult : RegistryOperationResult
{
    public List<RegistryKeyDto> MatchingKeys { get; set; } = new();
}
