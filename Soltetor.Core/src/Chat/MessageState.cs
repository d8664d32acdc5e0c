/*
 * Message states as integers, with GivenUp below Pending at zero.
 */
namespace Soltetor.Core.Chat;

public enum MessageState
{
    GivenUp = -1,
    Pending = 0,
    ReadUnacknowledged = 1,
    OnServer = 1,
    Delivered = 2,
    Read = 3,
}
