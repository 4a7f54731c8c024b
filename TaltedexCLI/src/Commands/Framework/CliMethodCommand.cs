using System.ComponentModel;
using System.Reflection;
using Spectre.Console;
using Spectre.Console.Cli;

namespace TaltedexCLI.Commands.Framework;

/// <summary>
/// Runs the [CliCommand] method that <see cref="CliGroupRegistration"/> passed as the command's data.
/// </summary>
public sealed class CliMethodCommand : AsyncCommand<CliMethodCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "[ARGUMENTS]")]
        [Description("The arguments the description lists, in that order")]
        public string[] Arguments { get; set; } = [];
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        var method = (MethodInfo)context.Data!;
        // Spectre takes a word such as "--remove" for an unknown option, while the methods read it
        // as a positional value, so it is put back after the plain arguments.
        var given = settings.Arguments
            .Concat(context.Remaining.Parsed.SelectMany(option => option.Prepend(option.Key)).OfType<string>())
            .ToList();
        var parameters = method.GetParameters();
        if (given.Count > parameters.Length)
        {
            AnsiConsole.MarkupLine($"[red]Error:[/] Too many arguments: {Markup.Escape(string.Join(' ', given.Skip(parameters.Length)))}");
            return 1;
        }

        // A missing argument arrives as null, so the method's own "is required" message shows.
        var values = parameters.Select((_, i) => (object?)given.ElementAtOrDefault(i)).ToArray();
        var group = Activator.CreateInstance(method.DeclaringType!);
        return await (Task<int>)method.Invoke(group, values)!;
    }
}
