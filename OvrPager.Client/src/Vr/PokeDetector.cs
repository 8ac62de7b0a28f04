using System.Collections.Generic;
using OvrPager.Client.Ui;

namespace OvrPager.Client.Vr
{
    /// <summary>
    /// Evaluates fingertip contact: touch = |depth| within the touch threshold. A contact arms after
    /// a short dwell; re-arming requires movement beyond the release depth so resting at the surface
    /// doesn’t chatter.
    /// </summary>
    public sealed class PokeDetector
    {
        public const float TouchDepthMeters = 0.045f;
        public const double RecordDwellSeconds = 0.15;
        public const float ReleaseDepthMeters = 0.09f;

        private ContactView? _armedContact;
        private double _armedSince;
        private ContactView? _recordingContact;
        private bool _channelArmed;
        private double _channelArmedSince;
        private bool _channelHolding;
        private bool _buttonLatched;

        /// <param name="depthMeters">Signed: positive = fingertip in front of the panel (into you).</param>
        /// <summary>When the tip pose is not tracked, nothing counts as pressed and any running hold ends.</summary>
        public PokeResult Evaluate(IReadOnlyList<HitRegion> regions, bool tipPoseValid,
            float u, float v, float depthMeters, double nowSeconds)
        {
            // Touch counts from either side of the plane, so a fingertip up to 0.045 m behind the
            // panel still presses.
            var pressed = tipPoseValid && System.Math.Abs(depthMeters) <= TouchDepthMeters;
            // Between 0.045 and 0.09 m the tip is neither pressed nor well clear, so holds survive
            // small wobble without re-triggering.
            var wellClear = !tipPoseValid || System.Math.Abs(depthMeters) > ReleaseDepthMeters;

            HitRegion? hit = null;
            // Hit-testing reaches out to the release depth so a running hold can still see its own
            // region while lifting slightly.
            if (tipPoseValid && System.Math.Abs(depthMeters) <= ReleaseDepthMeters)
                foreach (var region in regions)
                    if (region.Contains(u, v)) { hit = region; break; }
            var contactHit = hit is { Type: HitRegion.Kind.Contact } ? hit.Value.Contact : null;
            var channelHit = hit is { Type: HitRegion.Kind.ChannelTalk };
            ContactView? beginRecord = null;
            ContactView? endRecord = null;
            var beginChannelTalk = false;
            var endChannelTalk = false;
            HitRegion? buttonActivated = null;

            // Channel talk and contact recording never start together: channel needs no recording,
            // and contacts are evaluated after this block.
            if (_channelHolding)
            {
                if (!channelHit || wellClear)
                {
                    endChannelTalk = true;
                    _channelHolding = false;
                    _channelArmed = false;
                }
            }
            else if (_recordingContact is null && channelHit && pressed)
            {
                // The first pressed frame only arms; talk begins on a later frame at least 0.15 s
                // after arming.
                if (!_channelArmed) { _channelArmed = true; _channelArmedSince = nowSeconds; }
                else if (nowSeconds - _channelArmedSince >= RecordDwellSeconds)
                {
                    beginChannelTalk = true;
                    _channelHolding = true;
                }
            }
            else
            {
                // Lifting off the button, even while still over it, disarms it, so every press
                // waits out the dwell again.
                _channelArmed = false;
            }

            // Recording state machine: once a contact is being recorded, only moving the fingertip away
            // (past the release depth) or off the panel ends it — wobble near the surface no longer
            // cancels and re-arms a new recording.
            if (_recordingContact != null)
            {
                // ReferenceEquals compares view instances, so a different view object for the same
                // contact ends the recording.
                if (contactHit is null || !ReferenceEquals(contactHit, _recordingContact) || wellClear)
                {
                    endRecord = _recordingContact;
                    _recordingContact = null;
                    _armedContact = null;
                    // Arm the next contact on the same transition that ended the previous
                    // recording when the tip stayed pressed over another contact.
                    if (contactHit != null && pressed)
                    {
                        _armedContact = contactHit;
                        _armedSince = nowSeconds;
                    }
                }
            }
            else if (contactHit != null && pressed)
            {
                // Sliding onto a different contact restarts the dwell timer from this frame.
                if (!ReferenceEquals(_armedContact, contactHit)) { _armedContact = contactHit; _armedSince = nowSeconds; }
                else if (nowSeconds - _armedSince >= RecordDwellSeconds)
                {
                    beginRecord = contactHit;
                    _recordingContact = contactHit;
                }
            }
            else
            {
                _armedContact = null;
            }

            // Any region that is neither a contact nor the channel button counts as a one-shot
            // button.
            var buttonHit = hit is { Type: not HitRegion.Kind.Contact and not HitRegion.Kind.ChannelTalk };
            // Buttons are ignored while a recording or channel hold runs; the latch still blocks
            // repeats until the tip leaves every button region.
            if (buttonHit && pressed && _recordingContact is null && !_channelHolding)
            {
                if (!_buttonLatched) { _buttonLatched = true; buttonActivated = hit; }
            }
            else if (!buttonHit)
            {
                // A press without leaving the button (e.g. depth drifting past 0.045 m) keeps the
                // latch set, so it fires once per entry onto a button.
                _buttonLatched = false;
            }

            // While recording, the recorded contact stays the hovered one even if the tip drifts
            // off it.
            return new PokeResult
            {
                HoveredContact = _recordingContact ?? contactHit,
                BeginRecord = beginRecord, EndRecord = endRecord, ButtonActivated = buttonActivated,
                BeginChannelTalk = beginChannelTalk, EndChannelTalk = endChannelTalk,
            };
        }

        /// <summary>
        /// Returns the contact whose recording was cut short so the caller can finish it; no
        /// EndChannelTalk is reported here.
        /// </summary>
        public ContactView? Reset()
        {
            var endedRecording = _recordingContact;
            _armedContact = null;
            _recordingContact = null;
            _channelArmed = false;
            _channelHolding = false;
            _buttonLatched = false;
            return endedRecording;
        }

        public bool IsRecording => _recordingContact != null;
        public ContactView? RecordingContact => _recordingContact;
    }
}
