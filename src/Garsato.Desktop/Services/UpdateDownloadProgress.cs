/*
 * Progress of an update download: its version and percent done.
 */
namespace Garsato.Desktop.Services;

public sealed record UpdateDownloadProgress(string Version, int Percent);
