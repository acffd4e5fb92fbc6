/*
 * Drives a model's skeleton from baked per-part bone data, showing either an action clip or, when
 * none plays, a locomotion clip. Awake groups skinned mesh renderers into parts, loads the
 * character data and starts on idle. The clip setters change playback state and call BeginBlend,
 * which snapshots each part's shown pose as the cross-fade source. LateUpdate advances frames at
 * 60 per second scaled by speed, then ApplyPose writes bones, fading in over BlendTime. Bat form
 * hides the rig root by zero scale, either at once or after a short mist delay, and spawns or
 * dismisses a bat swarm.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SlayerMod
{
    /// <summary>
    /// Drives the model's skeleton from baked clips.
    /// </summary>
    public class SlayerRig : MonoBehaviour
    {
        const float BlendTime = 0.05f;

        // Bone struct floats per bone: pos xyz, rot xyzw, scale xyz.
        const int Stride = 10;

        /// <summary>
        /// Hinge point one unit up in the root's local space, used by the pitch-only SetTilt.
        /// </summary>
        static readonly Vector3 TiltPivot = new Vector3(0f, 1f, 0f);

        /// <summary>
        /// One named mesh part: From is the pose at blend start and Current the last written pose,
        /// each holding Stride floats per bone; Active mirrors whether its renderers are enabled.
        /// </summary>
        class Part
        {
            public PartData Data;
            public Transform[] Bones;
            public List<GameObject> Renderers = new List<GameObject>();
            public float[] From;
            public float[] Current;
            public bool Active = true;
        }

        readonly List<Part> _parts = new List<Part>();
        CharacterData _data;

        ClipData _locomotion, _action;
        float _locoFrame, _actionFrame;
        float _locoSpeed = 1f, _actionSpeed = 1f;
        bool _locoLoop, _actionHold;
        /// <summary>
        /// Lets StopAction with an owner stop only the action that owner started; StopAction with
        /// no owner stops any action.
        /// </summary>
        object _actionOwner;

        float _blend;
        /// <summary>
        /// Cache of the last written clip and pose; -1 and null guarantee the first ApplyPose
        /// writes.
        /// </summary>
        int _lastPose = -1;
        ClipData _lastClip;
        float _freeze;

        public CharacterData Data => _data;
        public bool ActionPlaying => _action != null;
        public float ActionFrame => _actionFrame;

        Transform _root;

        // Bat-form cover: the mist plays, and once it has had time to build up the rig is
        // hidden (or shown again) behind it.
        const float MistCover = 0.08f;
        const float MistHeight = 1f;

        bool _batForm;
        float _switchAt;                   // time of next swap; 0 = idle

        public Transform Root => _root;

        public void SetTilt(float pitch)
        {
            SetTilt(Quaternion.Euler(-pitch, 0f, 0f), TiltPivot);
        }

        // The rotation comes pre-composed and the hinge pivot is caller-chosen.
        public void SetTilt(Quaternion rotation, Vector3 pivot)
        {
            _root.localRotation = rotation;
            // Offsets the root so the pivot stays put. Example: pitch 90 gives R·(0,1,0) =
            // (0,0,-1), so localPosition is (0,1,1), and the pivot maps back to (0,1,0).
            _root.localPosition = pivot - rotation * pivot;
        }

        // ============================ Bat form =========================
        public void SetBatForm(bool on, bool instant = false)
        {
            // An instant swap hides or shows the rig right away.
            if (instant)
            {
                // Applied before the same-state check, so an instant call also settles the scale
                // when the form is already set.
                _root.localScale = on ? Vector3.zero : Vector3.one;
            }
            if (on == _batForm)
            {
                return;
            }
            _batForm = on;
            SlayerAudio.Play(on ? "SE_BTL_SLY_00" : "SE_BTL_SLY_01", transform.position, 0.5f * SlayerPassive.Loudness);
            SlayerVfx.PlayMist(transform.position + Vector3.up * MistHeight, 1f);
            // Zero means no pending swap; otherwise LateUpdate applies the scale once Time.time
            // reaches this, 0.08 s after the mist starts.
            _switchAt = instant ? 0f : Time.time + MistCover;

            // The bat swarm makes the form real: the mist only covers the cut, while
            // the bats are the thing you actually see and hear.
            if (on)
            {
                _swarm = BatSwarm.Spawn(transform, 32);
            }
            else if (_swarm)
            {
                _swarm.Dismiss();
            }
        }

        BatSwarm _swarm;

        void Awake()
        {
            _root = transform.Find("Rig");
            var byName = new Dictionary<string, Part>();
            foreach (var smr in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // The key is the name before the first '#', so several renderers sharing a prefix
                // share one Part, with bones taken from the first one seen.
                var n = smr.name.Split('#')[0];
                if (!byName.TryGetValue(n, out var p))
                {
                    // The data is resolved once from the first part name, and every later part is
                    // looked up in that same data.
                    _data ??= CharacterData.OfPart(n);
                    var pd = _data.Parts[n];
                    p = new Part
                    {
                        Data = pd,
                        Bones = smr.bones,
                        From = new float[pd.BoneNames.Length * Stride],
                        Current = new float[pd.BoneNames.Length * Stride],
                    };
                    byName[n] = p;
                    _parts.Add(p);
                }
                p.Renderers.Add(smr.gameObject);
            }

            // Starting on idle means _locomotion is never null once LateUpdate runs. There is no
            // pose yet to blend from, so idle shows at once.
            SetLocomotion("idle", 1f, true);
            // BeginBlend set a blend; clearing it makes ApplyPose write idle's first pose at full
            // weight.
            _blend = 0f;
            ApplyPose(0f);
        }

        public void SetLocomotion(string clip, float speed = 1f, bool loop = true)
        {
            // Clamped so zero or negative speeds still advance; the speed is stored even when the
            // clip is unchanged, so calling every frame adjusts rate without restarting.
            speed = Mathf.Max(speed, 0.01f);
            _locoSpeed = speed;
            var next = _data.Clips[clip];
            // Re-requesting the current clip keeps its frame and loop flag.
            if (next == _locomotion) return;

            _locomotion = next;
            _locoLoop = loop;
            _locoFrame = 0f;
            // During an action the locomotion switches unseen without a blend; the fade happens
            // when StopAction ends the action.
            if (_action == null) BeginBlend();
        }

        public void PlayAction(string clip, float speed = 1f, bool hold = false, object owner = null)
        {
            // Bat form yields to every action.
            SetBatForm(false, true);

            // Every call restarts from frame 0, even for the clip already playing, and clears any
            // freeze.
            _actionOwner = owner;
            _action = _data.Clips[clip];
            _actionSpeed = Mathf.Max(speed, 0.01f);
            _actionFrame = 0f;
            _actionHold = hold;
            _freeze = 0f;
            BeginBlend();
        }

        public void StopAction(object owner = null)
        {
            // A mismatched owner leaves the action running, so a stale caller cannot cut off a
            // newer action.
            if (_action == null || (owner != null && owner != _actionOwner)) return;
            _action = null;
            BeginBlend();
        }

        public void SetActionFrame(float frame)
        {
            // Clearing the freeze lets the set frame show on the next LateUpdate.
            _actionFrame = frame;
            _freeze = 0f;
        }

        public void Freeze(float seconds)
        {
            // Keeps the longer wait: Freeze(0.1) with 0.2 s left changes nothing.
            _freeze = Mathf.Max(_freeze, seconds);
        }

        void BeginBlend()
        {
            foreach (var p in _parts)
                System.Array.Copy(p.Current, p.From, p.Current.Length);
            _blend = BlendTime;
            // Forces the next ApplyPose to write even if clip and pose index match.
            _lastClip = null;
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;

            // The cut: behind the cover, swap.
            if (_switchAt > 0f && Time.time >= _switchAt)
            {
                _switchAt = 0f;
                _root.localScale = _batForm ? Vector3.zero : Vector3.one;
            }

            // While frozen, frames, blend and bones all stay still; the bat swap above still runs.
            if (_freeze > 0f) { _freeze -= dt; return; }

            if (_action != null)
            {
                // At dt 1/60 and speed 1 this advances exactly one frame.
                _actionFrame += dt * 60f * _actionSpeed;
                if (_actionFrame >= _action.TotalFrames)
                {
                    // A held action sticks on its last frame; otherwise StopAction fades back to
                    // locomotion.
                    if (_actionHold) _actionFrame = _action.TotalFrames - 1;
                    else StopAction();
                }
            }

            _locoFrame += dt * 60f * _locoSpeed;
            // Only looping clips wrap; a one-shot locomotion frame keeps growing.
            if (_locoLoop) _locoFrame %= _locomotion.TotalFrames;

            ApplyPose(dt);
        }

        void ApplyPose(float dt)
        {
            var clip = _action ?? _locomotion;
            int pose = clip.PoseAtFrame(_action != null ? _actionFrame : _locoFrame);
            bool blending = _blend > 0f;
            // Without a blend in progress, an unchanged clip and pose leaves bones untouched.
            if (!blending && clip == _lastClip && pose == _lastPose) return;  // nothing moved
            _lastClip = clip;
            _lastPose = pose;

            if (blending) _blend -= dt;
            // Example: with 0.05 s blend and dt 0.016, the first frame leaves 0.034, so t = 0.32.
            float t = blending ? Mathf.Clamp01(1f - _blend / BlendTime) : 1f;

            foreach (var p in _parts)
            {
                // Parts missing from the clip's poses have their renderers disabled and bones not
                // written.
                bool show = clip.PartPoses.TryGetValue(p.Data.Name, out var data);
                if (show != p.Active)
                {
                    p.Active = show;
                    foreach (var r in p.Renderers) r.SetActive(show);
                }
                if (!show) continue;

                WriteBones(p, data, pose, t);
            }
        }

        static void WriteBones(Part part, float[] data, int pose, float t)
        {
            int n = part.Bones.Length;
            int src = pose * n * Stride;
            // Clamps to the last whole pose: 20 bones take 200 floats per pose, so pose 7 of a
            // 1000-float clip reads from 800, the fifth and final pose.
            if (src + n * Stride > data.Length) src = data.Length - n * Stride;

            var cur = part.Current;
            // Current holds the raw target; when blending it is overwritten below with the blended
            // value.
            System.Array.Copy(data, src, cur, 0, n * Stride);

            var from = part.From;
            for (int i = 0; i < n; i++)
            {
                int o = i * Stride;
                var pos = new Vector3(cur[o], cur[o + 1], cur[o + 2]);
                var rot = new Quaternion(cur[o + 3], cur[o + 4], cur[o + 5], cur[o + 6]);
                var sca = new Vector3(cur[o + 7], cur[o + 8], cur[o + 9]);

                if (t < 1f)
                {
                    pos = Vector3.Lerp(new Vector3(from[o], from[o + 1], from[o + 2]), pos, t);
                    rot = Quaternion.Slerp(new Quaternion(from[o + 3], from[o + 4], from[o + 5], from[o + 6]), rot, t);
                    sca = Vector3.Lerp(new Vector3(from[o + 7], from[o + 8], from[o + 9]), sca, t);
                    // Store the blend back so each frame picks up from where the blend got to —
                    // it doesn't restart from the original state every frame.
                    cur[o] = pos.x; cur[o + 1] = pos.y; cur[o + 2] = pos.z;
                    cur[o + 3] = rot.x; cur[o + 4] = rot.y; cur[o + 5] = rot.z; cur[o + 6] = rot.w;
                    cur[o + 7] = sca.x; cur[o + 8] = sca.y; cur[o + 9] = sca.z;
                }

                var b = part.Bones[i];
                b.localPosition = pos;
                b.localRotation = rot;
                b.localScale = sca;
            }
        }
    }
}
