using global::System;

namespace Garsato.Desktop.ViewModels
{
    /// <summary>One tile in the workflow map across the top of the window</summary>
    public sealed record TableMapItem(
        string Name,
        TableMapState State,
        int AlwaysEncryptedCount = 0)
    {
        /// <summary>True when the table has Always Encrypted column(s)</summary>
        public bool HasAlwaysEncrypted => AlwaysEncryptedCount > 0;

        /// <summary>AE hover tip</summary>
        public string Tip => HasAlwaysEncrypted
            ? $"{Name} · {AlwaysEncryptedCount} Always Encrypted column(s)"
            : Name;

        /// <summary>True when marked done</summary>
        public bool IsDone => State == TableMapState.Done;

        /// <summary>True when personal</summary>
        public bool IsPersonal => State == TableMapState.Personal;
    }
}
