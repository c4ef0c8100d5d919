using System;

namespace EtsReference.Format;

/// <summary>
/// The project password, held until it is cleared.  Its text form is
/// <see cref="Redacted"/>, so formatting it never shows the value.
/// </summary>
[Serializable]
public sealed class ProjectPassword
{
    public const string Redacted = "<redacted>";

    /// <summary>
    /// Null marks the cleared state; Reveal and IsCleared both rely on it.
    /// </summary>
    private string? _value;

    public ProjectPassword(string value)
    {
        // An empty password is refused here, so a cleared instance and one holding an empty value
        // can never be confused.
        if (string.IsNullOrEmpty(value)) throw new ArgumentException("the project password must not be empty", nameof(value));
        _value = value;
    }

    public bool IsCleared => _value is null;

    /// <summary>
    /// Throws after Clear, so a use after release fails loudly instead of passing an empty value
    /// on.
    /// </summary>
    public string Reveal() => _value ?? throw new InvalidOperationException("the project password was already released");

    public void Clear()
    {
        _value = null;
    }

    public override string ToString() => Redacted;
}
