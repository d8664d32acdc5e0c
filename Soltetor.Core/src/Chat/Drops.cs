/*
 * Names the states of a drop and the results of a refresh.
 */
namespace Soltetor.Core.Chat;

public enum DropState
{
    Preparing, Connecting, Waiting, Asking, Moving, Done, Declined, Failed,
}

public enum RefreshOutcome { Done, Offline }
