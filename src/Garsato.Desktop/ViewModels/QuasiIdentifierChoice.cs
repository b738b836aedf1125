/*
 * Pairs a nullable boolean with its display text for selection lists.
 */
namespace Garsato.Desktop.ViewModels;

public sealed record QuasiIdentifierChoice(bool? Value, string Text)
{
  /// <summary>
  /// Controls that render items through ToString show Text, not the record.
  /// </summary>
  public override string ToString() => Text;
}
