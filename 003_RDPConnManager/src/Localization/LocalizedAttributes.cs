using System.ComponentModel;

namespace RDPConnManager.Localization;

/// <summary>A <see cref="DescriptionAttribute"/> whose text is looked up by key in the active language.</summary>
[AttributeUsage(AttributeTargets.All)]
public sealed class LocalizedDescriptionAttribute(string key) : DescriptionAttribute(key)
{
    public override string Description => L.T(DescriptionValue);
}

/// <summary>A <see cref="DisplayNameAttribute"/> whose text is looked up by key in the active language.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event)]
public sealed class LocalizedDisplayNameAttribute(string key) : DisplayNameAttribute(key)
{
    public override string DisplayName => L.T(DisplayNameValue);
}

/// <summary>A <see cref="CategoryAttribute"/> whose name is looked up by key in the active language.</summary>
[AttributeUsage(AttributeTargets.All)]
public sealed class LocalizedCategoryAttribute(string key) : CategoryAttribute(key)
{
    protected override string GetLocalizedString(string value) => L.T(value);
}
