/*
 * Reports a rule as changed whenever its Type is not its type's default value.
 */
using Garsato.Core.Profiles;

namespace Garsato.Desktop.ViewModels;

internal static class RuleDefinitionExtensions
{
    public static bool IsChangedRule(this RuleDefinition rule) => rule.Type != default;
}
