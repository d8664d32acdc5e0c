using System.Text.Json;
using System.Text.Json.Serialization;
using Soltetor.Core.Identity;

namespace Soltetor.Core.Group;

/// <summary>
/// One group member — read through one converter everywhere this type is deserialized.
/// </summary>
[JsonConverter(typeof(GroupMemberConverter))]
public sealed record GroupMember(string Id, string Key, string Name, string Role)
{
    /// <summary>
    /// Role values as written on the wire; Role itself stays a free string.
    /// </summary>
    public const string Admin = "admin";
    public const string Member = "member";

    /// <summary>The id parsed; null if it doesn't parse.</summary>
    public SoltetorId? SoltetorId => Soltetor.Core.Identity.SoltetorId.Parse(Id);

    /// <summary>The public key the member was added under.</summary>
    public byte[] PublicKey => GroupJson.FromB64Url(Key);

    /// <summary>
    /// An exact, case-sensitive match: any role other than "admin" reads as not admin.
    /// </summary>
    public bool IsAdmin => Role == Admin;

    /// <summary>The same member at another role.</summary>
    public GroupMember WithRole(string role) => this with { Role = role };

    /// <summary>
    /// The key is stored as base64url text so the record compares and serializes as plain strings.
    /// </summary>
    public static GroupMember Of(SoltetorId id, byte[] publicKey, string name, string role)
        => new(id.Raw, Enc.B64Url(publicKey), name, role);

    /// <summary>The wire object — the field order every serializer writes.</summary>
    public string ToJson() => new GroupJson.Obj()
        .Str("id", Id).Str("key", Key).Str("name", Name).Str("role", Role)
        .ToString();

    /// <summary>Throws JsonException for anything the wire format doesn't allow.</summary>
    public static GroupMember FromJson(JsonElement e)
    {
        // Rejects a non-object before any field is read, so callers see JsonException rather than
        // a type error from the element.
        GroupJson.Object(e);
        return new GroupMember(
            GroupJson.Text(GroupJson.Field(e, "id")),
            GroupJson.Text(GroupJson.Field(e, "key")),
            GroupJson.Text(GroupJson.Field(e, "name")),
            GroupJson.Text(GroupJson.Field(e, "role")));
    }
}
