/*
 * One sample value before and after masking, shown with NULL and an allowlisted note.
 */
namespace Garsato.Desktop.Services;

public sealed record PreviewValue(string? Before, string? After, bool Allowlisted)
{
    public string BeforeText => Before ?? "NULL";
    public string AfterText => (After ?? "NULL") + (Allowlisted ? "  (allowlisted)" : "");
}
