/*
 * Samples keyframed bone channels each frame and writes them to the local transforms of a runtime
 * rig, cross-fading from the outgoing clip to the incoming one over a set time. Setup must run
 * first: it sizes the pose buffers from the pack's bone count and builds the name-to-index map
 * that Evaluate uses to route channels. Play swaps in a new clip and keeps the old one for the
 * fade. LateUpdate advances time, samples both clips into separate buffers and blends them onto
 * the bones by index.
 */
using KisameSurvivor.Data;
using System.Collections.Generic;
using UnityEngine;

namespace KisameSurvivor.Model
{
    /// <summary>
    /// Samples an extracted clip each frame and writes it to the runtime bone transforms.
    /// </summary>
    public sealed class KisameAnimDriver : MonoBehaviour
    {
        /// <summary>
        /// Bones are written by index, so rig bone i is expected to match pack bone i.
        /// </summary>
        KisameRigInstance _rig;
        KisameModelPack _pack;
        KisameClipSet _clips;
        KisameClip _current;
        float _time;
        bool _loop = true;
        float _speed = 1f;

        /// <summary>
        /// The outgoing clip is frozen at _prevTime during a fade, because LateUpdate never
        /// advances _prevTime.
        /// </summary>
        KisameClip _prev;
        float _prevTime;
        float _blendDuration;
        float _blendElapsed;

        /// <summary>
        /// Maps each bone name to its index in the pack arrays. A duplicate name keeps the later
        /// index.
        /// </summary>
        readonly Dictionary<string, int> _boneIdx = new Dictionary<string, int>();
        Vector3[] _workPos, _prevPos;
        Quaternion[] _workRot, _prevRot;
        Vector3[] _workScale, _prevScale;

        /// <summary>
        /// Returns an empty string when no clip is set, so callers can run string methods without a
        /// null check.
        /// </summary>
        public string CurrentClipName => _current?.Name ?? "";

        public void Setup(KisameRigInstance rig, KisameModelPack pack, KisameClipSet clips)
        {
            _rig = rig;
            _pack = pack;
            _clips = clips;
            int n = pack.BoneNames.Length;
            _workPos = new Vector3[n];
            _workRot = new Quaternion[n];
            _workScale = new Vector3[n];
            _prevPos = new Vector3[n];
            _prevRot = new Quaternion[n];
            _prevScale = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                _boneIdx[pack.BoneNames[i]] = i;
                _workPos[i] = pack.RestPos[i];
                _workRot[i] = pack.RestRot[i];
                _workScale[i] = pack.RestScale[i];
            }
        }

        public bool HasClip(string name) => _clips != null && !string.IsNullOrEmpty(name) && _clips.Clips.ContainsKey(name);

        public void Play(string clipName, bool loop = true, float speed = 1f, float crossFade = 0.12f, bool forceRestart = false)
        {
            if (_clips == null || string.IsNullOrEmpty(clipName)) return;
            if (!_clips.Clips.TryGetValue(clipName, out KisameClip clip)) { KisamePlugin.Log.LogWarning("[anim] missing clip " + clipName); return; }
            // Re-requesting the playing clip with the same loop mode only changes speed. Time
            // keeps running, so calling this every frame does not restart the clip.
            if (!forceRestart && ReferenceEquals(_current, clip) && _loop == loop) { _speed = speed; return; }
            // With no current clip, or a fade of 0.001 seconds or less, the clip snaps in with no
            // blend.
            if (_current != null && crossFade > 0.001f) { _prev = _current; _prevTime = _time; _blendDuration = crossFade; _blendElapsed = 0f; }
            else { _prev = null; _blendDuration = 0f; }
            // Speed has a floor of 0.05, so a requested 0 or a negative speed still moves time
            // forward at 0.05.
            _current = clip; _time = 0f; _loop = loop; _speed = Mathf.Max(0.05f, speed);
        }

