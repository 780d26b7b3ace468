using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaldaTo.Internal;

/// <summary>
/// Source-generated JSON context for the SDK's own envelopes. Native AOT-safe
/// (the repo doesn't currently publish AOT, but a Unity consumer might). Keys
/// are snake_case to match the TaldaTo HTTP contract; we don't rely on
/// JsonSerializerOptions.PropertyNamingPolicy because every SDK type uses
/// per-property <c>[JsonPropertyName(...)]</c>.
/// </summary>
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
internal sealed partial class AuthClientJsonContext : JsonSerializerContext;
