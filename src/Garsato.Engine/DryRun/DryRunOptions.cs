namespace Garsato.Engine.DryRun;

/// <summary>Knobs for a dry run; large databases must not pull in full populations.</summary>
/// <param name="SampleSize">Rows examined per anonymization step.</param>
/// <param name="PersonPreviewCount">Fake persons listed per person set in the preview.</param>
/// <param name="TextScanRows">Rows the sensitive-terms detector scans per free-text column to pick
/// its contexts; the rest of the preview still uses <see cref="SampleSize"/>.</param>
public sealed record DryRunOptions(
    int SampleSize = 10,
    int PersonPreviewCount = 5,
    int TextScanRows = 10000);
