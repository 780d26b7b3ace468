// Starts the account-service stand-in (see AccountService.cs) until Ctrl+C:
//   dotnet run --project stubs/AccountService -- --Port 5443 --CertPath account-service.pem --Email you@example.test
//   [--Deprecation 'library; min-version="2.0.0"; message="Please upgrade"']
using TaldaTo.Stubs;

var config = new ConfigurationBuilder().AddCommandLine(args).Build();
await using var service = await AccountService.StartAsync(new AccountServiceSettings(
    Email: config["Email"] ?? "user@example.test",
    CertPath: Path.GetFullPath(config["CertPath"] ?? "account-service.pem"),
    Port: int.Parse(config["Port"] ?? "5443"),
    Deprecation: config["Deprecation"]));
Console.WriteLine($"Account service stand-in on {service.BaseAddress}");
await service.WaitForShutdownAsync();
