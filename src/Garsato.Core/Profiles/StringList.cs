/*
 * An ordered string list that is equal to another by content, so records holding it, such as
 * RuleDefinition, compare by value.
 */
namespace Garsato.Core.Profiles;

public sealed class StringList : System.Collections.ObjectModel.Collection<string>,
    System.IEquatable<StringList>
{
    public StringList()
    {
    }

    /// <summary>A list holding a copy of <paramref name="values"/>, in order.</summary>
    public StringList(IEnumerable<string> values) : base([.. values])
    {
    }

    /// <summary>
    /// Compares element by element, in order and ordinally, which makes it case-sensitive.
    /// </summary>
    public bool Equals(StringList? other) =>
        other is not null && (ReferenceEquals(this, other) || this.SequenceEqual(other, System.StringComparer.Ordinal));

    public override bool Equals(object? obj) => Equals(obj as StringList);

    /// <summary>
    /// Uses the same ordinal comparer as Equals, so equal lists get equal hashes and order affects
    /// the result.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new System.HashCode();
        foreach (var value in this) hash.Add(value, System.StringComparer.Ordinal);
        return hash.ToHashCode();
    }
}