        void LateUpdate()
        {
            // Nothing is written until Setup has run and a clip has been played.
            if (_rig == null || _pack == null || _current == null) return;
            float dt = Time.deltaTime;

            _time += dt * _speed;
            // A looping clip wraps by modulo: duration 1.0 and time 1.3 gives 0.3. A non-looping
            // clip clamps at its end and holds the last pose.
            if (_loop) { if (_current.Duration > 0.001f) _time %= _current.Duration; }
            else if (_time > _current.Duration) _time = _current.Duration;

            Evaluate(_current, _time, _workPos, _workRot, _workScale);

            float alpha = 1f;
            if (_prev != null && _blendDuration > 0.001f)
            {
                _blendElapsed += dt;
                // Fade progress uses raw frame time, not clip speed. For a 0.12 s fade, 0.06 s in
                // gives alpha 0.5. At 1 the previous clip is dropped.
                alpha = Mathf.Clamp01(_blendElapsed / _blendDuration);
                if (alpha < 1f) Evaluate(_prev, _prevTime, _prevPos, _prevRot, _prevScale);
                else _prev = null;
            }

            int bones = _rig.Bones.Length;
            for (int i = 0; i < bones; i++)
            {
                Transform b = _rig.Bones[i];
                if (!b) continue;
                // Bone 0 is reset to identity every frame, so any motion on the root channel is
                // discarded and the rig stays at the model origin.
                if (i == 0) { b.localPosition = Vector3.zero; b.localRotation = Quaternion.identity; b.localScale = Vector3.one; continue; }
                if (alpha < 1f)
                {
                    b.localPosition = Vector3.Lerp(_prevPos[i], _workPos[i], alpha);
                    b.localRotation = Quaternion.Slerp(_prevRot[i], _workRot[i], alpha);
                    b.localScale = Vector3.Lerp(_prevScale[i], _workScale[i], alpha);
                }
                else
                {
                    b.localPosition = _workPos[i];
                    b.localRotation = _workRot[i];
                    b.localScale = _workScale[i];
                }
            }
        }

        /// <summary>Sample <paramref name="clip"/> at <paramref name="t"/> into the output arrays.</summary>
        void Evaluate(KisameClip clip, float t, Vector3[] outPos, Quaternion[] outRot, Vector3[] outScale)
        {
            // Each bone starts from the rest pose, so a bone with no channel in this clip keeps
            // its rest transform.
            int bones = _pack.BoneNames.Length;
            for (int i = 0; i < bones; i++)
            {
                outPos[i] = _pack.RestPos[i];
                outRot[i] = _pack.RestRot[i];
                outScale[i] = _pack.RestScale[i];
            }

            foreach (KisameChannel ch in clip.Channels)
            {
                // Channels for bones the pack does not name are skipped.
                if (!_boneIdx.TryGetValue(ch.Bone, out int bi)) continue;
                int n = ch.Times.Length;
                if (n == 0) continue;
                // bracket
                int a, c;
                float u = 0f;
                // A time before the first key, or a channel with one key, uses key 0. A time after
                // the last key uses the last key. In both cases u stays 0.
                if (n == 1 || t <= ch.Times[0]) { a = c = 0; }
                else if (t >= ch.Times[n - 1]) { a = c = n - 1; }
                else
                {
                    int lo = 0, hi = n - 1;
                    // Binary search for the last key at or before t. For times [0, 0.5, 1, 1.5]
                    // and t 0.7 it ends at lo 1 and hi 2, and u = 0.2 / 0.5 = 0.4.
                    while (hi - lo > 1) { int mid = (lo + hi) >> 1; if (ch.Times[mid] <= t) lo = mid; else hi = mid; }
                    a = lo; c = hi;
                    float span = ch.Times[c] - ch.Times[a];
                    // A span below 1e-5 (keys at the same time) uses the earlier key and avoids
                    // dividing by zero.
                    u = span > 1e-5f ? (t - ch.Times[a]) / span : 0f;
                }

                // Type 0 is position (3 floats per key), type 1 is rotation (4 floats, in x, y, z,
                // w order), type 2 is scale (3 floats). Other types are ignored. If several
                // channels hit the same bone and type, the last one wins.
                if (ch.Type == 0)
                {
                    Vector3 va = new Vector3(ch.Values[a * 3], ch.Values[a * 3 + 1], ch.Values[a * 3 + 2]);
                    Vector3 vb = new Vector3(ch.Values[c * 3], ch.Values[c * 3 + 1], ch.Values[c * 3 + 2]);
                    outPos[bi] = u > 0f ? Vector3.Lerp(va, vb, u) : va;
                }
                else if (ch.Type == 1)
                {
                    Quaternion qa = new Quaternion(ch.Values[a * 4], ch.Values[a * 4 + 1], ch.Values[a * 4 + 2], ch.Values[a * 4 + 3]);
                    Quaternion qb = new Quaternion(ch.Values[c * 4], ch.Values[c * 4 + 1], ch.Values[c * 4 + 2], ch.Values[c * 4 + 3]);
                    outRot[bi] = u > 0f ? Quaternion.Slerp(qa, qb, u) : qa;
                }
                else if (ch.Type == 2)
                {
                    Vector3 va = new Vector3(ch.Values[a * 3], ch.Values[a * 3 + 1], ch.Values[a * 3 + 2]);
                    Vector3 vb = new Vector3(ch.Values[c * 3], ch.Values[c * 3 + 1], ch.Values[c * 3 + 2]);
                    outScale[bi] = u > 0f ? Vector3.Lerp(va, vb, u) : va;
                }
            }
        }
    }
}
