using Soltetor.Core.Chat;
using Soltetor.Core.Session;

namespace Soltetor.Core.Group;

/// <summary>
/// Which offered files are group photos from the current chain: a group-photo offer must match
/// the chain's latest photo on group, sha, and size.
/// </summary>
public static class GroupPhotoRule
{
    /// <summary>
    /// False when the chain's latest state has no photo, so no offer is accepted after a removal;
    /// an offer for an earlier photo also fails the sha match.
    /// </summary>
    public static bool Accepts(FileOffer offer, GroupChain chain)
        => offer.IsGroupPhoto
            && offer.G == chain.GroupId
            && chain.Latest.Photo is { } photo
            && photo.Sha256 == offer.Sha256
            && photo.Size == offer.Size;
}
