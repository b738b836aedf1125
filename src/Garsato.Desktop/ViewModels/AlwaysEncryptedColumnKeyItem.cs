using global::System;
using global::System.Collections.Generic;

namespace Garsato.Desktop.ViewModels
{
    /// <summary>One column encryption key as shown the AE key table</summary>
    public sealed record AlwaysEncryptedColumnKeyItem(
        string Name,
        IReadOnlyList<string> Columns);
}
