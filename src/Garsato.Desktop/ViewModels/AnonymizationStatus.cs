namespace Garsato.Desktop.ViewModels;

/// <summary>Whether a database has been anonymized and the output verified — from its audit record.</summary>
public enum AnonymizationStatus
{
    /// <summary>No record of anonymization.</summary>
    NotAnonymized,

    /// <summary>Anonymized; the output verified clean against its review document.</summary>
    Verified,

    /// <summary>Anonymized; not yet verified against a review document.</summary>
    Anonymized,

    /// <summary>The verification found residual personal data — needs attention.</summary>
    Attention,
}
