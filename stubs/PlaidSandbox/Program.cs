// Stands in for the bank-data sandbox API (https://sandbox.plaid.com), which cannot be reached from this machine.
// Start: dotnet run --project stubs/PlaidSandbox -- --urls http://127.0.0.1:5077
// Optional --ClientId= and --Secret= make it accept only those credentials; otherwise any non-empty pair.
namespace PlaidSandbox;

// A namespaced Main rather than top-level statements, so the test project can reference this app and the
// budget server without two global Program classes.
static class Program
{
    static void Main(string[] args) => SandboxServer.Build(args).Run();
}
