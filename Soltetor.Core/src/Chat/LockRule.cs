namespace Soltetor.Core.Chat
{
    // The app lock: when it is on, stepping away leaves the app behind a lock
    // screen, and notifications hide who and what while locked.
    public static class LockRule
    {
        // The lock's own switch and the length of the grace period that goes
        // with it.
        public const string OnKey = "appLock";
        public const string DelayKey = "appLockDelay";

        public enum Delay
        {
            // Lock the moment the person is away, however briefly.
            Immediately,
            // After 1 minute away.
            OneMinute,
            // After 15 minutes away.
            FifteenMinutes,
        }

        /// <summary>
        /// Any value not listed, including an out-of-range cast, gets zero and so locks at once.
        /// </summary>
        public static TimeSpan Length(Delay delay) => delay switch
        {
            Delay.OneMinute => TimeSpan.FromMinutes(1),
            Delay.FifteenMinutes => TimeSpan.FromMinutes(15),
            _ => TimeSpan.Zero,
        };

        /// <summary>
        /// Falls back to the same default as Length, so the title always matches the delay applied.
        /// </summary>
        public static string Title(Delay delay) => delay switch
        {
            Delay.OneMinute => "After 1 minute",
            Delay.FifteenMinutes => "After 15 minutes",
            _ => "Immediately",
        };

        // Whether opening the app should show the lock screen first.
        //
        // leftAt is when the person last left the app, or null if they never
        // have. now is passed in — the clock belongs to the caller. A clock
        // that went backwards locks too.
        public static bool ShouldLock(bool isOn, DateTimeOffset? leftAt, DateTimeOffset now, Delay delay)
        {
            if (!isOn) return false;
            // No recorded departure means the app has never been left, so it locks from the start.
            if (leftAt is not DateTimeOffset left) return true;

            var away = now - left;
            // The boundary locks: with OneMinute, leftAt 12:00:00 and now 12:01:00, away is
            // exactly 1 minute and this is true. With Immediately, any away of zero or more locks.
            return away < TimeSpan.Zero || away >= Length(delay);
        }

        // The fixed face shown in notifications while locked.
        public const string HiddenTitle = "Soltetor";
        public const string HiddenMessage = "New message";

        // An alert with who and what taken out; only that something happened
        // is left, and a locked alert can't be replied to.
        public static Alert Hide(Alert alert)
        {
            // A buzz is checked first, so a buzz that also carries a call still reads "Buzz".
            if (alert.IsBuzz)
            {
                return (alert with
                {
                    Title = "Buzz",
                    Text = HiddenMessage,
                    CanReply = false,
                });
            }
            // A call keeps only whether it is ringing or missed. Every branch turns off replies,
            // and fields not named here are copied unchanged by with.
            return alert.Call is { } call
                ? (alert with
                {
                    Title = HiddenTitle,
                    Text = call.Ringing ? "Incoming call" : "Missed call",
                    CanReply = false,
                })
                : (alert with
                {
                    Title = HiddenTitle,
                    Text = HiddenMessage,
                    CanReply = false,
                });
        }
    }
}
