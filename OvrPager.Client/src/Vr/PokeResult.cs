/*
 * Holds one frame's outcome as init-only values: each contact, the hit region and both talk flags
 * stay null or false unless set when the object is built.
 */
using OvrPager.Client.Ui;

namespace OvrPager.Client.Vr
{
    /// <summary>What one <see cref="PokeDetector.Evaluate"/> frame found.</summary>
    public sealed class PokeResult
    {
        public ContactView? HoveredContact { get; init; }
        public ContactView? BeginRecord { get; init; }
        public ContactView? EndRecord { get; init; }
        public HitRegion? ButtonActivated { get; init; }
        public bool BeginChannelTalk { get; init; }
        public bool EndChannelTalk { get; init; }
    }
}
