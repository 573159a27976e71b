/*
 * Runs one truck's console, with one Station built per truck root. The constructor finds every
 * child it needs by name once. Update then runs each frame in a fixed order: stick, beacon lock,
 * safety, sounds, shakes, talk, weapons, the range guard and ground aim. Most steps read the
 * Animator's layer-0 state and parameters, and keep last-frame flags so that each one acts only on
 * a rising or falling edge. Beacon sets _target and Weapons sets Mine. Guard, the end-of-strike
 * beacon removal and the laser then read those values later in the same Update.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppUltEvents;
using UnityEngine;

namespace OrbitalStrike
{
    internal sealed class Station
    {
        /// <summary>
        /// Minimum flat distance, in world units, allowed between the strike point and the truck;
        /// Guard compares DistanceToOwn against it.
        /// </summary>
        private const float SafeDistance = 30f;
        /// <summary>
        /// DistanceToOwn clamps local z to plus or minus this, so the centre line is a segment 19
        /// units long along the root's local z axis.
        /// </summary>
        private const float TruckHalf = 9.5f;          // half the truck's length
        /// <summary>
        /// The ground ray starts this far above the truck's height and runs twice as far, so it
        /// covers 900 units above and below the truck.
        /// </summary>
        private const float GroundFromAbove = 900f;
        public readonly Transform Root;
        private readonly Animator _animator;
        private readonly Rigidbody _probe;
        private readonly Transform _probeT, _strike, _aimF, _aimR, _console, _mark, _fireT,
            _fireD, _safeOn;
        /// <summary>
        /// _safeSeen marks the first Safety pass, _lastSafe is the SAFE lamp seen last frame, and
        /// _wantApply means the preference still has to be pushed onto the console.
        /// </summary>
        private bool _safeSeen, _lastSafe, _wantApply;
        private float _applyAt;
        private int _safetyVersion;                    // settings menu moved while we were away
        private readonly GameObject _tooClose, _tooCloseMain;
        private readonly GameObject _noBeacon, _noBeaconMain;
        /// <summary>
        /// Collected once, including inactive children; Update forces each one's world rotation to
        /// identity every frame.
        /// </summary>
        private readonly Il2CppArrayBase<CrateSpawner> _spawners;
        private GameObject _sayOn;
        private GameObject _bcAllowed;
        /// <summary>
        /// Event holders found by child name, filled lazily by Send so each name is searched for
        /// only once.
        /// </summary>
        private readonly Dictionary<string, UltEventHolder> _sends = new();

        private void Send(string name)
        {
            if (!_sends.TryGetValue(name, out var holder))
            {
                holder = World.Deep(Root, name).GetComponent<UltEventHolder>();
                _sends[name] = holder;
            }
            holder.Invoke();
        }

        /// Which beacon the computer has locked on.
        private Transform _target;
        /// <summary>
        /// _wasStriking is whether Beam or Impact was playing last frame; _abortSent limits Guard
        /// to one Abort trigger per strike.
        /// </summary>
        private bool _wasStriking, _abortSent;

        private readonly GameObject[] _launch = new GameObject[4];
        private readonly AudioSource[] _launchAudio = new AudioSource[4];
        private readonly float[] _launchBase = new float[4];
        /// <summary>
        /// The -1 starting values can never match a clamped pick or volume, so the first
        /// LaunchSound call always applies them.
        /// </summary>
        private int _launchSet = -1;
        private float _launchVolumeSet = -1f;

        /// <summary>
        /// _talkSince is when the current transmission began and _talkLast is the last frame TALK
        /// was lit; both drive the 90 second cut-off and the mic hold-over.
        /// </summary>
        private float _talkSince;
        private float _talkLast;
        private bool _talking;

        /// <summary>
        /// Starts false, so VoiceTx.HearSelf is first called only once hearing yourself becomes
        /// wanted.
        /// </summary>
        private bool _hearApplied;
        private bool _hearOk;
        private GameObject _talkLamp;
        private UltEventHolder _talkRelease;

        /// <summary>
        /// Level meter value that follows peaks and then falls off; _nextTxLog throttles the voice
        /// log to once a second.
        /// </summary>
        private float _txLevel;
        private float _nextTxLog;
        private readonly GameObject _txPanel, _txLight, _txMuted, _voiceOut;
        private readonly Transform _txBar;
        private readonly GameObject _gTalk, _gSolo, _gPref;

        private AudioSource _landAudio;
        private float _landBase;
        private GameObject _shockHit, _shockEnd;
        /// <summary>
        /// Last-frame activity of the shock objects, used so that a shake fires only when one turns
        /// on.
        /// </summary>
        private bool _hitWasOn, _endWasOn;
        private float _nextPulse;
        private Transform _stick, _stickHandle;
        private Rigidbody _stickRb;
        /// <summary>
        /// Per-hand A-button state from last frame, kept separately so the two hands don't
        /// interfere with each other's edge detection.
        /// </summary>
        private bool _aDownLeft, _aDownRight;
        private float _nextZoom;
        private float _nextGround;
        /// <summary>
        /// Shared raycast buffer; RaycastNonAlloc returns at most 32 hits, and any beyond that are
        /// not seen.
        /// </summary>
        private static readonly Il2CppStructArray<RaycastHit> Hits = new(32);
        /// <summary>
        /// NaN means no usable ground has been found yet, and Ground leaves the strike height alone
        /// until one is.
        /// </summary>
        private float _groundY = float.NaN;

        /// <summary>
        /// _yields and _laser are declared further down, but C# runs field initializers before this
        /// body, so both are ready here.
        /// </summary>
        public Station(Transform root)
        {
            Root = root;
            _animator = root.GetComponent<Animator>();
            _stick = World.Deep(root, "Stick");
            _stickRb = _stick.GetComponent<Rigidbody>();
            _stickHandle = _stick.Find("Handle");
            _probeT = World.Deep(root, "Probe");
            _probe = _probeT.GetComponent<Rigidbody>();
            _strike = World.Deep(root, "Strike");
            _aimF = World.Deep(root, "AimF");
            _aimR = World.Deep(root, "AimR");
            _console = World.Deep(root, "Console");
            _mark = World.Deep(root, "TargetMark");
            _fireT = World.Deep(root, "FireTarget");
            _fireD = World.Deep(root, "FireDistance");
            _safeOn = World.Deep(root, "SafeOn");
            _tooClose = World.Deep(root, "TooClose").gameObject;
            _tooCloseMain = World.Deep(root, "TooCloseMain").gameObject;
            _noBeacon = World.Deep(root, "NoBeacon").gameObject;
            _noBeaconMain = World.Deep(root, "NoBeaconMain").gameObject;
            _spawners = root.GetComponentsInChildren<CrateSpawner>(true);
            for (int i = 0; i < _yields.Length; i++)
                _yields[i] = World.Deep(root, "Y" + i);
            _laser.Burn = World.Deep(root, "BurnFx").gameObject;
            for (int i = 0; i < _launch.Length; i++)
            {
                _launch[i] = World.Deep(root, "Launch" + i).gameObject;
                _launchAudio[i] = _launch[i].GetComponent<AudioSource>();
                // The authored volume is kept so that LaunchSound scales from it each time instead
                // of compounding earlier scaling.
                _launchBase[i] = _launchAudio[i].volume;
            }
            _landAudio = World.Deep(root, "SndLand").GetComponent<AudioSource>();
            _landBase = _landAudio.volume;
            _shockHit = World.Deep(root, "ShockHit").gameObject;
            _shockEnd = World.Deep(root, "ShockEnd").gameObject;
            _sayOn = World.Deep(root, "SayOn").gameObject;
            _bcAllowed = World.Deep(root, "BcAllowed").gameObject;
            _gTalk = World.Deep(root, "GTalk").gameObject;
            _gSolo = World.Deep(root, "GTalkSolo").gameObject;
            _gPref = World.Deep(root, "GTalkPref").gameObject;
            _txPanel = World.Deep(root, "TxPanel").gameObject;
            _txBar = World.Deep(root, "TxBar");
            _txLight = World.Deep(root, "TxLight").gameObject;
            _txMuted = World.Deep(root, "TxMuted").gameObject;
            _voiceOut = World.Deep(root, "VoiceOut").gameObject;
            _talkLamp = World.Deep(root, "Sel_TALK").gameObject;
            _talkRelease = World.Deep(root, "TalkRelease").GetComponent<UltEventHolder>();
        }

        /// <summary>
        /// True once the root has been destroyed (Unity's null) or switched off anywhere up its
        /// hierarchy.
        /// </summary>
        public bool Gone => Root == null || !Root.gameObject.activeInHierarchy;

        /// <summary>
        /// Only the current state of layer 0 is checked; during a transition, the state being
        /// entered is not counted yet.
        /// </summary>
        private bool State(string n) => _animator.GetCurrentAnimatorStateInfo(0).IsName(n);

        /// <summary>
        /// Flat distance from a point to the truck's centre line or its console, whichever is nearer.
        /// </summary>
        private float DistanceToOwn(Vector3 p)
        {
            // Works in the truck's local space and ignores height. Example: local (3, y, 12)
            // clamps to (0, 0, 9.5), giving sqrt(9 + 6.25), about 3.9.
            var local = Root.InverseTransformPoint(p);
            var onLine = new Vector3(0f, 0f, Mathf.Clamp(local.z, -TruckHalf, TruckHalf));
            float toLine = new Vector2(local.x - onLine.x, local.z - onLine.z).magnitude;
            var toConsole = p - _console.position;
            toConsole.y = 0f;
            return Mathf.Min(toLine, toConsole.magnitude);
        }

        /// <summary>
        /// Both hands are checked each frame, so either one holding the stick can zoom or switch
        /// the light.
        /// </summary>
        private void StickInput()
        {
            Hand(BoneLib.Player.LeftHand, BoneLib.Player.LeftController, ref _aDownLeft);
            Hand(BoneLib.Player.RightHand, BoneLib.Player.RightController, ref _aDownRight);
        }

        private void Hand(Hand hand, BaseController c, ref bool aDown)
        {
            // Input counts only while the grip is over half and the hand is within 0.25 units of
            // the stick handle.
            if (hand == null || c == null || c.GetGripForce() <= 0.5f
                || (hand.transform.position - _stickHandle.position).sqrMagnitude >= 0.25f * 0.25f)
                return;
            float y = c.GetThumbStickAxis().y;
            // A 0.6 deadzone on the stick, with zoom steps repeating every 0.3 s in unscaled time
            // so slow motion doesn't change the rate.
            if (Mathf.Abs(y) > 0.6f && Time.unscaledTime >= _nextZoom)
            {
                _nextZoom = Time.unscaledTime + 0.3f;
                int now = _animator.GetInteger("Zoom");
                // Zoom runs from 0 to 4; pushing up at 4 clamps back to 4, so nothing is sent.
                int next = Mathf.Clamp(now + (y > 0 ? 1 : -1), 0, 4);
                if (next != now) Send("Send_ZOOM" + next);
            }
            bool a = c.GetAButton();
            // Edge-detected per hand, so one press toggles the light once.
            if (a && !aDown) Send("Send_SwLIGHT");
            aDown = a;
        }

        // Held back briefly so the settle time can credit the player who hit it.
        private float _pressAt = -100f;

        /// <summary>
        /// With next set, it moves to the following beacon in list order, wrapping round. If the
        /// current target is no longer listed, IndexOf gives -1, and it lands on index 0. Otherwise
        /// it keeps a still-listed target, or else picks the nearest by squared distance.
        /// </summary>
        private Transform Pick(bool next)
        {
            var l = World.Beacons;
            if (l.Count == 0) return null;
            // With only one beacon, a next request falls through and keeps the current lock.
            if (next && _target != null && l.Count > 1)
            {
                int i = l.IndexOf(_target);
                return l[(i + 1) % l.Count];
            }
            if (_target != null && l.Contains(_target)) return _target;
            Transform best = null;
            float bestD = float.MaxValue;
            foreach (var b in l)
            {
                float d = (b.position - Root.position).sqrMagnitude;
                if (d < bestD) { bestD = d; best = b; }
            }
            return best;
        }

        private static void Lock(Transform b)
        {
            // Switching Beep off and then on makes it go through enable again, even if it was
            // already active.
            var beep = World.Deep(b, "Beep").gameObject;
            beep.SetActive(false);
            beep.SetActive(true);
            World.Deep(b, "LockedLight").gameObject.SetActive(true);
        }

        private static void Unlock(Transform b)
        {
            if (b == null) return;
            World.Deep(b, "LockedLight").gameObject.SetActive(false);
        }

        /// <summary>
        /// Takes the beacon off the list and returns it to its pool. If Despawn throws, it destroys
        /// the pooled object instead; with no Poolee, it destroys the beacon's whole root.
        /// </summary>
        private static void Remove(Transform b)
        {
            if (b == null) return;
            World.Beacons.Remove(b);
            var p = b.GetComponentInParent<Poolee>();
            try { if (p != null) { p.Despawn(); return; } }
            catch { }
            UnityEngine.Object.Destroy(p != null ? p.gameObject : b.root.gameObject);
        }

        private void Beacon()
        {
            bool on = _animator.GetInteger("BeaconMode") == (int)OrbitalMod.BeaconMode.Beacon;
            // BeaconNext is read as a bool and reset as a trigger, so one press advances the lock
            // exactly once.
            bool advance = _animator.GetBool("BeaconNext");
            if (advance) _animator.ResetTrigger("BeaconNext");

            if (!on)
            {
                if (_target != null) { Unlock(_target); _target = null; }
                return;
            }

            var pick = Pick(advance);
            // Lights change only when the pick changes, so the Beep doesn't replay every frame.
            if (pick != _target)
            {
                Unlock(_target);
                _target = pick;
                if (_target != null) Lock(_target);
            }

            bool has = _target != null;
            _fireT.gameObject.SetActive(has);
            _noBeacon.SetActive(!has);
            _noBeaconMain.SetActive(!has);
            _mark.gameObject.SetActive(has);

            // Kept kinematic and following the beacon.
            if (has)
            {
                // The probe follows the beacon 0.2 units above it and is kept kinematic so physics
                // doesn't pull it away.
                if (!_probe.isKinematic) _probe.isKinematic = true;
                _probeT.position = _target.position + Vector3.up * 0.2f;
            }
        }

        /// <summary>
        /// Tracks what the console thinks SAFE is and answers the settings menu changing under it.
        /// </summary>
        private void Safety()
        {
            // On the first pass it records the lamp and, outside a lobby, queues the preference
            // for 1.5 s later. After that, a lamp change is written back to the preference unless
            // an apply is pending. When the version has moved, the console is pressed every 0.6 s
            // until the lamp matches the preference.
            bool on = _safeOn.gameObject.activeSelf;
            if (!_safeSeen)
            {
                _safeSeen = true;
                _lastSafe = on;
                _safetyVersion = OrbitalMod.SafetyVersion;   // a change made before the truck existed isn't a change to chase
                _applyAt = Time.time + 1.5f;
                _wantApply = !TruckNet.InLobby;
            }

            if (on != _lastSafe)
            {
                _lastSafe = on;
                // While an apply is pending, lamp changes are taken to come from this code's own
                // presses, so they are not written back.
                if (!TruckNet.InLobby && !_wantApply)
                {
                    OrbitalMod.SetSafety(on);
                    // Re-read so that any version bump from this SetSafety isn't mistaken for a
                    // change made in the menu.
                    _safetyVersion = OrbitalMod.SafetyVersion;
                }
            }

            // The settings menu moved while this one was away.
            if (_safetyVersion != OrbitalMod.SafetyVersion)
            {
                _safetyVersion = OrbitalMod.SafetyVersion;
                _wantApply = !TruckNet.InLobby;
            }

            if (!_wantApply || Time.time < _applyAt) return;

            if (on == OrbitalMod.PrefSafety.Value) { _wantApply = false; return; }

            // Waits before the next check so the SAFETY press has time to show in the lamp.
            _applyAt = Time.time + 0.6f;
            World.Deep(Root, "Send_SwSAFETY").GetComponent<UltEventHolder>().Invoke();
        }

        /// <summary>
        /// With SAFE on, watches the target distance live and aborts the round while the target is
        /// closer to the truck than the safe distance.
        /// </summary>
        private void Guard(bool striking)
        {
            // Off, nothing to refuse.
            if (!_safeOn.gameObject.activeSelf) { _fireD.gameObject.SetActive(true); _abortSent = false; return; }

            // Example: a strike point 20 units beside the centre line is under 30, so the
            // fire-distance display hides.
            bool close = DistanceToOwn(_strike.position) < SafeDistance;
            _fireD.gameObject.SetActive(!close);

            // The TOO CLOSE warnings only change while a target readout is shown.
            if (_fireT.gameObject.activeSelf) { _tooClose.SetActive(close); _tooCloseMain.SetActive(close); }

            // One Abort per strike; the flag clears once the animator leaves every striking state.
            if (close && striking && !_abortSent) { _animator.SetTrigger("Abort"); _abortSent = true; }
            if (!striking) _abortSent = false;
        }

        /// <summary>
        /// GROUND STRIKE is the aim line drawn to its end: down onto the road or whatever is on it,
        /// rather than a fixed height for every pitch.
        /// </summary>
        private void Ground()
        {
            // Aim near zero: back to the default height.
            float yaw = Mathf.Abs(_aimF.localPosition.x), pitch = Mathf.Abs(_aimR.localPosition.z);
            var p = _strike.localPosition;
            // The summed local offsets of both aim handles decide whether any aim is set.
            if (yaw + pitch < 1f)
            {
                if (p.y != -0.15f) { p.y = -0.15f; _strike.localPosition = p; }
                _groundY = float.NaN;
                return;
            }

            // A light, loose body is never road.
            if (Time.time >= _nextGround)
            {
                // Ground is sampled at most ten times a second; in between, the height eases
                // toward the last sample.
                _nextGround = Time.time + 0.1f;
                var up = _strike.position;
                up.y = Root.position.y + GroundFromAbove;
                // Casts through all layers and skips triggers.
                int n = UnityEngine.Physics.RaycastNonAlloc(up, Vector3.down, Hits,
                    GroundFromAbove * 2f, ~0, QueryTriggerInteraction.Ignore);
                float best = float.MinValue;
                for (int i = 0; i < n; i++)
                {
                    var h = Hits[i];
                    var col = h.collider;
                    // The truck's own colliders never count as ground.
                    if (col == null || col.transform.IsChildOf(Root)) continue;
                    var b = col.attachedRigidbody;
                    if (b != null && !b.isKinematic && b.mass < 1000f) continue;  // anything light and loose
                    // The highest remaining hit wins, so a kinematic or heavy object on the road
                    // counts as ground.
                    if (h.point.y > best) best = h.point.y;
                }
                // When nothing qualifies, the last ground height is kept.
                if (best > float.MinValue) _groundY = best;
            }

            if (float.IsNaN(_groundY)) return;
            // Frame-rate independent easing at rate 6: at 60 fps, dt is about 0.0167, so each
            // frame closes about 9.5% of the gap to ground height measured from AimR's world
            // height.
            p.y = Mathf.Lerp(p.y, _groundY - _aimR.position.y, 1f - Mathf.Exp(-Time.deltaTime * 6f));
            _strike.localPosition = p;
        }

        private void Talk()
        {
            bool lobby = TruckNet.InLobby;
            // TALK is allowed only in a lobby with the talk preference on.
            bool on = lobby && OrbitalMod.PrefTalk.Value;
            bool tap = _talkLamp.activeSelf;
            if (tap && !_talking) { _talkSince = Time.time; MelonLoader.MelonLogger.Msg("[OrbitalStrike] TALK: on air"); }
            if (!tap && _talking) MelonLoader.MelonLogger.Msg("[OrbitalStrike] TALK: off air");
            _talking = tap;
            // The lit TALK button is released when talk isn't allowed or after 90 seconds on air.
            if (tap && (!on || Time.time - _talkSince > 90f)) _talkRelease.Invoke();

            // The mic is on for as long as the tap is on, and briefly after it lets go.
            if (tap) { _talkLast = Time.time; TalkMic.Begin(); }
            else if (TalkMic.Active && Time.time - _talkLast > 0.5f) TalkMic.End();

            // The panel shows only while on air in a lobby.
            Transmit(tap && lobby, lobby);

            // SetActive is called only on a change, here and in the other display toggles.
            if (_gTalk.activeSelf != on) _gTalk.SetActive(on);
            if (_gSolo.activeSelf != !lobby) _gSolo.SetActive(!lobby);
            bool showPref = lobby && !on;
            if (_gPref.activeSelf != showPref) _gPref.SetActive(showPref);
        }

        /// <summary>
        /// Shows the transmit panel, its level bar and lights while the computer is on the air,
        /// and logs what is being sent. None of it shows on a truck by itself.
        /// </summary>
        private void Transmit(bool on, bool lobby)
        {
            bool hear = lobby && OrbitalMod.PrefHearSelf.Value;
            // HearSelf runs only when the wanted setting changes; its result is kept for the log
            // line.
            if (hear != _hearApplied) { _hearApplied = hear; _hearOk = VoiceTx.HearSelf(Root, _voiceOut, hear); }

            if (_txPanel.activeSelf != on) _txPanel.SetActive(on);
            // Resetting the log time makes the first log line of the next transmission print at
            // once.
            if (!on) { _txLevel = 0f; _nextTxLog = 0f; return; }

            var s = VoiceTx.Read();
            // The meter jumps up to new peaks and falls at 2.5 per second, so a full bar empties
            // in 0.4 s.
            _txLevel = Mathf.Max(s.Level, Mathf.MoveTowards(_txLevel, 0f, 2.5f * Time.deltaTime));
            _txBar.localScale = new Vector3(0.19f * _txLevel, 1f, 1f);
            if (_txLight.activeSelf != s.Sending) _txLight.SetActive(s.Sending);
            if (_txMuted.activeSelf != s.Muted) _txMuted.SetActive(s.Muted);
            // Logging happens once a second while on air.
            if (Time.time < _nextTxLog) return;
            _nextTxLog = Time.time + 1f;
            var p = _voiceOut.transform.position;
            string where = $"mic {TalkMic.Current}, sound at ({p.x:0}, {p.y:0}, {p.z:0}), {(BoneLib.Player.Head != null ? Vector3.Distance(BoneLib.Player.Head.position, p) : 0f):0} m from you";
            MelonLoader.MelonLogger.Msg(!s.Sending
                ? "[OrbitalStrike] Voice TX: nothing to send ("
                  + (s.Muted ? "muted in Fusion" : s.CanTalk ? "quiet" : "no microphone") + "), " + where
                : $"[OrbitalStrike] Voice TX: sending, level {s.Level:0.00}, {where}{(hear && _hearOk ? ", hearing myself" : "")}");
        }

        /// <summary>Whether the current shot is this player's own.</summary>
        public bool Mine { get; private set; }

        /// <summary>
        /// Plays the launch sound the operator picked, at the chosen volume. Only the picked one is active.
        /// </summary>
        private void LaunchSound()
        {
            // The pick is clamped to 0 to 3 and the volume is a percentage clamped to 0 to 1; for
            // example, 150 gives full volume.
            int pick = Mathf.Clamp(OrbitalMod.PrefLaunchSound.Value, 0, _launch.Length - 1);
            float vol = Mathf.Clamp01(OrbitalMod.PrefLaunchVolume.Value / 100f);
            // Nothing is touched unless the pick or the volume changed.
            if (pick == _launchSet && vol == _launchVolumeSet) return;
            _launchSet = pick; _launchVolumeSet = vol;
            // The landing sound follows the same volume setting.
            _landAudio.volume = _landBase * vol;
            for (int i = 0; i < _launch.Length; i++)
            {
                _launchAudio[i].volume = _launchBase[i] * vol;
                if (_launch[i].activeSelf != (i == pick)) _launch[i].SetActive(i == pick);
            }
        }

        private readonly Transform[] _yields = new Transform[4];
        private readonly Laser _laser = new();
        private bool _wasFired, _wasBeam, _wasImpact;

        private void Weapons()
        {
            // The console's FireMine flag is cleared and timestamped here, so Weapons can credit
            // this player if firing starts soon after.
            if (_animator.GetBool("FireMine")) { _animator.SetBool("FireMine", false); _pressAt = Time.time; }

            bool fired = State("Countdown") || State("Charge") || State("Deploy");
            if (fired && !_wasFired)
            {
                // Outside a lobby every shot is this player's; in one, only if FireMine was set
                // within 1.5 s of firing.
                Mine = !BlastNet.InLobby || Time.time - _pressAt < 1.5f;
                MelonLoader.MelonLogger.Msg("[OrbitalStrike] shot fired by " + (Mine ? "me: I apply its damage" : "another player"));
            }
            _wasFired = fired;

            bool beam = State("Beam");
            // Begin and End follow the Beam state's edges for everyone, but Step only runs for
            // this player's own shot.
            if (beam && !_wasBeam) _laser.Begin();
            if (beam && Mine) _laser.Step(_strike.position);
            else if (!beam && _wasBeam) _laser.End();
            _wasBeam = beam;
            _laser.Update();

            bool impact = State("Impact");
            // The blast starts once, when Impact gives way to Cool.
            if (_wasImpact && !impact && State("Cool"))
            {
                // The highest active yield marker wins, with radius 8, 18, 35 or 70 for Y0 to Y3;
                // with none active, it defaults to 18.
                int y = 1;
                for (int i = 0; i < _yields.Length; i++) if (_yields[i].gameObject.activeSelf) y = i;
                Blast.Start(_strike.position, y == 3 ? 70f : y == 2 ? 35f : y == 0 ? 8f : 18f, Mine);
            }
            _wasImpact = impact;
        }

        public void Update()
        {
            BlastSound.Warm();
            StickInput();
            // Keeps every spawner level in world space, whatever the truck's angle.
            foreach (var s in _spawners) if (s != null) s.transform.rotation = Quaternion.identity;
            Beacon();
            Safety();
            LaunchSound();
            bool hit = _shockHit.activeInHierarchy, end = _shockEnd.activeInHierarchy;
            // A big shake fires when either shock object turns on.
            if (hit && !_hitWasOn || end && !_endWasOn) ImpactShake.Big(_shockHit.transform.position);
            _hitWasOn = hit;
            _endWasOn = end;
            // The steady beam gives a pulse on a slow cycle rather than a big shake.
            if (State("Beam") && Time.time >= _nextPulse)
            { _nextPulse = Time.time + 1.1f; ImpactShake.Pulse(_shockHit.transform.position); }
            Talk();
            bool voiceLines = OrbitalMod.PrefVoiceLines.Value;
            // Only _sayOn is checked; _bcAllowed is switched together with it.
            if (_sayOn.activeSelf != voiceLines) { _sayOn.SetActive(voiceLines); _bcAllowed.SetActive(voiceLines); }
            Weapons();
            bool striking = State("Countdown") || State("Beam") || State("Charge") || State("Deploy") || State("Fall");
            // Guard runs after Weapons, so any Abort it sends is based on this frame's state.
            Guard(striking);
            Ground();

            // A finished strike uses up the locked beacon.
            bool live = State("Beam") || State("Impact");
            // When Beam or Impact ends in beacon mode, the locked beacon is used up and removed.
            if (_wasStriking && !live && _animator.GetInteger("BeaconMode") == (int)OrbitalMod.BeaconMode.Beacon && _target != null)
            {
                Remove(_target);
                _target = null;
            }
            _wasStriking = live;
        }
    }
}
