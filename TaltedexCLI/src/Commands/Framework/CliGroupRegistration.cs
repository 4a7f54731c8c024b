using System.Reflection;
using Spectre.Console;
using Spectre.Console.Cli;

namespace TaltedexCLI.Commands.Framework;

/// <summary>
/// Turns a [CliGroup] class into a Spectre branch of <see cref="CliMethodCommand"/>s.
/// </summary>
public static class CliGroupRegistration
{
    /// <summary>
    /// Adds the branch that <typeparamref name="TGroup"/>'s [CliGroup] names, first with the command
    /// classes <paramref name="addCommandClasses"/> adds, then with every [CliCommand] method whose
    /// name is not in <paramref name="namesServedByClasses"/>.
    /// </summary>
    public static void AddCliGroup<TGroup>(this IConfigurator config,
        Action<IConfigurator<CommandSettings>> addCommandClasses, params string[] namesServedByClasses)
    {
        var group = typeof(TGroup).GetCustomAttribute<CliGroupAttribute>()
            ?? throw new InvalidOperationException($"{typeof(TGroup).Name} has no [CliGroup] attribute.");

        config.AddBranch(group.Name, branch =>
        {
            if (group.Description is not null)
            {
                branch.SetDescription(group.Description);
            }

            addCommandClasses(branch);

            foreach (var method in typeof(TGroup).GetMethods())
            {
                var command = method.GetCustomAttribute<CliCommandAttribute>();
                if (command is null || namesServedByClasses.Contains(command.Name))
                {
                    continue;
                }

                // The arguments have no settings properties to describe them, so --help shows them
                // as lines of the command's description.
                var lines = method.GetCustomAttributes<CliArgumentAttribute>()
                    .OrderBy(a => a.Index)
                    .Select(a => $"  <{a.Name}>  {a.Description}")
                    .Prepend(command.Description);
                branch.AddCommand<CliMethodCommand>(command.Name)
                    .WithDescription(Markup.Escape(string.Join('\n', lines)))
                    .WithData(method);
            }
        });
    }
}
