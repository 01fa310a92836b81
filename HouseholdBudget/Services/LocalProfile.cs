namespace HouseholdBudget.Services;

/// <summary>
/// One sign-in profile as stored in local-profiles.json. The hashes come from LocalProfiles'
/// password hasher; the recovery hash stays empty until a code is issued.
/// </summary>
public sealed class LocalProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Username { get; set; } = "";
    public string Name { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string RecoveryHash { get; set; } = "";
    public bool ExistingData { get; set; }
}
