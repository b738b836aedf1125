namespace Garsato.Desktop.ViewModels;

/// <summary>One labelled line of an information page.</summary>
public sealed record NodeInfoLine(string Label, string Value);
