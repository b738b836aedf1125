/*
 * Sample values of one column before and after masking, plus an error text.
 */
namespace Garsato.Desktop.Services;

public sealed record PreviewColumn(string Title, string Error, IReadOnlyList<PreviewValue> Values);
