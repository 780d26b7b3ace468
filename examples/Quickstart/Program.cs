// An app's part, and no more: sign in (or restore the last session), then read what the account may
// use. Usage: Quickstart <account service address> [signout]
using TaldaTo;

var address = new Uri(args[0]);
var config = new LanvabexConfig(
    AuthorityUrl: address,
    IdentityUrl: address,
    AppSlug: "quickstart",
    ClientId: "quickstart",
    ClientVersion: "1.0.0",
    LibVersion: typeof(TaldaToManager).Assembly.GetName().Version!.ToString(3),
    RedirectUri: new Uri("http://127.0.0.1:0/"));

// The manager is disposed asynchronously when the program ends, including on the early return
// after sign-out.
await using var manager = await TaldaToManager.CreateAsync(config);
if (args.Contains("signout"))
{
    await manager.SignOutAsync();
    Console.WriteLine("Signed out.");
    return;
}

// The browser sign-in runs only when restoring yields null, and the status line reads that same
// value to choose its label.
var restored = await manager.RestoreAsync();
var account = restored ?? await manager.SignInAsync();
Console.WriteLine($"{(restored is null ? "Signed in" : "Restored")}: {account.Email} ({account.TaldaToId})");

var entitlements = await manager.GetEntitlementsAsync();
// An empty list prints "none" instead of an empty join.
Console.WriteLine($"Entitlements: {(entitlements.Count == 0 ? "none" : string.Join(", ", entitlements.Select(e => e.LookupKey)))}");
Console.WriteLine($"Has pro: {await manager.HasEntitlementAsync("pro")}");
Console.WriteLine($"Checkout: {await manager.OpenCheckoutAsync(new PaddlePlan { Plan = "pro-monthly" })}");
Console.WriteLine($"Portal: {await manager.GetSubscriptionPortalUrlAsync()}");
// Only the token's length is printed, so the token itself never reaches the console.
Console.WriteLine($"App-data token: {(await manager.GetAppDataTokenAsync()).Length} characters");
