/*
 * Browses and edits the Windows registry under a named hive and a relative key path. It lists
 * subkeys and values, sets and deletes values, creates and deletes keys, exports keys as .reg text
 * and searches key names. Each public method resolves the hive through GetRegistryHive, opens the
 * key it needs and returns a result object carrying Success and Error instead of throwing; the
 * work runs synchronously and is wrapped in an already completed task. Values leave as display
 * strings through ValueKindToString and ValueToString and return through StringToValueKind and
 * ParseValueData, which accept those same strings, so data shown in a listing can be written back
 * unchanged. Export and search walk the key tree recursively, depth first, and skip the parts they
 * cannot read.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Taltedex.Agent.Services;

/// <summary>
/// Interface for registry operations
/// </summary>
public interface IRegistryService
{
    /// <summary>
    /// Get subkeys of a registry key
    /// </summary>
    Task<RegistrySubKeysResult> GetSubKeysAsync(string hiveName, string keyPath);
    
    /// <summary>
    /// Get values of a registry key
    /// </summary>
    Task<RegistryValuesResult> GetValuesAsync(string hiveName, string keyPath);
    
    /// <summary>
    /// Set a registry value
    /// </summary>
    Task<RegistryOperationResult> SetValueAsync(string hiveName, string keyPath, string valueName, string valueType, string valueData);
    
    /// <summary>
    /// Delete a registry value
    /// </summary>
    Task<RegistryOperationResult> DeleteValueAsync(string hiveName, string keyPath, string valueName);
    
    /// <summary>
    /// Create a registry key
    /// </summary>
    Task<RegistryOperationResult> CreateKeyAsync(string hiveName, string keyPath);
    
    /// <summary>
    /// Delete a registry key
    /// </summary>
    Task<RegistryOperationResult> DeleteKeyAsync(string hiveName, string keyPath, bool recursive);
    
    /// <summary>
    /// Export a registry key to .reg file format
    /// </summary>
    Task<RegistryExportResult> ExportKeyAsync(string hiveName, string keyPath, bool includeSubkeys);
    
    /// <summary>
    /// Search registry for keys matching a search term
    /// </summary>
    Task<RegistrySearchResult> SearchAsync(string hiveName, string startKeyPath, string searchTerm, int maxResults);
}

/// <summary>
/// Holds no state besides the injected logger; every call opens and disposes its own key handles,
/// so calls do not depend on one another or on their order.
/// </summary>
public class RegistryService : IRegistryService
{
    private readonly ILogger<RegistryService> _logger;
    
    public RegistryService(ILogger<RegistryService> logger)
    {
        _logger = logger;
    }
    
    private static RegistryKey? GetRegistryHive(string hiveName)
    {
        // Hive names match case-insensitively in long or short form. Anything else returns null,
        // which every public method reports as an unknown hive. Paths returned to callers keep the
        // hive spelling the caller sent, except in exports, which use the full name.
        return hiveName.ToUpperInvariant() switch
        {
            "HKEY_LOCAL_MACHINE" or "HKLM" => Registry.LocalMachine,
            "HKEY_CURRENT_USER" or "HKCU" => Registry.CurrentUser,
            "HKEY_CLASSES_ROOT" or "HKCR" => Registry.ClassesRoot,
            "HKEY_USERS" or "HKU" => Registry.Users,
            "HKEY_CURRENT_CONFIG" or "HKCC" => Registry.CurrentConfig,
            _ => null
        };
    }
    
    /// <summary>
    /// Turns a value kind into the REG_* name that callers see and that StringToValueKind reads
    /// back. Any kind without its own case here, such as Unknown, is reported as REG_SZ.
    /// </summary>
    private static string ValueKindToString(RegistryValueKind kind)
    {
        return kind switch
        {
            RegistryValueKind.String => "REG_SZ",
            RegistryValueKind.ExpandString => "REG_EXPAND_SZ",
            RegistryValueKind.Binary => "REG_BINARY",
            RegistryValueKind.DWord => "REG_DWORD",
            RegistryValueKind.MultiString => "REG_MULTI_SZ",
            RegistryValueKind.QWord => "REG_QWORD",
            RegistryValueKind.None => "REG_NONE",
            _ => "REG_SZ"
        };
    }
    
    /// <summary>
    /// Reverse of ValueKindToString, matched case-insensitively. An unrecognised name, including
    /// the REG_UNKNOWN that GetValuesAsync gives unreadable values, becomes String, so a write with
    /// an unknown type name stores text instead of failing.
    /// </summary>
    private static RegistryValueKind StringToValueKind(string type)
    {
        return type.ToUpperInvariant() switch
        {
            "REG_SZ" => RegistryValueKind.String,
            "REG_EXPAND_SZ" => RegistryValueKind.ExpandString,
            "REG_BINARY" => RegistryValueKind.Binary,
            "REG_DWORD" => RegistryValueKind.DWord,
            "REG_MULTI_SZ" => RegistryValueKind.MultiString,
            "REG_QWORD" => RegistryValueKind.QWord,
            "REG_NONE" => RegistryValueKind.None,
            _ => RegistryValueKind.String
        };
    }
    
    /// <summary>
    /// Builds the display text that ParseValueData can parse back. For example, DWord 42 gives
    /// "0x0000002A (42)", QWord pads to 16 hex digits, the bytes {0x01, 0x0A, 0xFF} give "01 0A
    /// FF", and the array {"a","b"} gives a, a literal backslash, a zero, then b.
    /// </summary>
    private static string ValueToString(object? value, RegistryValueKind kind)
    {
        // A missing value shows the same placeholder that GetValuesAsync uses for an unset
        // default.
        if (value == null)
            return "(value not set)";
            
        // Each branch checks the runtime type before formatting. If the object does not have the
        // type its kind implies, the branch falls back to ToString instead of throwing.
        return kind switch
        {
            RegistryValueKind.Binary => value is byte[] bytes 
                ? BitConverter.ToString(bytes).Replace("-", " ") 
                : value.ToString() ?? "",
            RegistryValueKind.MultiString => value is string[] arr 
                ? string.Join("\\0", arr) 
                : value.ToString() ?? "",
            RegistryValueKind.DWord => value is int i32 ? $"0x{i32:X8} ({i32})" : value.ToString() ?? "",
            RegistryValueKind.QWord => value is long i64 ? $"0x{i64:X16} ({i64})" : value.ToString() ?? "",
            _ => value.ToString() ?? ""
        };
    }
    
    /// <summary>
    /// Parse a string value into the appropriate object type for registry storage
    /// </summary>
    private static object ParseValueData(string data, RegistryValueKind kind)
    {
        // Accepts the formats ValueToString produces as well as plain input. A malformed hex
        // string throws, and the public caller reports that as its Error. Malformed decimal text
        // quietly becomes zero.
        switch (kind)
        {
            case RegistryValueKind.DWord:
                // Handle hex format: "0x00000001 (1)" or "0x00000001"
                var dwordTrimmed = data.Trim();
                // Only the text before the first space is parsed, so "0x0000002A (42)" becomes
                // "0000002A", which is 42. Base-16 conversion reads eight digits as two's
                // complement, so "0xFFFFFFFF" gives -1, which is how DWord data is held as an int.
                if (dwordTrimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    // Parse hex, ignoring decimal suffix like " (123)"
                    var hexPart = dwordTrimmed.Split(' ')[0].Substring(2);
                    return Convert.ToInt32(hexPart, 16);
                }
                // Decimal path. Text that is empty, non-numeric or outside the int range stores 0
                // instead of reporting an error.
                return int.TryParse(dwordTrimmed, out var intVal) ? intVal : 0;
                
            // Same rules as DWord but 64-bit. Sixteen hex digits are read as two's complement, and
            // decimal text that fails to parse stores 0L.
            case RegistryValueKind.QWord:
                var qwordTrimmed = data.Trim();
                if (qwordTrimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    var hexPart = qwordTrimmed.Split(' ')[0].Substring(2);
                    return Convert.ToInt64(hexPart, 16);
                }
                return long.TryParse(qwordTrimmed, out var longVal) ? longVal : 0L;
                
            case RegistryValueKind.Binary:
                // Hex string; spaces and dashes are ignored
                var hex = data.Replace(" ", "").Replace("-", "");
                // A leading zero completes an odd digit count, so "ABC" becomes "0ABC" and then
                // the bytes {0x0A, 0xBC}. An empty string gives an empty array.
                if (hex.Length % 2 != 0) hex = "0" + hex;
                var bytes = new byte[hex.Length / 2];
                // Each byte comes from two hex characters. A non-hex character makes
                // Convert.ToByte throw a FormatException, which the public caller returns as its
                // Error.
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                return bytes;
                
            // The separator is the two-character text that ValueToString joins with, which makes
            // the listing round-trip. Text with no separator gives one element, and an empty
            // string gives one empty element.
            case RegistryValueKind.MultiString:
                // Split by \0 (literal backslash-zero)
                return data.Split(new[] { "\\0" }, StringSplitOptions.None);
                
            // The remaining kinds, including String and ExpandString, keep the caller's text
            // exactly as given, with no %VAR% expansion.
            default:
                return data;
        }
    }
    
    /// <summary>
    /// An empty key path lists the hive root itself. Every FullPath starts with the hive spelling
    /// the caller sent. Names come in the order the registry returns them, with no sorting.
    /// </summary>
    public Task<RegistrySubKeysResult> GetSubKeysAsync(string hiveName, string keyPath)
    {
        _logger.LogInformation("Getting subkeys: {Hive}\\{Path}", hiveName, keyPath);
        
        try
        {
            var hive = GetRegistryHive(hiveName);
            if (hive == null)
            {
                return Task.FromResult(new RegistrySubKeysResult
                {
                    Success = false,
                    Error = $"Unknown registry hive: {hiveName}"
                });
            }
            
            using var key = string.IsNullOrEmpty(keyPath) ? hive : hive.OpenSubKey(keyPath);
            if (key == null)
            {
                return Task.FromResult(new RegistrySubKeysResult
                {
                    Success = false,
                    Error = $"Registry key not found: {hiveName}\\{keyPath}"
                });
            }
            
            var subKeys = new List<RegistryKeyDto>();
            foreach (var subKeyName in key.GetSubKeyNames())
            {
                var fullPath = string.IsNullOrEmpty(keyPath) 
                    ? $"{hiveName}\\{subKeyName}" 
                    : $"{hiveName}\\{keyPath}\\{subKeyName}";
                    
                // HasSubKeys lets a tree view decide whether a node can expand without listing its
                // children, at the cost of one extra open per child.
                var hasSubKeys = false;
                // A child that cannot be opened, or that opens as null, is reported with
                // HasSubKeys false and is still listed.
                try
                {
                    using var subKey = key.OpenSubKey(subKeyName);
                    hasSubKeys = (subKey?.SubKeyCount ?? 0) > 0;
                }
                catch
                {
                    // Ignore access errors
                }
                
                subKeys.Add(new RegistryKeyDto
                {
                    Name = subKeyName,
                    FullPath = fullPath,
                    HasSubKeys = hasSubKeys
                });
            }
            
            _logger.LogDebug("Found {Count} subkeys in {Hive}\\{Path}", subKeys.Count, hiveName, keyPath);
            
            return Task.FromResult(new RegistrySubKeysResult
            {
                Success = true,
                SubKeys = subKeys
            });
        }
        catch (Exception ex)
        {
            // Any failure outside the per-child check, such as being denied enumeration of the
            // key, turns the whole listing into Success false with the exception message.
            _logger.LogError(ex, "Error getting subkeys: {Hive}\\{Path}", hiveName, keyPath);
            return Task.FromResult(new RegistrySubKeysResult
            {
                Success = false,
                Error = ex.Message
            });
        }
    }
    
    /// <summary>
    /// The result always begins with a "(Default)" entry, even when no default value exists,
    /// followed by the named values in registry order.
    /// </summary>
    public Task<RegistryValuesResult> GetValuesAsync(string hiveName, string keyPath)
    {
        _logger.LogInformation("Getting values: {Hive}\\{Path}", hiveName, keyPath);
        
        try
        {
            var hive = GetRegistryHive(hiveName);
            if (hive == null)
            {
                return Task.FromResult(new RegistryValuesResult
                {
                    Success = false,
                    Error = $"Unknown registry hive: {hiveName}"
                });
            }
            
            using var key = string.IsNullOrEmpty(keyPath) ? hive : hive.OpenSubKey(keyPath);
            if (key == null)
            {
                return Task.FromResult(new RegistryValuesResult
                {
                    Success = false,
                    Error = $"Registry key not found: {hiveName}\\{keyPath}"
                });
            }
            
            var values = new List<RegistryValueDto>();
            
            // Add default value first
            var defaultValue = key.GetValue(null, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            // GetValueKind throws when the default value does not exist. In that case the kind
            // stays String and the entry shows REG_SZ with "(value not set)".
            var defaultKind = RegistryValueKind.String;
            try { defaultKind = key.GetValueKind(string.Empty); } catch { }
            
            values.Add(new RegistryValueDto
            {
                Name = "(Default)",
                Type = ValueKindToString(defaultKind),
                Data = defaultValue != null ? ValueToString(defaultValue, defaultKind) : "(value not set)"
            });
            
            // Add named values (excluding default)
            foreach (var valueName in key.GetValueNames())
            {
                // When a default value exists, GetValueNames includes it under an empty name.
                // Skipping it here keeps the default from appearing twice.
                if (string.IsNullOrEmpty(valueName))
                    continue; // Skip default value as we handled it above
                    
                try
                {
                    // Read unexpanded, so REG_EXPAND_SZ data set back from the listing keeps its
                    // %VAR% references.
                    var value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    var kind = key.GetValueKind(valueName);
                    
                    values.Add(new RegistryValueDto
                    {
                        Name = valueName,
                        Type = ValueKindToString(kind),
                        Data = ValueToString(value, kind)
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error reading value: {Name}", valueName);
                    // An unreadable value still appears in the list so the caller sees it exists.
                    // Setting it back with type REG_UNKNOWN would store it as REG_SZ through
                    // StringToValueKind.
                    values.Add(new RegistryValueDto
                    {
                        Name = valueName,
                        Type = "REG_UNKNOWN",
                        Data = $"(error: {ex.Message})"
                    });
                }
            }
            
            _logger.LogDebug("Found {Count} values in {Hive}\\{Path}", values.Count, hiveName, keyPath);
            
            return Task.FromResult(new RegistryValuesResult
            {
                Success = true,
                Values = values
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting values: {Hive}\\{Path}", hiveName, keyPath);
            return Task.FromResult(new RegistryValuesResult
            {
                Success = false,
                Error = ex.Message
            });
        }
    }
    
    /// <summary>
    /// Writes into an existing key only and never creates one. The value is created if absent and
    /// overwritten if present, and its kind is replaced by the requested one.
    /// </summary>
    public Task<RegistryOperationResult> SetValueAsync(string hiveName, string keyPath, string valueName, string valueType, string valueData)
    {
        _logger.LogInformation("Setting value: {Hive}\\{Path}\\{Name} = {Data} ({Type})", 
            hiveName, keyPath, valueName, valueData, valueType);
        
        try
        {
            var hive = GetRegistryHive(hiveName);
            if (hive == null)
            {
                return Task.FromResult(new RegistryOperationResult
                {
                    Success = false,
                    Error = $"Unknown registry hive: {hiveName}"
                });
            }
            
            // Open the key with write access
            using var key = hive.OpenSubKey(keyPath, writable: true);
            // A missing key arrives here as null. An exception raised while opening goes to the
            // catch below instead.
            if (key == null)
            {
                return Task.FromResult(new RegistryOperationResult
                {
                    Success = false,
                    Error = $"Registry key not found or access denied: {hiveName}\\{keyPath}"
                });
            }
            
            // Convert type string to RegistryValueKind
            var kind = StringToValueKind(valueType);
            
            // Handle default value
            var sanitizedValueName = valueName == "(Default)" ? string.Empty : valueName;
            
            // Parse the value data based on type
            var parsedValue = ParseValueData(valueData, kind);
            
            // The type name is mapped first and the data is parsed against that kind, so a parse
            // error stops the call before anything is written. Because "(Default)" means the empty
            // name, a named value literally called "(Default)" cannot be written through this
            // method.
            key.SetValue(sanitizedValueName, parsedValue, kind);
            
            _logger.LogInformation("Successfully set registry value: {Hive}\\{Path}\\{Name}", hiveName, keyPath, valueName);
            
            return Task.FromResult(new RegistryOperationResult { Success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error setting value: {Hive}\\{Path}\\{Name}", hiveName, keyPath, valueName);
            return Task.FromResult(new RegistryOperationResult
            {
                Success = false,
                Error = ex.Message
            });
        }
    }
    
    public Task<RegistryOperationResult> DeleteValueAsync(string hiveName, string keyPath, string valueName)
    {
        _logger.LogInformation("Deleting value: {Hive}\\{Path}\\{Name}", hiveName, keyPath, valueName);
        
        try
        {
            var hive = GetRegistryHive(hiveName);
            if (hive == null)
            {
                return Task.FromResult(new RegistryOperationResult
                {
                    Success = false,
                    Error = $"Unknown registry hive: {hiveName}"
                });
            }
            
            // Open the key with write access
            using var key = hive.OpenSubKey(keyPath, writable: true);
            if (key == null)
            {
                return Task.FromResult(new RegistryOperationResult
                {
                    Success = false,
                    Error = $"Registry key not found or access denied: {hiveName}\\{keyPath}"
                });
            }
            
            // Handle default value (empty name)
            var sanitizedName = valueName == "(Default)" ? string.Empty : valueName;
            
            // With throwOnMissingValue false, deleting a value that does not exist still reports
            // success.
            key.DeleteValue(sanitizedName, false);
            
            _logger.LogInformation("Successfully deleted registry value: {Hive}\\{Path}\\{Name}", hiveName, keyPath, valueName);
            
            return Task.FromResult(new RegistryOperationResult { Success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting value: {Hive}\\{Path}\\{Name}", hiveName, keyPath, valueName);
            return Task.FromResult(new RegistryOperationResult
            {
                Success = false,
                Error = ex.Message
            });
        }
    }
    
    public Task<RegistryOperationResult> CreateKeyAsync(string hiveName, string keyPath)
    {
        _logger.LogInformation("Creating key: {Hive}\\{Path}", hiveName, keyPath);
        
        try
        {
            var hive = GetRegistryHive(hiveName);
            if (hive == null)
            {
                return Task.FromResult(new RegistryOperationResult
                {
                    Success = false,
                    Error = $"Unknown registry hive: {hiveName}"
                });
            }
            
            // CreateSubKey also creates missing intermediate keys and opens a key that already
            // exists, so an existing path reports success without any change.
            using var key = hive.CreateSubKey(keyPath);
            if (key == null)
            {
                return Task.FromResult(new RegistryOperationResult
                {
                    Success = false,
                    Error = $"Failed to create registry key: {hiveName}\\{keyPath}"
                });
            }
            
            _logger.LogInformation("Successfully created registry key: {Hive}\\{Path}", hiveName, keyPath);
            
            return Task.FromResult(new RegistryOperationResult { Success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating key: {Hive}\\{Path}", hiveName, keyPath);
            return Task.FromResult(new RegistryOperationResult
            {
                Success = false,
                Error = ex.Message
            });
        }
    }
    
    public Task<RegistryOperationResult> DeleteKeyAsync(string hiveName, string keyPath, bool recursive)
    {
        _logger.LogInformation("Deleting key: {Hive}\\{Path} (recursive: {Recursive})", hiveName, keyPath, recursive);
        
        try
        {
            var hive = GetRegistryHive(hiveName);
            if (hive == null)
            {
                return Task.FromResult(new RegistryOperationResult
                {
                    Success = false,
                    Error = $"Unknown registry hive: {hiveName}"
                });
            }
            
            // No existence check comes first, and throwOnMissingSubKey is false, so deleting a
            // missing key reports success.
            if (recursive)
            {
                hive.DeleteSubKeyTree(keyPath, throwOnMissingSubKey: false);
            }
            else
            {
                // The non-recursive form throws when the key still has subkeys, and the catch
                // returns that as the Error, so recursive must be true to remove a populated key.
                hive.DeleteSubKey(keyPath, throwOnMissingSubKey: false);
            }
            
            _logger.LogInformation("Successfully deleted registry key: {Hive}\\{Path}", hiveName, keyPath);
            
            return Task.FromResult(new RegistryOperationResult { Success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting key: {Hive}\\{Path}", hiveName, keyPath);
            return Task.FromResult(new RegistryOperationResult
            {
                Success = false,
                Error = ex.Message
            });
        }
    }
    
    public Task<RegistryExportResult> ExportKeyAsync(string hiveName, string keyPath, bool includeSubkeys)
    {
        _logger.LogInformation("Exporting key: {Hive}\\{Path} (includeSubkeys: {Include})", hiveName, keyPath, includeSubkeys);
        
        try
        {
            var hive = GetRegistryHive(hiveName);
            if (hive == null)
            {
                return Task.FromResult(new RegistryExportResult
                {
                    Success = false,
                    Error = $"Unknown registry hive: {hiveName}"
                });
            }
            
            using var key = string.IsNullOrEmpty(keyPath) ? hive : hive.OpenSubKey(keyPath);
            if (key == null)
            {
                return Task.FromResult(new RegistryExportResult
                {
                    Success = false,
                    Error = $"Registry key not found: {hiveName}\\{keyPath}"
                });
            }
            
            // The text opens with the version-5 .reg header followed by a blank line, ahead of the
            // first key section.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Windows Registry Editor Version 5.00");
            sb.AppendLine();
            
            // .reg section headers need the full hive name, whichever form the caller sent.
            ExportKey(sb, hive.Name, keyPath, key, includeSubkeys);
            
            _logger.LogInformation("Successfully exported registry key: {Hive}\\{Path}", hiveName, keyPath);
            
            return Task.FromResult(new RegistryExportResult
            {
                Success = true,
                RegFileContent = sb.ToString()
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error exporting key: {Hive}\\{Path}", hiveName, keyPath);
            return Task.FromResult(new RegistryExportResult
            {
                Success = false,
                Error = ex.Message
            });
        }
    }
    
    /// <summary>
    /// Writes one bracketed section per key, holding its values, then recurses into children if
    /// asked. Sections come in depth-first preorder, so a parent always precedes its descendants.
    /// </summary>
    private void ExportKey(System.Text.StringBuilder sb, string hiveName, string keyPath, RegistryKey key, bool includeSubkeys)
    {
        // For example, hive "HKEY_CURRENT_USER" with path "Software\X" gives the header
        // "[HKEY_CURRENT_USER\Software\X]". An empty path gives just the hive name.
        var fullPath = string.IsNullOrEmpty(keyPath) ? hiveName : $"{hiveName}\\{keyPath}";
        
        // Write key header
        sb.AppendLine($"[{fullPath}]");
        
        // Write values
        foreach (var valueName in key.GetValueNames())
        {
            try
            {
                var value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                var kind = key.GetValueKind(valueName);
                
                // In .reg syntax the default value is written as @. Other names are quoted, with
                // backslashes and quotes escaped.
                var escapedName = string.IsNullOrEmpty(valueName) ? "@" : $"\"{EscapeRegString(valueName)}\"";
                
                // Kinds without a case here, such as None or Unknown, write no line at all, and
                // the export carries on.
                switch (kind)
                {
                    case RegistryValueKind.String:
                        sb.AppendLine($"{escapedName}=\"{EscapeRegString(value?.ToString() ?? "")}\"");
                        break;
                    case RegistryValueKind.DWord:
                        // Lowercase, eight digits, two's complement, so 42 gives dword:0000002a
                        // and -1 gives dword:ffffffff.
                        sb.AppendLine($"{escapedName}=dword:{Convert.ToInt32(value):x8}");
                        break;
                    // For example, 1 gives hex(b):01,00,00,00,00,00,00,00.
                    case RegistryValueKind.QWord:
                        // .reg files have no qword prefix; REG_QWORD is hex(b) with its 8 bytes
                        // little-endian.
                        sb.AppendLine($"{escapedName}=hex(b):{BytesToHex(BitConverter.GetBytes(Convert.ToInt64(value)))}");
                        break;
                    case RegistryValueKind.Binary:
                        // Binary data that is not a byte array writes no line.
                        if (value is byte[] bytes)
                        {
                            sb.AppendLine($"{escapedName}=hex:{BytesToHex(bytes)}");
                        }
                        break;
                    case RegistryValueKind.ExpandString:
                        if (value is string expandStr)
                        {
                        // - Original value is .NET string (already UTF-16 internally)
                        // - Encode to Unicode bytes for .reg format hex representation
                        // - Each character encoded as 2 bytes (UTF-16 LE)
                        // - Null-terminated to match registry format
                        var bytesExpand = System.Text.Encoding.Unicode.GetBytes(expandStr + "\0");
                            // For example, "A" gives hex(2):41,00,00,00. The string is read
                            // unexpanded, so %VAR% references survive the export.
                            sb.AppendLine($"{escapedName}=hex(2):{BytesToHex(bytesExpand)}");
                        }
                        break;
                    case RegistryValueKind.MultiString:
                        if (value is string[] strArray)
                        {
                        // - Original values are .NET strings (already UTF-16 internally)
                        // - Convert to Unicode bytes for .reg format hex representation
                        // - Each character encoded as 2 bytes (UTF-16 LE)
                        // - Double null-terminated to match registry multi-string format
                        var multiStr = string.Join("\0", strArray) + "\0\0";
                        var bytesMulti = System.Text.Encoding.Unicode.GetBytes(multiStr);
                            // For example, {"a","b"} gives hex(7):61,00,00,00,62,00,00,00,00,00.
                            sb.AppendLine($"{escapedName}=hex(7):{BytesToHex(bytesMulti)}");
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // A value that fails is logged and left out of the export, while the rest of the
                // section is still written.
                _logger.LogWarning(ex, "Error exporting value: {Name}", valueName);
            }
        }
        
        // A blank line ends each section, before the next header.
        sb.AppendLine();
        
        // Export subkeys if requested
        if (includeSubkeys)
        {
            foreach (var subKeyName in key.GetSubKeyNames())
            {
                try
                {
                    using var subKey = key.OpenSubKey(subKeyName);
                    if (subKey != null)
                    {
                        // The child path stays relative to the hive, so every nested header is
                        // again rooted at the full hive name.
                        var subPath = string.IsNullOrEmpty(keyPath) ? subKeyName : $"{keyPath}\\{subKeyName}";
                        ExportKey(sb, hiveName, subPath, subKey, includeSubkeys);
                    }
                }
                catch (Exception ex)
                {
                    // A child that fails to open is logged and skipped along with its whole
                    // subtree.
                    _logger.LogWarning(ex, "Error exporting subkey: {Name}", subKeyName);
                }
            }
        }
    }
    
    /// <summary>
    /// Backslashes must be doubled before quotes are escaped. Reversing the order would double the
    /// backslashes that escape the quotes. For example, C:\a"b becomes C:\\a\"b.
    /// </summary>
    private static string EscapeRegString(string value)
    {
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
    
    /// <summary>
    /// Renders bytes as lowercase comma-separated pairs and wraps long runs with .reg line
    /// continuations. An empty array gives an empty string.
    /// </summary>
    private static string BytesToHex(byte[] bytes)
    {
        if (bytes.Length == 0)
            return "";
            
        // For example, {0x0A, 0xFF} gives "0A-FF", which becomes "0a,ff". The text for n bytes is
        // 3n-1 characters long.
        var hex = BitConverter.ToString(bytes).Replace("-", ",").ToLower();
        
        // Wrap long lines for .reg format (max ~77 chars per line)
        if (hex.Length > 76)
        {
            // Wrapping starts at 26 bytes, whose text is 77 characters long. For example, 30 bytes
            // give 89 characters, split into 75 and 14.
            var lines = new List<string>();
            for (int i = 0; i < hex.Length; i += 75)
            {
                // Because 75 is a multiple of 3, every full chunk already ends on a comma, so the
                // trim loop below leaves it whole. The last chunk is exempt from the check.
                var chunk = hex.Substring(i, Math.Min(75, hex.Length - i));
                // Adjust break point to not cut mid-hex-pair
                while (chunk.Length > 0 && i + chunk.Length < hex.Length && chunk[chunk.Length - 1] != ',')
                    chunk = chunk.Substring(0, chunk.Length - 1);
                lines.Add(chunk);
            }
            // Each break is a backslash, CRLF and two spaces of indent, the .reg continuation form
            // that joins the lines back into one value.
            return string.Join("\\\r\n  ", lines);
        }
        
        return hex;
    }
    
    /// <summary>
    /// Matches key names only, not value names or data, starting below the given key. Each returned
    /// FullPath uses the hive spelling the caller sent.
    /// </summary>
    public Task<RegistrySearchResult> SearchAsync(string hiveName, string startKeyPath, string searchTerm, int maxResults)
    {
        _logger.LogInformation("Searching registry: {Hive}\\{Path} for '{Term}' (max: {Max})", 
            hiveName, startKeyPath, searchTerm, maxResults);
        
        try
        {
            var hive = GetRegistryHive(hiveName);
            if (hive == null)
            {
                return Task.FromResult(new RegistrySearchResult
                {
                    Success = false,
                    Error = $"Unknown registry hive: {hiveName}"
                });
            }
            
            var results = new List<RegistryKeyDto>();
            // A zero or negative limit becomes 100.
            var maxResultsSafe = maxResults > 0 ? maxResults : 100;
            
            using var startKey = string.IsNullOrEmpty(startKeyPath) ? hive : hive.OpenSubKey(startKeyPath);
            if (startKey == null)
            {
                return Task.FromResult(new RegistrySearchResult
                {
                    Success = false,
                    Error = $"Registry key not found: {hiveName}\\{startKeyPath}"
                });
            }
            
            // The recursion fills the shared results list and stops once the list reaches the
            // limit.
            SearchKeyRecursive(startKey, hiveName, startKeyPath, searchTerm, results, maxResultsSafe);
            
            _logger.LogInformation("Search completed. Found {Count} matching keys.", results.Count);
            
            return Task.FromResult(new RegistrySearchResult
            {
                Success = true,
                MatchingKeys = results
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error searching registry: {Hive}\\{Path}", hiveName, startKeyPath);
            return Task.FromResult(new RegistrySearchResult
            {
                Success = false,
                Error = ex.Message
            });
        }
    }
    
    /// <summary>
    /// Visits children depth first in registry order. A matching key is added before its own
    /// descendants are searched. The limit is checked on entry and before each child, so results
    /// never exceed maxResults.
    /// </summary>
    private void SearchKeyRecursive(RegistryKey key, string hiveName, string currentPath, 
        string searchTerm, List<RegistryKeyDto> results, int maxResults)
    {
        // Check if we've reached max results
        if (results.Count >= maxResults)
            return;
        
        try
        {
            // Access-denied errors while enumerating are caught at the bottom and end this branch
            // quietly. Any other exception type propagates to SearchAsync and fails the whole
            // search.
            foreach (var subKeyName in key.GetSubKeyNames())
            {
                // Check limit again before processing each key
                if (results.Count >= maxResults)
                    return;
                
                // currentPath is relative to the hive and is used for recursion, while fullPath
                // adds the hive for the result.
                var fullPath = string.IsNullOrEmpty(currentPath) 
                    ? $"{hiveName}\\{subKeyName}" 
                    : $"{hiveName}\\{currentPath}\\{subKeyName}";
                
                // Check if this key name matches
                if (subKeyName.Contains(searchTerm, StringComparison.OrdinalIgnoreCase))
                {
                    // A name matches when it contains the term, ignoring case. An empty term
                    // matches every key, so the results fill up to the limit in traversal order.
                    try
                    {
                        using var subKey = key.OpenSubKey(subKeyName);
                        // If the subkey opens as null, the null-conditional gives null, and null >
                        // 0 is false.
                        var hasSubKeys = subKey?.GetSubKeyNames().Length > 0;
                        
                        results.Add(new RegistryKeyDto
                        {
                            Name = subKeyName,
                            FullPath = fullPath,
                            HasSubKeys = hasSubKeys
                        });
                    }
                    catch
                    {
                        // If we can't check subkeys, still include the key
                        results.Add(new RegistryKeyDto
                        {
                            Name = subKeyName,
                            FullPath = fullPath,
                            HasSubKeys = false
                        });
                    }
                }
                
                // Recurse into subkey (even if this one matched, children might too)
                try
                {
                    // The key is opened again for recursion, separately from the check above, so a
                    // matching key is opened twice.
                    using var subKey = key.OpenSubKey(subKeyName);
                    if (subKey != null)
                    {
                        var relativePath = string.IsNullOrEmpty(currentPath) 
                            ? subKeyName 
                            : $"{currentPath}\\{subKeyName}";
                        // The limit and the results list pass down unchanged, so a deep branch can
                        // end the whole search.
                        SearchKeyRecursive(subKey, hiveName, relativePath, searchTerm, results, maxResults);
                    }
                }
                catch (System.Security.SecurityException)
                {
                    // Skip keys we can't access - no log needed for access denied
                }
                catch (System.UnauthorizedAccessException)
                {
                    // Skip keys we can't access - no log needed for access denied
                }
            }
        }
        catch (System.Security.SecurityException)
        {
            // Can't enumerate subkeys due to permissions - no log needed
        }
        catch (System.UnauthorizedAccessException)
        {
            // Can't enumerate subkeys due to permissions - no log needed
        }
    }
}
