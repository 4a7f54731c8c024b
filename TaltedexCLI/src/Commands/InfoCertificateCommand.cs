/*
 * Reports the certificates the CLI can find: the legacy agent certificate, the CA certificate, and
 * one certificate per configured server, looked up by server name. Every lookup runs before any
 * output, so the JSON and the tables show the same set of results. With --json the results are
 * serialized together and the command returns 0 with no further checks. Otherwise each certificate
 * that was found gets its own two-column table, and each server without one gets a short note.
 * Exit code 1 means neither an agent certificate nor any server certificate was found.
 */
using System.ComponentModel;
using System.Text.Json;
using TaltedexCLI.Services;
using Spectre.Console;
using Spectre.Console.Cli;

namespace TaltedexCLI.Commands;

public class InfoCertificateCommand : Command<InfoCertificateCommand.Settings>
{
    public class Settings : CommandSettings
    {
        [CommandOption("--json")]
        [Description("Output as JSON")]
        public bool Json { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        var agentCert = CertificateService.GetCertificateInfo();
        var caCert = CertificateService.GetCaCertificateInfo();

        var servers = ConfigService.ReadServers();
        // Each configured server is paired with its certificate lookup. A server with no
        // certificate keeps a null CertInfo instead of being dropped, so the text output can still
        // list it.
        var serverCerts = servers.Select(s => new
        {
            s.Name,
            s.Url,
            s.Enabled,
            CertInfo = CertificateService.GetServerCertificateInfo(s.Name)
        }).ToList();

        if (settings.Json)
        {
            // Anonymous types serialize with their property names, so the document has Agent, CA
            // and Servers keys, and a missing certificate appears as a JSON null.
            var json = JsonSerializer.Serialize(new
            {
                Agent = agentCert,
                CA = caCert,
                Servers = serverCerts.Select(s => new { s.Name, s.Url, s.Enabled, s.CertInfo })
            }, new JsonSerializerOptions { WriteIndented = true });
            // Writing to the profile's underlying writer sends the JSON as plain text and bypasses
            // Spectre's markup rendering.
            AnsiConsole.Profile.Out.Writer.WriteLine(json);
            // JSON mode returns success even when every lookup came back null; only the table mode
            // reports missing certificates with exit code 1.
            return 0;
        }

        // Legacy agent certificate
        if (agentCert != null)
        {
            AnsiConsole.MarkupLine("[bold]Agent Certificate[/] [dim](legacy)[/]");
            AnsiConsole.WriteLine();

            var table = new Table()
                .Border(TableBorder.Rounded)
                .AddColumn("Property")
                .AddColumn("Value");

            // Subject and issuer are escaped because distinguished names may contain square
            // brackets, which Spectre would otherwise read as markup.
            table.AddRow("Subject", Markup.Escape(agentCert.Subject));
            table.AddRow("Issuer", Markup.Escape(agentCert.Issuer));
            table.AddRow("Thumbprint", $"[cyan]{agentCert.Thumbprint}[/]");
            table.AddRow("Serial Number", agentCert.SerialNumber);
            table.AddRow("Signature Algorithm", agentCert.SignatureAlgorithm);
            table.AddRow("Valid From", agentCert.NotBefore.ToString("yyyy/MM/dd HH:mm:ss"));
            table.AddRow("Valid Until", agentCert.NotAfter.ToString("yyyy/MM/dd HH:mm:ss"));
            // The expired check takes priority over the day count, and fewer than 7 days is shown
            // in yellow. For example, 3 days shows a yellow 3 and 30 days a green 30.
            table.AddRow("Days Until Expiry", 
                agentCert.IsExpired 
                    ? "[red]EXPIRED[/]" 
                    : agentCert.DaysUntilExpiry < 7 
                        ? $"[yellow]{agentCert.DaysUntilExpiry}[/]" 
                        : $"[green]{agentCert.DaysUntilExpiry}[/]");
            table.AddRow("Has Private Key", agentCert.HasPrivateKey ? "[green]Yes[/]" : "[red]No[/]");
            table.AddRow("File Path", Markup.Escape(CertificateService.GetCertificatePath()));

            AnsiConsole.Write(table);
        }

        // CA certificate
        if (caCert != null)
        {
            // This blank line separates the CA table from the agent table, but it is printed even
            // when no agent table came before it.
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[bold]CA Certificate[/]");

            var caTable = new Table()
                .Border(TableBorder.Rounded)
                .AddColumn("Property")
                .AddColumn("Value");

            caTable.AddRow("Subject", Markup.Escape(caCert.Subject));
            caTable.AddRow("Thumbprint", $"[cyan]{caCert.Thumbprint}[/]");
            caTable.AddRow("Valid Until", caCert.NotAfter.ToString("yyyy/MM/dd HH:mm:ss"));
            caTable.AddRow("File Path", Markup.Escape(CertificateService.GetCaCertificatePath()));

            AnsiConsole.Write(caTable);
        }

        // Per-server certificates
        if (serverCerts.Count > 0)
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[bold]Server Certificates[/]");

            foreach (var server in serverCerts)
            {
                AnsiConsole.WriteLine();
                // Disabled servers are still listed, with a dim tag, so their certificates stay
                // visible.
                var enabledStr = server.Enabled ? "" : " [dim](disabled)[/]";
                AnsiConsole.MarkupLine(
                    $"[bold]{Markup.Escape(server.Name)}[/]{enabledStr} — [dim]{Markup.Escape(server.Url)}[/]");

                // A server with no certificate gets a one-line note instead of a table, and the
                // loop moves on to the next server.
                if (server.CertInfo == null)
                {
                    AnsiConsole.MarkupLine("[dim]  No certificate found (not registered yet)[/]");
                    continue;
                }

                var table = new Table()
                    .Border(TableBorder.Rounded)
                    .AddColumn("Property")
                    .AddColumn("Value");

                table.AddRow("Subject", Markup.Escape(server.CertInfo.Subject));
                table.AddRow("Issuer", Markup.Escape(server.CertInfo.Issuer));
                table.AddRow("Thumbprint", $"[cyan]{server.CertInfo.Thumbprint}[/]");
                table.AddRow("Valid From", server.CertInfo.NotBefore.ToString("yyyy/MM/dd HH:mm:ss"));
                table.AddRow("Valid Until", server.CertInfo.NotAfter.ToString("yyyy/MM/dd HH:mm:ss"));
                // Uses the same colour thresholds as the agent table: expired is red, under 7 days
                // yellow, otherwise green.
                table.AddRow("Days Until Expiry",
                    server.CertInfo.IsExpired
                        ? "[red]EXPIRED[/]"
                        : server.CertInfo.DaysUntilExpiry < 7
                            ? $"[yellow]{server.CertInfo.DaysUntilExpiry}[/]"
                            : $"[green]{server.CertInfo.DaysUntilExpiry}[/]");
                table.AddRow("Has Private Key", server.CertInfo.HasPrivateKey ? "[green]Yes[/]" : "[red]No[/]");

                AnsiConsole.Write(table);
            }
        }

        // Show message if nothing found at all
        if (agentCert == null && serverCerts.All(s => s.CertInfo == null))
        {
            // Reached when there is no agent certificate and no server certificate. The CA
            // certificate is not counted, so a CA on its own still gives exit code 1. With no
            // servers configured, All returns true and the agent certificate alone decides.
            AnsiConsole.MarkupLine("[yellow]No certificates found.[/]");
            AnsiConsole.MarkupLine($"[dim]Expected at: {Markup.Escape(CertificateService.GetCertificatePath())}[/]");
            return 1;
        }

        // Success means at least one agent or server certificate was shown.
        return 0;
    }
}
