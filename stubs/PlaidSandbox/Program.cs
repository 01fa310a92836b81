// Stands in for the bank-data sandbox API (https://sandbox.plaid.com), which cannot be reached from this machine.
// Start: dotnet run --project stubs/PlaidSandbox -- --urls http://127.0.0.1:5077
// Optional --ClientId= and --Secret= make it accept only those credentials; otherwise any non-empty pair.
PlaidSandbox.SandboxServer.Build(args).Run();
