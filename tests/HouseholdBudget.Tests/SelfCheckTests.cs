using HouseholdBudget.Services;

namespace HouseholdBudget.Tests;

/// <summary>
/// The author's own checks (Services/*Tests.cs) that hold for this version; each returns 0 on success.
/// </summary>
public class SelfCheckTests
{
    [Fact] public void LocalProfiles() => Assert.Equal(0, LocalProfileTests.Run());
    [Fact] public void ManualDirection() => Assert.Equal(0, ManualDirectionTests.Run());
    [Fact] public void AmexStatement() => Assert.Equal(0, AmexStatementTests.Run());
    [Fact] public void PercentageBudget() => Assert.Equal(0, PercentageBudgetTests.Run());
    [Fact] public async Task PlaidSandbox() => Assert.Equal(0, await PlaidSandboxTests.Run());
}
