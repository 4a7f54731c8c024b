/*
 * Reads and rewrites the agent's appsettings.json, which it locates through PathService. It covers
 * three areas: the flat Agent settings, the Agent.Servers list and the Serilog minimum levels.
 * Readers parse with JsonDocument and return plain dictionaries or ServerInfo lists, and return
 * empty results when the file cannot be found. Every writer follows the same steps: resolve the
 * path, read the whole file, parse it into a mutable JsonNode tree with comments skipped, change
 * one part, then overwrite the file with indented JSON. No state is kept between calls, so each
 * call reads whatever the previous call wrote, and GetDefaultAppSettings supplies starter content.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TaltedexCLI.Services;

/// <summary>
/// Service for reading and editing Taltedex Agent configuration.
/// </summary>
public static class ConfigService
{
    /// <summary>
    /// Lists the only keys SetValue accepts. They are matched case-sensitively because the
    /// dictionary uses the default comparer, so "heartbeatintervalseconds" is rejected. The Type
    /// element decides how SetValue converts the text it receives: "int" and "bool" are parsed, and
    /// anything else is written as a JSON string. Description and DefaultValue are plain text that
    /// nothing in this class parses.
    /// </summary>
    public static readonly Dictionary<string, (string Description, string DefaultValue, string Type)> ValidKeys = new()
    {
        ["HeartbeatIntervalSeconds"] = ("How often to send heartbeats (seconds)", "30", "int"),
        ["StatusUpdateIntervalSeconds"] = ("How often to send CPU/Memory/Disk metrics (seconds)", "60", "int"),
        ["DataPath"] = ("Directory for certificates and state", "%ProgramData%\\Taltedex", "string"),
        ["ValidateServerCertificate"] = ("Validate server certificate (set true in production)", "true", "bool"),
        ["CertificateRenewalDays"] = ("Renew certificate this many days before expiry", "7", "int"),
        ["ConnectionTimeoutSeconds"] = ("Max time to wait for server response", "30", "int"),
        ["ReconnectDelaySeconds"] = ("Wait time before retrying after connection failure", "10", "int"),
        ["MaxReconnectAttempts"] = ("Max reconnect attempts (0 = infinite)", "0", "int"),
    };

    /// <summary>
    /// Reads the current Agent configuration from appsettings.json.
    /// </summary>
    public static Dictionary<string, object?> ReadConfig()
    {
        // The dictionary starts empty and is returned as is when the path cannot be resolved or
        // the file does not exist, so callers get no entries rather than an exception.
        var result = new Dictionary<string, object?>();
        var appSettingsPath = PathService.GetAppSettingsPath();

        if (appSettingsPath is null || !File.Exists(appSettingsPath))
        {
            return result;
        }

        try
        {
            // Default JsonDocument options are used here. Any read or parse failure inside the try
            // is wrapped in the InvalidOperationException at the end of the method.
            var json = File.ReadAllText(appSettingsPath);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Only the Agent object is read, and a file without it yields an empty dictionary. If
            // Agent is present but is not an object, EnumerateObject throws and the error is
            // wrapped below.
            if (root.TryGetProperty("Agent", out var agent))
            {
                foreach (var prop in agent.EnumerateObject())
                {
                    // Skip comments, arrays and nested objects - they're not meant to be displayed
                    if (prop.Name.StartsWith("_") || prop.Value.ValueKind == JsonValueKind.Array ||
                        prop.Value.ValueKind == JsonValueKind.Object)
                    {
                        continue;
                    }

                    // Scalars become CLR values, and a number that fits an int comes back as int,
                    // otherwise as double. For example, 30 gives int 30, 2.5 gives double 2.5, and
                    // 3000000000 fails TryGetInt32 and comes back as double. A repeated property
                    // name overwrites the earlier entry.
                    result[prop.Name] = prop.Value.ValueKind switch
                    {
                        JsonValueKind.String => prop.Value.GetString(),
                        JsonValueKind.Number => prop.Value.TryGetInt32(out var i) ? i : prop.Value.GetDouble(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.Null => null,
                        _ => prop.Value.ToString()
                    };
                }
            }
        }
        catch (Exception ex)
        {
            // The original exception stays as InnerException, and its message is copied into the
            // new one so that a caller printing only Message still sees the cause.
            throw new InvalidOperationException($"Failed to read configuration: {ex.Message}", ex);
        }

        return result;
    }

    /// <summary>
    /// Gets a specific configuration value.
    /// </summary>
    public static object? ReadValue(string key)
    {
        var config = ReadConfig();
        // Rereads and reparses the whole file on every call, and the lookup is case-sensitive. A
        // missing key, a skipped array or object, and an explicit JSON null all return null, so
        // callers cannot tell these cases apart.
        return config.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>
    /// Reads the servers configuration from appsettings.json.
    /// </summary>
    public static List<TaltedexCLI.Models.ServerInfo> ReadServers()
    {
        // A missing file, a missing Agent section and a missing Servers property all produce an
        // empty list rather than an error.
        var appSettingsPath = PathService.GetAppSettingsPath();

        if (appSettingsPath is null || !File.Exists(appSettingsPath))
        {
            return new List<TaltedexCLI.Models.ServerInfo>();
        }

        try
        {
            var json = File.ReadAllText(appSettingsPath);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (!root.TryGetProperty("Agent", out var agent))
            {
                return new List<TaltedexCLI.Models.ServerInfo>();
            }

            if (!agent.TryGetProperty("Servers", out var servers))
            {
                return new List<TaltedexCLI.Models.ServerInfo>();
            }

            var result = new List<TaltedexCLI.Models.ServerInfo>();
            // EnumerateArray requires Servers to be a JSON array; any other kind throws, and the
            // failure is rethrown below as InvalidOperationException.
            foreach (var server in servers.EnumerateArray())
            {
                // A missing Name or Url becomes an empty string, and a missing token stays null.
                // Enabled defaults to true when absent, so an entry with only Name and Url counts
                // as enabled. An Enabled value that is not true or false makes GetBoolean throw,
                // and a non-string Name makes GetString throw.
                result.Add(new TaltedexCLI.Models.ServerInfo
                {
                    Name = server.TryGetProperty("Name", out var n) ? n.GetString() ?? "" : "",
                    Url = server.TryGetProperty("Url", out var u) ? u.GetString() ?? "" : "",
                    RegistrationToken = server.TryGetProperty("RegistrationToken", out var t) ? t.GetString() : null,
                    Enabled = !server.TryGetProperty("Enabled", out var e) || e.GetBoolean()
                });
            }

            return result;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to read servers configuration: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Adds a new server to the Servers array.
    /// </summary>
    /// <param name="name">Unique name for the server</param>
    /// <param name="url">Server URL including port (e.g., https://athena.example.com:8444)</param>
    /// <param name="token">Optional registration token</param>
    /// <exception cref="ArgumentException">Name or URL is invalid or name already exists</exception>
    /// <exception cref="FileNotFoundException">appsettings.json not found</exception>
    public static void AddServer(string name, string url, string? token = null)
    {
        // Both checks run before the file is touched, so an invalid name or URL leaves
        // appsettings.json unchanged. The URL check requires only an absolute URI; scheme and port
        // are not inspected.
        ValidateServerName(name);

        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out _))
        {
            throw new ArgumentException($"Invalid URL: '{url}'. Must be a valid absolute URI (e.g., https://athena.example.com:8444).");
        }

        // Only a null path throws here. A path that resolves but names a missing file makes
        // File.ReadAllText throw FileNotFoundException instead.
        var appSettingsPath = PathService.GetAppSettingsPath()
            ?? throw new FileNotFoundException("appsettings.json not found. Run 'config init' first.");

        var json = File.ReadAllText(appSettingsPath);
        var jsonOptions = new System.Text.Json.JsonDocumentOptions
        {
            CommentHandling = System.Text.Json.JsonCommentHandling.Skip
        };
        // Comments are skipped during parsing, so they are absent from the tree and from the text
        // written back. Property order and values otherwise survive the round trip.
        var root = JsonNode.Parse(json, null, jsonOptions);
        
        if (root == null)
        {
            throw new InvalidOperationException("Failed to parse appsettings.json");
        }

        // Creates an empty Agent object when needed so the Servers array has a parent. Indexing
        // root by name assumes the document's top level is a JSON object.
        if (root["Agent"] is null)
        {
            root["Agent"] = new JsonObject();
        }

        // AsArray throws InvalidOperationException if Servers exists but is not an array. A
        // missing Servers is created and attached to Agent before use, so the new entry lands in
        // the written file.
        var serversNode = root["Agent"]?["Servers"]?.AsArray();
        if (serversNode is null)
        {
            serversNode = new JsonArray();
            root["Agent"]!["Servers"] = serversNode;
        }

        // Check for duplicate name
        foreach (var existing in serversNode)
        {
            // Names are compared case-insensitively, so with "Primary" already present, adding
            // "primary" is rejected. GetValue<string> throws if an existing Name is not a string.
            if (string.Equals(existing?["Name"]?.GetValue<string>(), name, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"Server '{name}' already exists. Use a different name.");
            }
        }

        // A null token is stored as an empty string, and new entries always start enabled.
        var newServer = new JsonObject
        {
            ["Name"] = name,
            ["Url"] = url,
            ["RegistrationToken"] = token ?? "",
            ["Enabled"] = true
        };

        serversNode.Add(newServer);

        var options = new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true
        };

        // The whole document is rewritten in indented form, and only after every check above has
        // passed.
        File.WriteAllText(appSettingsPath, root.ToJsonString(options));
    }

    /// <summary>
    /// Removes a server by name from the Servers array.
    /// </summary>
    /// <param name="name">Name of the server to remove</param>
    /// <exception cref="InvalidOperationException">Server not found</exception>
    /// <exception cref="FileNotFoundException">appsettings.json not found</exception>
    public static void RemoveServer(string name)
    {
        // Unlike AddServer, this method treats a missing Agent or Servers section as an error
        // rather than creating it.
        var appSettingsPath = PathService.GetAppSettingsPath()
            ?? throw new FileNotFoundException("appsettings.json not found.");

        var json = File.ReadAllText(appSettingsPath);
        var options = new System.Text.Json.JsonDocumentOptions
        {
            CommentHandling = System.Text.Json.JsonCommentHandling.Skip
        };
        var root = JsonNode.Parse(json, null, options);

        var serversNode = root?["Agent"]?["Servers"]?.AsArray();
        if (serversNode is null)
        {
            throw new InvalidOperationException("No Servers array found in configuration.");
        }

        // The nullable index separates "not found" from a match at index 0.
        int? indexToRemove = null;

        // Only the first case-insensitive match is removed. AddServer's duplicate check keeps
        // names unique for entries added through it.
        for (int i = 0; i < serversNode.Count; i++)
        {
            if (string.Equals(serversNode[i]?["Name"]?.GetValue<string>(), name, StringComparison.OrdinalIgnoreCase))
            {
                indexToRemove = i;
                break;
            }
        }

        // Throws before writing, so a name that is not found leaves the file untouched.
        if (indexToRemove == null)
        {
            throw new InvalidOperationException($"Server '{name}' not found in configuration.");
        }

        serversNode.RemoveAt(indexToRemove.Value);

        var jsonOptions = new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true
        };

        // root cannot be null here, because a null root would have made serversNode null and
        // thrown above.
        File.WriteAllText(appSettingsPath, root!.ToJsonString(jsonOptions));
    }

    /// <summary>
    /// Enables or disables a server by name.
    /// </summary>
    /// <param name="name">Name of the server to enable/disable</param>
    /// <param name="enabled">True to enable, false to disable</param>
    /// <exception cref="InvalidOperationException">Server not found</exception>
    /// <exception cref="FileNotFoundException">appsettings.json not found</exception>
    public static void SetServerEnabled(string name, bool enabled)
    {
        var appSettingsPath = PathService.GetAppSettingsPath()
            ?? throw new FileNotFoundException("appsettings.json not found.");

        var json = File.ReadAllText(appSettingsPath);
        var options = new System.Text.Json.JsonDocumentOptions
        {
            CommentHandling = System.Text.Json.JsonCommentHandling.Skip
        };
        var root = JsonNode.Parse(json, null, options);

        var serversNode = root?["Agent"]?["Servers"]?.AsArray();
        if (serversNode is null)
        {
            throw new InvalidOperationException("No Servers array found in configuration.");
        }

        // Holds a reference into the parsed tree, so setting Enabled on it changes the document
        // that is written back.
        JsonNode? serverToModify = null;

        for (int i = 0; i < serversNode.Count; i++)
        {
            if (string.Equals(serversNode[i]?["Name"]?.GetValue<string>(), name, StringComparison.OrdinalIgnoreCase))
            {
                serverToModify = serversNode[i];
                break;
            }
        }

        if (serverToModify == null)
        {
            throw new InvalidOperationException($"Server '{name}' not found in configuration.");
        }

        // Overwrites Enabled, or adds it if missing. The file is rewritten even when the value
        // already equals the requested one.
        serverToModify["Enabled"] = enabled;

        var jsonOptions = new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true
        };

        File.WriteAllText(appSettingsPath, root!.ToJsonString(jsonOptions));
    }

    /// <summary>
    /// Validates a server name for file system safety.
    /// </summary>
    /// <param name="name">Server name to validate</param>
    /// <exception cref="ArgumentException">Name contains invalid file name characters</exception>
    private static void ValidateServerName(string name)
    {
        // Checks run in this order: blank, invalid file-name characters, "." or "..", path
        // separators, then length. For example, "a:b" fails on Windows at the invalid-character
        // check, while "primary" passes all five.
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Server name cannot be empty or whitespace.");
        }

        // The set returned by GetInvalidFileNameChars depends on the operating system. On Windows
        // it includes both slashes; on Unix-like systems it holds only the null character and '/'.
        // The separator check below is therefore what rejects a backslash there.
        var invalidChars = Path.GetInvalidFileNameChars();
        if (name.IndexOfAny(invalidChars) >= 0)
        {
            throw new ArgumentException($"Server name '{name}' contains invalid file name characters.");
        }

        if (name == "." || name == "..")
        {
            throw new ArgumentException("Server name cannot be '.' or '..'.");
        }

        // Additional safety: prevent path traversal attempts
        if (name.Contains('/') || name.Contains('\\'))
        {
            throw new ArgumentException($"Server name '{name}' cannot contain path separators.");
        }

        // Windows MAX_PATH protection: 50 char limit is well below 260 for total path
        if (name.Length > 50)
        {
            // Length counts UTF-16 characters: a 50-character name passes and a 51-character name
            // fails.
            throw new ArgumentException($"Server name '{name}' exceeds 50 characters (length: {name.Length}).");
        }
    }

    /// <summary>
    /// Sets a configuration value.
    /// </summary>
    public static void SetValue(string key, string value)
    {
        // The key check is exact-case and runs before the file is read. The error message lists
        // every accepted key in dictionary order.
        if (!ValidKeys.ContainsKey(key))
        {
            throw new ArgumentException($"Invalid configuration key: {key}. Valid keys are: {string.Join(", ", ValidKeys.Keys)}");
        }

        // Only a null path is checked here; a missing file surfaces as FileNotFoundException from
        // File.ReadAllText.
        var appSettingsPath = PathService.GetAppSettingsPath();
        if (appSettingsPath is null)
        {
            throw new FileNotFoundException("appsettings.json not found. Please ensure the agent is installed.");
        }

        var json = File.ReadAllText(appSettingsPath);
        var options = new System.Text.Json.JsonDocumentOptions
        {
            CommentHandling = System.Text.Json.JsonCommentHandling.Skip
        };
        var root = JsonNode.Parse(json, null, options);
        
        if (root is null)
        {
            throw new InvalidOperationException("Failed to parse appsettings.json");
        }

        // Ensure Agent section exists
        if (root["Agent"] is null)
        {
            root["Agent"] = new JsonObject();
        }

        // Determine if it's an int/bool based on the metadata map
        var type = ValidKeys[key].Type;
        // For an int key, "45" becomes the number 45, while "4.5" or "abc" throws
        // ArgumentException before anything is written. bool.TryParse ignores case and surrounding
        // whitespace, so " TRUE " becomes true. Ranges are not checked, so "-5" is stored for an
        // int key. String-typed values such as DataPath are stored verbatim.
        JsonNode valueNode = type switch
        {
            "int" => int.TryParse(value, out var i) ? (JsonNode)i : throw new ArgumentException($"Value must be an integer for {key}"),
            "bool" => bool.TryParse(value, out var b) ? (JsonNode)b : throw new ArgumentException($"Value must be true or false for {key}"),
            _ => (JsonNode)value
        };

        // Assigning replaces the existing value or adds the key at the end of Agent. Other Agent
        // properties, including Servers, are kept.
        root["Agent"]![key] = valueNode;

        var jsonOptions = new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true
        };

        File.WriteAllText(appSettingsPath, root.ToJsonString(jsonOptions));
    }

    /// <summary>
    /// Gets the appsettings.json path.
    /// </summary>
    public static string? GetAppSettingsPath() => PathService.GetAppSettingsPath();

    /// <summary>
    /// Valid Serilog log levels.
    /// </summary>
    public static readonly string[] ValidLogLevels = new[]
    {
        "Verbose",
        "Debug",
        "Information",
        "Warning",
        "Error",
        "Fatal"
    };

    /// <summary>
    /// Reads the logging configuration from appsettings.json.
    /// </summary>
    public static Dictionary<string, object?> ReadLoggingConfig()
    {
        // Returns Default under the key "Default" and each override under "Override:<namespace>".
        // For example, the default file gives "Override:Grpc" with the value "Warning".
        var result = new Dictionary<string, object?>();
        var appSettingsPath = PathService.GetAppSettingsPath();

        if (appSettingsPath is null || !File.Exists(appSettingsPath))
        {
            return result;
        }

        // The empty catch means that any failure, from an unreadable file to a non-string level,
        // ends reading and returns whatever entries were already added, which may be none.
        try
        {
            var json = File.ReadAllText(appSettingsPath);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (root.TryGetProperty("Serilog", out var serilog) &&
                serilog.TryGetProperty("MinimumLevel", out var minLevel))
            {
                if (minLevel.TryGetProperty("Default", out var defaultLevel))
                {
                    result["Default"] = defaultLevel.GetString();
                }

                if (minLevel.TryGetProperty("Override", out var overrides))
                {
                    foreach (var prop in overrides.EnumerateObject())
                    {
                        result[$"Override:{prop.Name}"] = prop.Value.GetString();
                    }
                }
            }
        }
        catch
        {
        }

        return result;
    }

    /// <summary>
    /// Sets the Serilog default log level.
    /// </summary>
    /// <param name="level">Log level: Verbose, Debug, Information, Warning, Error, Fatal</param>
    public static void SetLogLevel(string level)
    {
        // The level is accepted case-insensitively but written exactly as typed, so "debug" is
        // stored as "debug", not "Debug".
        if (!ValidLogLevels.Contains(level, StringComparer.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"Invalid log level: {level}. Valid levels: {string.Join(", ", ValidLogLevels)}");
        }

        var appSettingsPath = PathService.GetAppSettingsPath();
        if (appSettingsPath is null)
        {
            throw new FileNotFoundException("appsettings.json not found.");
        }

        var json = File.ReadAllText(appSettingsPath);
        var options = new System.Text.Json.JsonDocumentOptions
        {
            CommentHandling = System.Text.Json.JsonCommentHandling.Skip
        };
        var root = JsonNode.Parse(json, null, options);

        // MinimumLevel must already exist and is not created here, unlike the Override object in
        // SetLogLevelOverride.
        if (root?["Serilog"]?["MinimumLevel"] is null)
        {
            throw new InvalidOperationException("Serilog configuration not found in appsettings.json");
        }

        // Replaces or adds only Default; existing overrides are left as they are.
        root["Serilog"]!["MinimumLevel"]!["Default"] = level;

        var jsonOptions = new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true
        };

        File.WriteAllText(appSettingsPath, root.ToJsonString(jsonOptions));
    }

    /// <summary>
    /// Sets a namespace-specific log level override.
    /// </summary>
    /// <param name="namespaceName">Namespace to override (e.g., "Taltedex.Agent.Communication")</param>
    /// <param name="level">Log level</param>
    public static void SetLogLevelOverride(string namespaceName, string level)
    {
        // Uses the same level check as SetLogLevel. The namespace name itself is not validated and
        // is used verbatim as a property name.
        if (!ValidLogLevels.Contains(level, StringComparer.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"Invalid log level: {level}. Valid levels: {string.Join(", ", ValidLogLevels)}");
        }

        var appSettingsPath = PathService.GetAppSettingsPath();
        if (appSettingsPath is null)
        {
            throw new FileNotFoundException("appsettings.json not found.");
        }

        var json = File.ReadAllText(appSettingsPath);
        var options = new System.Text.Json.JsonDocumentOptions
        {
            CommentHandling = System.Text.Json.JsonCommentHandling.Skip
        };
        var root = JsonNode.Parse(json, null, options);

        if (root?["Serilog"]?["MinimumLevel"] is null)
        {
            throw new InvalidOperationException("Serilog configuration not found in appsettings.json");
        }

        // Creates the Override object on first use so the assignment below has a target.
        if (root["Serilog"]!["MinimumLevel"]!["Override"] is null)
        {
            root["Serilog"]!["MinimumLevel"]!["Override"] = new JsonObject();
        }

        // An existing override for the same namespace is replaced only when the name matches
        // case-sensitively; a different casing adds a separate property.
        root["Serilog"]!["MinimumLevel"]!["Override"]![namespaceName] = level;

        var jsonOptions = new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true
        };

        File.WriteAllText(appSettingsPath, root.ToJsonString(jsonOptions));
    }

    /// <summary>
    /// Removes a namespace-specific log level override.
    /// </summary>
    /// <param name="namespaceName">Namespace to remove override for</param>
    public static void RemoveLogLevelOverride(string namespaceName)
    {
        var appSettingsPath = PathService.GetAppSettingsPath();
        if (appSettingsPath is null)
        {
            throw new FileNotFoundException("appsettings.json not found.");
        }

        var json = File.ReadAllText(appSettingsPath);
        var options = new System.Text.Json.JsonDocumentOptions
        {
            CommentHandling = System.Text.Json.JsonCommentHandling.Skip
        };
        var root = JsonNode.Parse(json, null, options);

        // AsObject throws if Override is present but is not an object.
        var overrideObj = root?["Serilog"]?["MinimumLevel"]?["Override"]?.AsObject();
        // The lookup is case-sensitive. When the namespace or the section is absent, the method
        // returns without writing or throwing, so repeating a removal is harmless.
        if (overrideObj is not null && overrideObj.ContainsKey(namespaceName))
        {
            overrideObj.Remove(namespaceName);

            var jsonOptions = new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            };

            File.WriteAllText(appSettingsPath, root!.ToJsonString(jsonOptions));
        }
    }

    /// <summary>
    /// Returns the default appsettings.json content.
    /// </summary>
    public static string GetDefaultAppSettings()
    {
        // The raw string literal strips indentation up to the closing quotes, so the text starts
        // with "{" at column zero. The doubled backslashes in the log path are JSON escapes that
        // read back as single backslashes. The Agent block repeats the numeric and boolean
        // defaults listed in ValidKeys, and its single server entry starts enabled.
        return """
            {
              "Serilog": {
                "Using": [
                  "Serilog.Sinks.Console",
                  "Serilog.Sinks.File",
                  "Serilog.Sinks.EventLog",
                  "Serilog.Sinks.Async"
                ],
                "MinimumLevel": {
                  "Default": "Information",
                  "Override": {
                    "Taltedex.Agent": "Debug",
                    "Grpc": "Warning",
                    "Microsoft": "Warning"
                  }
                },
                "WriteTo": [
                  {
                    "Name": "Console",
                    "Args": {
                      "outputTemplate": "[{Timestamp:HH:mm:ss} {Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}"
                    }
                  },
                  {
                    "Name": "Async",
                    "Args": {
                      "configure": [
                        {
                          "Name": "File",
                          "Args": {
                            "path": "C:\\ProgramData\\Taltedex\\Logs\\taltedex-.log",
                            "rollingInterval": "Day",
                            "retainedFileCountLimit": 30,
                            "outputTemplate": "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}"
                          }
                        }
                      ]
                    }
                  },
                  {
                    "Name": "Async",
                    "Args": {
                      "configure": [
                        {
                          "Name": "EventLog",
                          "Args": {
                            "source": "Taltedex.Agent",
                            "logName": "Application",
                            "restrictedToMinimumLevel": "Information"
                          }
                        }
                      ]
                    }
                  }
                ],
                "Enrich": ["FromLogContext", "WithMachineName"]
              },
              "Agent": {
                "Servers": [
                  {
                    "Name": "primary",
                    "Url": "https://localhost:8444",
                    "RegistrationToken": "",
                    "Enabled": true
                  }
                ],
                "HeartbeatIntervalSeconds": 30,
                "StatusUpdateIntervalSeconds": 60,
                "DataPath": "",
                "ValidateServerCertificate": true,
                "CertificateRenewalDays": 7,
                "ConnectionTimeoutSeconds": 30,
                "ReconnectDelaySeconds": 10,
                "MaxReconnectAttempts": 0
              }
            }
            """;
    }
}
