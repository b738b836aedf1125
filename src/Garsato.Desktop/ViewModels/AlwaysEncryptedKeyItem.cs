/*
 * Turns one column master key from the schema report into a flat record for display. The key store
 * and path are checked once. That result gives both a status text and a reachable flag. Each
 * column encryption key's columns are then flattened into display strings, and missing names get
 * placeholder text.
 */
using global::System;
using global::System.Collections.Generic;
using global::System.Linq;
using global::Garsato.Core.Schema;
using global::Garsato.Desktop.Services;

namespace Garsato.Desktop.ViewModels
{
    /// <summary>One column master key as shown in AE key table</summary>
    public sealed record AlwaysEncryptedKeyItem(
        string Name,
        string Location,
        string Status,
        bool IsReachable,
        IReadOnlyList<AlwaysEncryptedColumnKeyItem> ColumnKeys)
    {
        /// <summary>Builds a view item from schema report, only for the display</summary>
        public static AlwaysEncryptedKeyItem From(AlwaysEncryptedMasterKey key)
        {
            var reach = AlwaysEncryptedKeyCheck.Check(key.KeyStore, key.KeyPath);
            var name = key.Name ?? "(unknown master key)";
            var location = $"{key.KeyStore} · {key.KeyPath}";
            var status = AlwaysEncryptedKeyCheck.Describe(reach);
            // Only Found counts as reachable; every other reachability result gives false.
            var ok = reach == KeyReachability.Found;

            var ceks = new List<AlwaysEncryptedColumnKeyItem>();
            foreach (var cek in key.ColumnKeys)
            {
                var cekName = cek.Name ?? "(unknown column key)";
                var columns = new List<string>();
                foreach (var column in cek.Columns)
                    columns.Add($"{column.Table}.{column.Column} · {column.EncryptionType}");
                ceks.Add(new AlwaysEncryptedColumnKeyItem(cekName, columns));
            }

            return new AlwaysEncryptedKeyItem(name, location, status, ok, ceks);
        }
    }
}
