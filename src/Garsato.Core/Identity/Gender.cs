namespace Garsato.Core.Identity;

/// <summary>A person's gender as far as it is known.</summary>
public enum Gender
{
    Unknown,
    Male,
    Female,
}
