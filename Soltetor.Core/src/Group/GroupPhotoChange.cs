namespace Soltetor.Core.Group;

/// <summary>
/// What an event does to the group's photo: a new one, the removal, or nothing.
/// </summary>
public abstract record GroupPhotoChange
{
    /// <summary>
    /// Shared instances for the field-less cases; records compare by value, so fresh instances
    /// would still be equal.
    /// </summary>
    public static readonly GroupPhotoChange KeepIt = new Keep();
    public static readonly GroupPhotoChange RemoveIt = new Remove();

    public sealed record Keep : GroupPhotoChange;

    public sealed record Set(GroupPhoto Photo) : GroupPhotoChange;

    public sealed record Remove : GroupPhotoChange;
}
