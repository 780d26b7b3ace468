using System.Text.Json.Serialization;

namespace TaldaTo.Internal;

// System.Text.Json source-gen context.
[JsonSerializable(typeof(ExchangeRequest))]
[JsonSerializable(typeof(RefreshRequest))]
[JsonSerializable(typeof(CheckoutRequest))]
[JsonSerializable(typeof(SubscriptionPortalRequest))]
[JsonSerializable(typeof(AppDataTokenRequest))]
[JsonSerializable(typeof(AppDataTokenResponse))]
[JsonSerializable(typeof(CreateCodeRequest))]
[JsonSerializable(typeof(CreateCodeResponse))]
[JsonSerializable(typeof(ErrorBody))]
[JsonSerializable(typeof(BasResponse))]
[JsonSerializable(typeof(TaldaTo))]
[JsonSerializable(typeof(EntitlementSnapshot))]
[JsonSerializable(typeof(AccountEntitlements))]
[JsonSerializable(typeof(AppEntitlement))]
[JsonSerializable(typeof(CheckoutSessionResponse))]
[JsonSerializable(typeof(SubscriptionPortalResponse))]
[JsonSerializable(typeof(Entitlement))]
internal sealed partial class AuthClientJsonContext : JsonSerializerContext
{
}
