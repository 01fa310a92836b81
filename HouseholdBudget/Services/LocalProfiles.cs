/*
 * Keeps local sign-in profiles in a JSON file and hashes their passwords and recovery codes with
 * the ASP.NET Identity password hasher. Sign-in sessions live only in memory. Each change to the
 * profile list runs under one lock as Read, modify, then Write. SignIn issues a random token
 * carried as a claim, and Valid, Require and ProfileSession check that token against the in-memory
 * table, so a new instance starts with no sessions. Failed sign-ins and recovery attempts are
 * counted per username. Two static runners check profile isolation, authentication, recovery and
 * manual transaction direction, returning 0 on success and 1 on failure.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using HouseholdBudget.Domain;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
namespace HouseholdBudget.Services;

public sealed class LocalProfiles
{
    /// <summary>
    /// Path of local-profiles.json inside the data directory; every Read and Write goes through
    /// this one file.
    /// </summary>
    readonly string file;
    public string Root { get; }
    public string DataDirectory { get; }
    /// <summary>
    /// Guards the profile file and the failures dictionary. C# locks are reentrant, which
    /// GenerateRecovery and ChangePassword rely on, since they call Authenticate while already
    /// holding this lock.
    /// </summary>
    readonly object gate = new();
    /// <summary>
    /// One hasher serves both passwords and recovery codes, so both get salted hashes; two profiles
    /// with the same password store different hashes, as the tests check.
    /// </summary>
    readonly PasswordHasher<LocalProfile> hasher = new(Options.Create(new PasswordHasherOptions { IterationCount = 210000 }));
    /// <summary>
    /// Maps a session token to its profile id and an absolute expiry. Because it is held in memory,
    /// tokens issued by another instance are never found here.
    /// </summary>
    readonly ConcurrentDictionary<string, (string Profile, DateTimeOffset Expires)> sessions = new();
    /// <summary>
    /// Keyed by the username for sign-in attempts and by "recovery:" plus the username for reset
    /// attempts; holds the failure count and the end of its one-minute window. A plain Dictionary,
    /// so it is only touched inside the gate lock.
    /// </summary>
    readonly Dictionary<string, (int Count, DateTimeOffset Until)> failures = new();

    public LocalProfiles(string root, string dataDirectory)
    {
        Root = root;
        DataDirectory = dataDirectory;
        // Creates the data directory so that a later Write has somewhere to put its files; the
        // profile file itself is created only by the first Write.
        Directory.CreateDirectory(dataDirectory);
        file = Path.Combine(dataDirectory, "local-profiles.json");
    }

    /// <summary>
    /// A missing file means no profiles, which makes NeedsSetup true. A file holding JSON null
    /// throws instead of counting as empty, so unreadable settings do not reopen first-run setup.
    /// </summary>
    List<LocalProfile> Read() => File.Exists(file)
        ? JsonSerializer.Deserialize<List<LocalProfile>>(File.ReadAllText(file)) ?? throw new InvalidOperationException("Profile settings are unreadable.")
        : [];

    void Write(List<LocalProfile> profiles)
    {
        // Writes a temporary file and then moves it over the real one with overwrite, so the
        // profile file is replaced whole rather than left partly written.
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(profiles));
        File.Move(file + ".tmp", file, true);
    }

    public IReadOnlyList<(string Username, string Name)> Choices()
    {
        lock (gate)
            return Read().OrderBy(p => p.Name).Select(p => (p.Username, p.Name)).ToList();
    }

    public bool NeedsSetup { get { lock (gate) return Read().Count == 0; } }

    /// <summary>
    /// The first flag says whether the caller is doing first-run setup. Input is checked before the
    /// lock is taken; all file work happens under it.
    /// </summary>
    public LocalProfile Create(string username, string name, string password, string confirmation, bool first)
    {
        // Normalising here makes "PERSONAL" and "personal" the same username, which the duplicate
        // check and the tests depend on.
        username = username.Trim().ToLowerInvariant();
        name = name.Trim();
        // For example " Jo.Smith " becomes "jo.smith" and passes, while "jo smith" fails because a
        // space is not allowed.
        if (username.Length is < 1 or > 40 || !username.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
            throw new InvalidOperationException("Use 1–40 letters, numbers, dots, dashes, or underscores for the username.");
        if (name.Length is < 1 or > 60) throw new InvalidOperationException("Enter a profile name of 1–60 characters.");
        if (password.Length is < 12 or > 128) throw new InvalidOperationException("Use a password of 12–128 characters.");
        if (password != confirmation) throw new InvalidOperationException("The passwords do not match.");
        lock (gate)
        {
            var profiles = Read();
            // Rejects a setup request when profiles already exist, and a normal create when none
            // exist yet, so two pages racing through setup cannot both succeed.
            if (first != (profiles.Count == 0)) throw new InvalidOperationException("Setup changed. Reload the sign-in page.");
            if (profiles.Any(p => p.Username == username)) throw new InvalidOperationException("That username is already in use.");
            // The first profile is always named "Personal" and takes over the existing root and
            // data directory; the name argument is used only for later profiles.
            var profile = new LocalProfile { Username = username, Name = first ? "Personal" : name, ExistingData = first };
            profile.PasswordHash = hasher.HashPassword(profile, password);
            // Later profiles get their own store, seeded with one member named after the profile.
            // This happens before the list is saved, so a failure here adds no profile.
            if (!first)
                new BudgetStore(ProfileRoot(profile), ProfileData(profile)).Update(s => s.Members = [new BudgetMember { Name = name }]);
            profiles.Add(profile);
            Write(profiles);
            return profile;
        }
    }

    /// <summary>
    /// Returns null for every failure (unknown user, wrong password, locked out, overlong input),
    /// so callers cannot tell these cases apart.
    /// </summary>
    public LocalProfile? Authenticate(string username, string password)
    {
        username = username.Trim().ToLowerInvariant();
        if (username.Length > 40 || password.Length > 128) return null;
        lock (gate)
        {
            // Lockout trace: five wrong passwords within a minute of each other give Count 5, and
            // each one resets Until to now plus one minute. A sixth attempt before then returns
            // null without hashing. After Until passes, the next failure restarts the count at 1.
            if (failures.TryGetValue(username, out var miss) && miss.Count >= 5 && miss.Until > DateTimeOffset.UtcNow) return null;
            var profiles = Read();
            var profile = profiles.FirstOrDefault(p => p.Username == username);
            // An unknown username is treated as a failed check, so it is counted and locked out
            // the same way as a real one.
            var verified = profile is null ? PasswordVerificationResult.Failed : hasher.VerifyHashedPassword(profile, profile.PasswordHash, password);
            if (verified == PasswordVerificationResult.Failed)
            {
                // When no entry existed, miss is the default value, whose Until lies in the past,
                // so the count starts at 1.
                failures[username] = (miss.Until > DateTimeOffset.UtcNow ? miss.Count + 1 : 1, DateTimeOffset.UtcNow.AddMinutes(1));
                return null;
            }
            failures.Remove(username);
            // The hasher can accept a password but ask for a new hash. In that case the password
            // is re-hashed with the current settings and saved.
            if (verified == PasswordVerificationResult.SuccessRehashNeeded)
            {
                profile!.PasswordHash = hasher.HashPassword(profile, password);
                Write(profiles);
            }
            return profile;
        }
    }

    /// <summary>
    /// Does not check credentials; callers pass a profile that Authenticate returned. 32 random
    /// bytes become a 64-character hex token that expires eight hours after sign-in.
    /// </summary>
    public ClaimsPrincipal SignIn(LocalProfile profile)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        sessions[token] = (profile.Id, DateTimeOffset.UtcNow.AddHours(8));
        // Giving the identity an authentication type makes IsAuthenticated true, which Valid
        // requires.
        return new(new ClaimsIdentity([
            new(ClaimTypes.NameIdentifier, profile.Id),
            new(ClaimTypes.Name, profile.Name),
            new("local_session", token)
        ], "LocalProfile"));
    }

    /// <summary>
    /// The same length and match rules as Create, checked before any lock is taken.
    /// </summary>
    static void ValidatePassword(string password, string confirmation)
    {
        if (password.Length is < 12 or > 128) throw new InvalidOperationException("Use a password of 12–128 characters.");
        if (password != confirmation) throw new InvalidOperationException("The passwords do not match.");
    }

    /// <summary>
    /// Stores only the hash of the new code, so any earlier code stops working. The caller must
    /// call Write. The returned text is the 64 uppercase hex digits split into eight groups of
    /// eight joined by dashes.
    /// </summary>
    string ReplaceRecovery(LocalProfile profile)
    {
        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        profile.RecoveryHash = hasher.HashPassword(profile, code);
        return string.Join("-", Enumerable.Range(0, 8).Select(i => code.Substring(i * 8, 8)));
    }

    /// <summary>
    /// Needs both a valid session and the current password. Wrong passwords count toward the
    /// sign-in lockout through Authenticate.
    /// </summary>
    public string GenerateRecovery(ClaimsPrincipal user, string password)
    {
        lock (gate)
        {
            var current = Require(user);
            if (Authenticate(current.Username, password) is null) throw new InvalidOperationException("Check your current password, or wait a minute after repeated attempts.");
            // A fresh list is read so the changed profile is written back together with all the
            // others.
            var profiles = Read();
            var profile = profiles.Single(p => p.Id == current.Id);
            var code = ReplaceRecovery(profile);
            Write(profiles);
            return code;
        }
    }

    /// <summary>
    /// After the change, every session of this profile is revoked, including the caller's; sessions
    /// of other profiles stay valid.
    /// </summary>
    public void ChangePassword(ClaimsPrincipal user, string currentPassword, string password, string confirmation)
    {
        ValidatePassword(password, confirmation);
        lock (gate)
        {
            var current = Require(user);
            if (Authenticate(current.Username, currentPassword) is null) throw new InvalidOperationException("Check your current password, or wait a minute after repeated attempts.");
            var profiles = Read();
            var profile = profiles.Single(p => p.Id == current.Id);
            profile.PasswordHash = hasher.HashPassword(profile, password);
            Write(profiles);
            Revoke(profile.Id);
        }
    }

    public string ResetPassword(string username, string recovery, string password, string confirmation)
    {
        ValidatePassword(password, confirmation);
        username = username.Trim().ToLowerInvariant();
        lock (gate)
        {
            // Reset attempts use their own failure bucket, so they do not share a count with
            // sign-ins for the same username.
            var bucket = "recovery:" + username;
            // Overlong input and a locked bucket get the same message as a wrong code.
            if (username.Length > 40 || recovery.Length > 128 || (failures.TryGetValue(bucket, out var miss) && miss.Count >= 5 && miss.Until > DateTimeOffset.UtcNow))
                throw new InvalidOperationException("Unable to reset. Check the profile and recovery code, or wait one minute.");
            var profiles = Read();
            var profile = profiles.FirstOrDefault(p => p.Username == username);
            // Undoes the display format: "abcd1234-ef..." loses its dashes and spaces and is
            // uppercased to match the hex that was hashed.
            var supplied = recovery.Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();
            // An empty RecoveryHash means no code was ever generated, so a reset always fails for
            // that profile.
            if (profile is null || profile.RecoveryHash.Length == 0 || hasher.VerifyHashedPassword(profile, profile.RecoveryHash, supplied) == PasswordVerificationResult.Failed)
            {
                failures.TryGetValue(bucket, out var tries);
                failures[bucket] = (tries.Until > DateTimeOffset.UtcNow ? tries.Count + 1 : 1, DateTimeOffset.UtcNow.AddMinutes(1));
                throw new InvalidOperationException("Unable to reset. Check the profile and recovery code, or wait one minute.");
            }
            profile.PasswordHash = hasher.HashPassword(profile, password);
            // Each reset issues a new code and returns it, so a recovery code works only once.
            var next = ReplaceRecovery(profile);
            Write(profiles);
            failures.Remove(bucket);
            // A successful reset also clears the sign-in lockout for this username.
            failures.Remove(username);
            Revoke(profile.Id);
            return next;
        }
    }

    void Revoke(string id)
    {
        // Copies the matching entries to a list first, so removal does not change the collection
        // while it is being enumerated.
        foreach (var stored in sessions.Where(s => s.Value.Profile == id).ToList()) sessions.TryRemove(stored.Key, out _);
    }

    public bool Valid(ClaimsPrincipal user)
    {
        // The token's stored profile must equal the NameIdentifier claim, so a valid token paired
        // with another profile's id is refused.
        if (user.Identity?.IsAuthenticated == true && user.FindFirst("local_session") is { } token &&
            sessions.TryGetValue(token.Value, out var session) && session.Profile == user.FindFirstValue(ClaimTypes.NameIdentifier))
            return session.Expires > DateTimeOffset.UtcNow;
        return false;
    }

    public void SignOut(ClaimsPrincipal user)
    {
        // Removes only this principal's token; other sessions of the same profile stay valid.
        if (user.FindFirst("local_session") is { } token) sessions.TryRemove(token.Value, out _);
    }

    public LocalProfile Require(ClaimsPrincipal user)
    {
        if (!Valid(user)) throw new UnauthorizedAccessException("Please sign in again.");
        var id = user.FindFirstValue(ClaimTypes.NameIdentifier);
        // Reads the profile again from the file on each call. Single throws if the id is no longer
        // present.
        lock (gate) return Read().Single(p => p.Id == id);
    }

    /// <summary>
    /// The adopted first profile keeps the original root; other profiles live under
    /// profiles/&lt;Id&gt; in the data directory.
    /// </summary>
    public string ProfileRoot(LocalProfile p) => p.ExistingData ? Root : Path.Combine(DataDirectory, "profiles", p.Id);
    public string ProfileData(LocalProfile p) => p.ExistingData ? DataDirectory : Path.Combine(ProfileRoot(p), "App_Data");
}

/// <summary>
/// Binds the principal for this object's lifetime; a Bind with a different profile id throws
/// instead of switching profiles.
/// </summary>
public sealed class ProfileSession(LocalProfiles profiles, IHttpContextAccessor accessor)
{
    ClaimsPrincipal? principal;
    public void Bind(ClaimsPrincipal user)
    {
        profiles.Require(user);
        if (principal is not null && principal.FindFirstValue(ClaimTypes.NameIdentifier) != user.FindFirstValue(ClaimTypes.NameIdentifier))
            throw new UnauthorizedAccessException("Reload to switch profiles.");
        principal = user;
    }
    /// <summary>
    /// Uses the bound principal, or else the current request's user, which is then cached. With
    /// neither, an empty principal fails Require with UnauthorizedAccessException.
    /// </summary>
    public LocalProfile Profile => profiles.Require((principal ??= accessor.HttpContext?.User) ?? new());
    /// <summary>
    /// Reads Profile only so that its access check runs.
    /// </summary>
    public void EnsureAccess() => _ = Profile;
}

public static class LocalProfileTests
{
    public static int Run()
    {
        // A unique temporary folder keeps each run's files apart.
        var root = Path.Combine(Path.GetTempPath(), "hearth-profiles-" + Guid.NewGuid().ToString("N"));
        try
        {
            var initial = new BudgetStore(root);
            initial.Update(s => s.Members = [new() { Name = "Existing member" }]);
            var profiles = new LocalProfiles(root, initial.DataDirectory);
            var personal = profiles.Create("personal", "Personal", "Test-only-password-123!", "Test-only-password-123!", true);
            Check(initial.Read().Members.Single().Name == "Existing member", "setup preserves existing data");
            var business = profiles.Create("business", "Business", "Test-only-password-123!", "Test-only-password-123!", false);
            Check(personal.PasswordHash != business.PasswordHash && !personal.PasswordHash.Contains("Test-only-password-123!"), "passwords use salted hashes");
            Check(profiles.Authenticate("PERSONAL", "Test-only-password-123!")?.Id == personal.Id && profiles.Authenticate("personal", "wrong") is null, "credentials validated");
            try { profiles.Create("PERSONAL", "Duplicate", "Test-only-password-123!", "Test-only-password-123!", false); throw new Exception("duplicate accepted"); } catch (InvalidOperationException) { }
            try { profiles.Create("another", "Another", "Test-only-password-123!", "Test-only-password-123!", true); throw new Exception("setup repeated"); } catch (InvalidOperationException) { }
            var principal = profiles.SignIn(personal);
            // The personal store gets a check that calls Require; after sign-out the test expects
            // reads and writes through it to throw UnauthorizedAccessException.
            var personalStore = new BudgetStore(profiles.ProfileRoot(personal), profiles.ProfileData(personal), () => profiles.Require(principal));
            var businessStore = new BudgetStore(profiles.ProfileRoot(business), profiles.ProfileData(business));
            Check(businessStore.Read().Members.Single().Name == "Business", "business starts separately");
            businessStore.Update(s => s.Members[0].Name = "Business only");
            Check(personalStore.Read().Members.Single().Name == "Existing member", "profile changes isolated");
            using (var zip = new System.IO.Compression.ZipArchive(new MemoryStream(personalStore.Backup())))
                Check(!zip.Entries.Any(e => e.FullName.Contains("local-profiles") || e.FullName.Contains("plaid.protected")), "backup excludes credentials");
            Check(profiles.Valid(principal), "session active");
            profiles.SignOut(principal);
            Check(!profiles.Valid(principal), "logout invalidates session");
            try { _ = personalStore.Read(); throw new Exception("signed-out read accepted"); } catch (UnauthorizedAccessException) { }
            try { personalStore.Update(s => s.Members.Clear()); throw new Exception("signed-out write accepted"); } catch (UnauthorizedAccessException) { }
            // A second LocalProfiles over the same files starts with an empty session table,
            // standing in for a restart.
            Check(!new LocalProfiles(root, initial.DataDirectory).Valid(profiles.SignIn(business)), "restart requires login");
            var personalSession = profiles.SignIn(personal);
            var businessSession = profiles.SignIn(business);
            var firstRecovery = profiles.GenerateRecovery(personalSession, "Test-only-password-123!");
            // The file must not contain the code's hex digits without dashes, which is the form
            // that was hashed.
            Check(!File.ReadAllText(Path.Combine(initial.DataDirectory, "local-profiles.json")).Contains(firstRecovery.Replace("-", "")), "recovery code not stored as plaintext");
            try { profiles.ResetPassword("business", firstRecovery, "Changed-test-password-123!", "Changed-test-password-123!"); throw new Exception("cross-profile recovery accepted"); } catch (InvalidOperationException) { }
            try { profiles.ChangePassword(personalSession, "wrong", "Changed-test-password-123!", "Changed-test-password-123!"); throw new Exception("wrong current password accepted"); } catch (InvalidOperationException) { }
            profiles.ChangePassword(personalSession, "Test-only-password-123!", "Changed-test-password-123!", "Changed-test-password-123!");
            Check(!profiles.Valid(personalSession) && profiles.Valid(businessSession), "password change revokes only target sessions");
            Check(profiles.Authenticate("personal", "Test-only-password-123!") is null && profiles.Authenticate("personal", "Changed-test-password-123!") is not null, "password changed");
            var second = profiles.ResetPassword("personal", firstRecovery, "Test-only-password-123!", "Test-only-password-123!");
            // The first code was replaced by the reset before, so using it again must fail.
            try { profiles.ResetPassword("personal", firstRecovery, "Changed-test-password-123!", "Changed-test-password-123!"); throw new Exception("used code accepted"); } catch (InvalidOperationException) { }
            var staleSession = profiles.SignIn(profiles.Authenticate("personal", "Test-only-password-123!")!);
            profiles.ResetPassword("personal", second, "Changed-test-password-123!", "Changed-test-password-123!");
            Check(!profiles.Valid(staleSession), "reset revokes sessions and replacement code works");
            var freshSession = profiles.SignIn(profiles.Authenticate("personal", "Changed-test-password-123!")!);
            var current = profiles.GenerateRecovery(freshSession, "Changed-test-password-123!");
            // Generating again replaces the code held in current, which must then be refused.
            _ = profiles.GenerateRecovery(freshSession, "Changed-test-password-123!");
            try { profiles.ResetPassword("personal", current, "Test-only-password-123!", "Test-only-password-123!"); throw new Exception("replaced code accepted"); } catch (InvalidOperationException) { }
            Check(initial.Read().Members.Single().Name == "Existing member", "recovery preserves budget data");
            Console.WriteLine("Local profile isolation, authentication, and recovery checks passed.");
            return 0;
        }
        catch (Exception e) { Console.Error.WriteLine(e); return 1; }
    }
    static void Check(bool condition, string message) { if (!condition) throw new Exception(message); Console.WriteLine("PASS " + message); }
}

/// <summary>
/// Checks how BudgetOperations.SaveEdit treats transaction direction: manual entries keep or change
/// their sign, a missing legacy direction can be set, a bank entry's direction survives an edit,
/// and missing or conflicting directions are rejected.
/// </summary>
public static class ManualDirectionTests
{
    public static int Run()
    {
        try
        {
            var state = new BudgetState();
            var entry = new Transaction { Merchant = "To savings", Account = "Manual", Kind = TransactionKind.SavingsContribution, MoneyIn = false, Amount = 1000m };
            BudgetOperations.SaveEdit(state, entry, true, [], false);
            Check(TransactionFlow.Incoming(state.Transactions.Single()) == false, "manual savings withdrawal keeps minus sign");

            var edited = BudgetState.Copy(entry);
            edited.MoneyIn = true;
            BudgetOperations.SaveEdit(state, edited, false, [], false);
            Check(TransactionFlow.Incoming(state.Transactions.Single()) == true, "existing manual direction can change");

            edited = BudgetState.Copy(edited);
            edited.MoneyIn = null;
            // Puts the null-direction copy straight into the list, bypassing SaveEdit, so the
            // stored entry has no direction before the repair edit.
            state.Transactions[0] = edited;
            edited = BudgetState.Copy(edited);
            edited.MoneyIn = false;
            BudgetOperations.SaveEdit(state, edited, false, [], false);
            Check(state.Transactions.Single().MoneyIn == false, "legacy question-mark direction can be repaired");

            // An entry with a SourceKey; the test expects its stored MoneyIn to stay false even
            // though the edit asks for true.
            var bank = new Transaction { Merchant = "Bank savings", SourceKey = "plaid-sandbox:item:row", Kind = TransactionKind.SavingsContribution, MoneyIn = false };
            state.Transactions.Add(bank);
            edited = BudgetState.Copy(bank);
            edited.MoneyIn = true;
            BudgetOperations.SaveEdit(state, edited, false, [], false);
            Check(state.Transactions.Single(t => t.Id == bank.Id).MoneyIn == false, "bank direction is preserved");

            try { BudgetOperations.SaveEdit(state, new Transaction { Merchant = "Unknown transfer", Kind = TransactionKind.Transfer }, true, [], false); throw new Exception("Missing direction accepted"); }
            catch (InvalidOperationException) { }
            try { BudgetOperations.SaveEdit(state, new Transaction { Merchant = "Conflicting expense", Kind = TransactionKind.Expense, MoneyIn = true }, true, [], false); throw new Exception("Conflicting direction accepted"); }
            catch (InvalidOperationException) { }

            Console.WriteLine("All manual direction checks passed.");
            return 0;
        }
        catch (Exception e) { Console.Error.WriteLine(e); return 1; }
    }
    static void Check(bool passed, string label) { if (!passed) throw new Exception(label); Console.WriteLine("PASS " + label); }
}
