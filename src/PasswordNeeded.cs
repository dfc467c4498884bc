namespace DiskSnap;

/// <summary>Ein Image oder Volume braucht ein (anderes) Passwort; der Server antwortet mit 401 und needsPassword.</summary>
internal sealed class PasswordNeeded : Exception
{
    public PasswordNeeded(string message) : base(message) { }
}
