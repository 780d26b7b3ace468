using System.Text.Json.Serialization;

namespace TaldaTo
{
    [JsonSerializable(typeof(TaldaTo))]
    internal sealed partial class AccountJsonContext : JsonSerializerContext;
}
