/*
 * Routes System.Text.Json through each group type's own ToJson and FromJson, so JsonSerializer
 * calls produce and accept the same hand-built format as the types themselves.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Soltetor.Core.Identity;

namespace Soltetor.Core.Group;

internal sealed class GroupMemberConverter : JsonConverter<GroupMember>
{
    public override GroupMember Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes exactly one value from the reader, however nested it is. The using
        // disposes the document once FromJson returns, so FromJson must not keep elements taken
        // from it.
        using var doc = JsonDocument.ParseValue(ref reader);
        return GroupMember.FromJson(doc.RootElement);
    }

    /// <summary>
    /// Passing true skips the writer's check of the raw text, so whatever ToJson returns is written
    /// unvalidated.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, GroupMember value, JsonSerializerOptions options)
        => writer.WriteRawValue(value.ToJson(), true);
}

internal sealed class GroupVersionConverter : JsonConverter<GroupVersion>
{
    public override GroupVersion Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        return GroupVersion.FromJson(doc.RootElement);
    }

    public override void Write(Utf8JsonWriter writer, GroupVersion value, JsonSerializerOptions options)
        => writer.WriteRawValue(value.ToJson(), true);
}

internal sealed class GroupChainConverter : JsonConverter<GroupChain>
{
    public override GroupChain Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        return GroupChain.FromJson(doc.RootElement);
    }

    public override void Write(Utf8JsonWriter writer, GroupChain value, JsonSerializerOptions options)
        => writer.WriteRawValue(value.ToJson(), true);
}
