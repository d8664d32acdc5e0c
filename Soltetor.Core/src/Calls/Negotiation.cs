using System;

namespace Soltetor.Core.Calls
{
    /// <summary>
    /// RTCPeerConnection renegotiation needed / glare rules (perfect negotiation).
    /// Exactly one side is polite at a time; glare resolves by the two ids,
    /// so there is no clock and no coin flip.
    /// </summary>
    public sealed class Negotiation
    {
        public Negotiation(bool polite) { Polite = polite; }

        public bool Polite { get; }
        public bool OfferOutstanding { get; private set; }
        public bool Queued { get; private set; }

        /// <summary>RTCPeerConnection.negotiationneeded. False while one is out: the offer is queued.</summary>
        public bool WantOffer()
        {
            // Only one offer is in flight at a time; later requests collapse into a single queued
            // flag.
            if (OfferOutstanding) { Queued = true; return false; }
            OfferOutstanding = true;
            return true;
        }

        /// <summary>ingest an offer. RollbackAndApply means the local offer is queued again.</summary>
        public OnOffer OfferReceived()
        {
            // An offer counts as in flight only while OfferOutstanding is set; the real signaling
            // state is not consulted here.
            var how = Decide(Polite, OfferOutstanding ? State.HaveLocalOffer : State.Stable);
            // Rolling back cancels our offer, so it is queued to be sent again after the remote
            // one settles.
            if (how == OnOffer.RollbackAndApply) { OfferOutstanding = false; Queued = true; }
            return how;
        }

        /// <summary>ingest an answer. False is a stale one (no local offer out); the caller drops it.</summary>
        public bool AnswerReceived()
        {
            // An answer with no offer out is stale and must not clear state.
            if (!OfferOutstanding) return false;
            OfferOutstanding = false;
            return true;
        }

        /// <summary>
        /// Clears the in-flight offer without touching Queued, so a pending offer can still go out
        /// through Settled.
        /// </summary>
        public void OfferFailed() { OfferOutstanding = false; }

        /// <summary>Release a queued offer once the previous exchange settles.</summary>
        public bool Settled()
        {
            // Releases a queued offer only when none is in flight, then marks it outstanding as
            // WantOffer does.
            if (OfferOutstanding || !Queued) return false;
            Queued = false;
            OfferOutstanding = true;
            return true;
        }

        /// <summary>lexicographically smaller id is polite.</summary>
        public static bool IsPolite(string myId, string theirId)
            => string.CompareOrdinal(myId, theirId) < 0;

        /// <summary>
        /// A polite side yields to a colliding offer; an impolite one ignores it. Closed ignores
        /// everything.
        /// </summary>
        public static OnOffer Decide(bool polite, State state)
            => state == State.HaveLocalOffer ? (polite ? OnOffer.RollbackAndApply : OnOffer.Ignore)
               : state == State.Closed ? OnOffer.Ignore
               : OnOffer.Apply;

        /// <summary>Border helper: the RTCSignalingState string. Unknown values throw.</summary>
        public static State StateFromWire(string wire)
            => wire switch
            {
                "stable" => State.Stable,
                "have-local-offer" => State.HaveLocalOffer,
                "have-remote-offer" => State.HaveRemoteOffer,
                "closed" => State.Closed,
                _ => throw new ArgumentException("Unknown signaling state " + wire),
            };

        public enum State { Stable, HaveLocalOffer, HaveRemoteOffer, Closed }
        public enum OnOffer { Apply, RollbackAndApply, Ignore }
    }
}
