namespace Taltedex.Agent.Configuration;

/// <summary>
/// Validates and filters server configuration entries.
/// </summary>
public class ServerConfigValidator
{
	private readonly ILogger<ServerConfigValidator> _logger;

	public ServerConfigValidator(ILogger<ServerConfigValidator> logger)
	{
		_logger = logger;
	}

	/// <summary>
	/// Validates server entries and returns only the valid, enabled ones.
	/// Invalid entries are logged as warnings and skipped.
	/// </summary>
	public List<ServerEntry> ValidateAndFilter(List<ServerEntry> servers, string configFilePath)
	{
		// Null and empty input both yield an empty list, never null.
		if (servers == null || servers.Count == 0)
		{
			_logger.LogCritical(
				"No servers configured! Add at least one server to the 'Agent:Servers' array in {ConfigFilePath}",
				configFilePath);
			return new List<ServerEntry>();
		}

		var validServers = new List<ServerEntry>();
		// Case-insensitive, so "Prod" and "prod" collide. The name is recorded before the URL and
		// Enabled checks, so a first entry skipped for those still blocks later entries with that
		// name.
		var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// On Unix this set holds only '/' and the null character, which is why backslashes are
		// checked separately below.
		var invalidFileNameChars = Path.GetInvalidFileNameChars();

		for (var i = 0; i < servers.Count; i++)
		{
			var server = servers[i];
			// One-based position, used only in log messages.
			var index = i + 1;

			// Validate name exists
			if (string.IsNullOrWhiteSpace(server.Name))
			{
				_logger.LogWarning(
					"Server entry #{Index}: Name is missing or empty, skipping",
					index);
				continue;
			}

			// Validate name has no invalid filename characters
			if (server.Name.IndexOfAny(invalidFileNameChars) >= 0)
			{
				_logger.LogWarning(
					"Server '{Name}' (entry #{Index}): Name contains invalid file name characters, skipping",
					server.Name, index);
				continue;
			}

			// Validate name is not a reserved name
			if (server.Name == "." || server.Name == "..")
			{
				_logger.LogWarning(
					"Server '{Name}' (entry #{Index}): Name cannot be '.' or '..', skipping",
					server.Name, index);
				continue;
			}

			// Validate name has no path separators (extra safety)
			if (server.Name.Contains('/') || server.Name.Contains('\\'))
			{
				_logger.LogWarning(
					"Server '{Name}' (entry #{Index}): Name contains path separators, skipping",
					server.Name, index);
				continue;
			}

			// Validate name max length
			if (server.Name.Length > 50)
			{
				_logger.LogWarning(
					"Server '{Name}' (entry #{Index}): Name exceeds 50 characters ({Length}), skipping",
					server.Name, index, server.Name.Length);
				continue;
			}

			// Validate uniqueness (case-insensitive)
			if (!seenNames.Add(server.Name))
			{
				_logger.LogWarning(
					"Server '{Name}' (entry #{Index}): Duplicate name (first entry wins), skipping",
					server.Name, index);
				continue;
			}

			// Validate URL exists and is absolute
			if (string.IsNullOrWhiteSpace(server.Url) || !Uri.TryCreate(server.Url, UriKind.Absolute, out _))
			{
				_logger.LogWarning(
					"Server '{Name}' (entry #{Index}): URL is missing or invalid, skipping",
					server.Name, index);
				continue;
			}

			// Check enabled flag
			if (!server.Enabled)
			{
				_logger.LogInformation(
					"Server '{Name}' is disabled, skipping",
					server.Name);
				continue;
			}

			// Only the first failing check is logged for an entry.
			validServers.Add(server);
		}

		if (validServers.Count == 0)
		{
			_logger.LogCritical(
				"No valid enabled servers found after validation! Check the 'Agent:Servers' array in {ConfigFilePath}",
				configFilePath);
		}
		else
		{
			// TotalCount counts every configured entry, skipped ones included, for example 3 valid
			// of 5.
			_logger.LogInformation(
				"Server configuration validated: {ValidCount} valid of {TotalCount} configured",
				validServers.Count, servers.Count);
		}

		return validServers;
	}
}
