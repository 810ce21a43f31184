using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace SelroDor
{
    // Click feedback: each affected chest plays its open sound and, for a
    // stack, a burst at its middle; a restock ends with a blue burst over the
    // player.
    internal static class StackifyEffects
    {
        internal enum Kind { Stack, Restock }
        internal struct Hit { public Container Chest; public int Count; }

        // Containers touched by a stack or restock this session.
        internal static readonly HashSet<Container> Used = new HashSet<Container>();

        /// <summary>
        /// The count of Sequence coroutines past their wait; it serialises the runs.
        /// </summary>
        private static int _playing;
        private static AudioSource _ui;
        private static GameObject _connection;
        private static bool _searched;

        // One chest at a time, the open chest first, then nearest the player,
        // 105-240ms apart after a 0.18s pause.
        internal static void Play(Kind kind, List<Hit> hits, Container open, Player player, bool chestButton)
        {
            // Destroyed chests are not recorded.
            foreach (Hit h in hits) if (h.Chest) Used.Add(h.Chest);
            if (hits.Count == 0 || !player) return;

            Vector3 from = player.transform.position;
            // The comparer assumes only one hit holds the open chest; two such entries would give
            // an inconsistent order.
            hits.Sort((a, b) =>
            {
                // A chest destroyed since the hits were gathered sorts last, unread.
                if (!a.Chest || !b.Chest) return (!a.Chest).CompareTo(!b.Chest);
                if (a.Chest == open) return -1;
                if (b.Chest == open) return 1;
                return (a.Chest.transform.position - from).sqrMagnitude
                    .CompareTo((b.Chest.transform.position - from).sqrMagnitude);
            });
            // The hits are copied to an array, so the caller may reuse or clear its list after
            // this call.
            Runner.Get().StartCoroutine(Sequence(kind, hits.ToArray(), player, chestButton));
        }

        private static IEnumerator Sequence(Kind kind, Hit[] hits, Player player, bool chestButton)
        {
            while (_playing > 0) yield return null; // back-to-back bursts line up end-on-end
            ++_playing;
            try
            {
                // Steps is unrolled here so the finally block always releases the count, including
                // when the coroutine is stopped or its host destroyed.
                foreach (object step in Steps(kind, hits, player)) yield return step;
            }
            finally { --_playing; }
        }

        private static IEnumerable Steps(Kind kind, Hit[] hits, Player player)
        {
            yield return new WaitForSecondsRealtime(0.18f);
            for (int i = 0; i < hits.Length; i++)
            {
                if (i > 0) yield return new WaitForSecondsRealtime(UnityEngine.Random.Range(0.105f, 0.24f));
                Container chest = hits[i].Chest;
                // A chest destroyed during the wait is skipped, and its slot's delay has already
                // passed.
                if (chest == null) continue;
                PlayContainerOpening(chest);
                if (kind == Kind.Stack) Burst(ChestPoint(chest));
            }
            if (kind == Kind.Restock && player != null)
            {
                yield return new WaitForSecondsRealtime(0.15f);
                // The player may be gone after the pause.
                if (player == null) yield break;
                Burst(player.GetCenterPoint(), blue: true);
            }
        }

        internal static void SpawnLocal(EffectList list, Vector3 pos, Quaternion rot)
        {
            SpawnLocal(list, pos, rot, null, 0f);
        }

        // Spawn every enabled prefab of an effect list locally. clips replace
        // their audio; a pitch above 0 scales their pitch range.
        internal static void SpawnLocal(EffectList list, Vector3 pos, Quaternion rot, AudioClip[] clips, float pitch = 0f)
        {
            if (list == null || list.m_effectPrefabs == null) return;
            foreach (EffectList.EffectData data in list.m_effectPrefabs)
            {
                if (data == null || !data.m_enabled || data.m_prefab == null) continue;
                PlayNow(data.m_prefab, pos, rot, clips, pitch);
            }
        }

        // Instantiate without network init, route the sounds to the GUI mixer
        // and play the PlayOnAwake sources now; destroyed after 10 s.
        internal static void PlayNow(GameObject prefab, Vector3 pos, Quaternion rot, AudioClip[] clips = null, float pitch = 0f)
        {
            if (prefab == null) return;
            // The flag has to be set while Instantiate runs so the copy is not initialised as a
            // networked object. The finally block clears it even if Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            GameObject obj;
            try { obj = UnityEngine.Object.Instantiate(prefab, pos, rot); }
            finally { ZNetView.m_forceDisableInit = false; }
            if (obj == null) return;
            foreach (ZSFX z in obj.GetComponentsInChildren<ZSFX>(true))
            {
                AudioSource src = z.GetComponent<AudioSource>();
                AudioMan man = AudioMan.instance;
                // Routing to the GUI mixer makes the sound follow the interface volume instead of
                // world audio.
                if (src != null && man != null) src.outputAudioMixerGroup = man.m_guiMixer;
                // Zero is written to lift the concurrency cap for these copies.
                z.m_maxConcurrentSources = 0;
                if (clips != null && clips.Length > 0) z.m_audioClips = clips;
                if (pitch > 0f) { z.m_minPitch *= pitch; z.m_maxPitch *= pitch; }
                // The delays are zeroed so each sound lines up with its burst.
                z.m_minDelay = z.m_maxDelay = 0f;
                if (z.m_playOnAwake && z.isActiveAndEnabled)
                {
                    // PlayOnAwake is cleared before playing so the sound does not also start on
                    // its own and play twice.
                    z.m_playOnAwake = false;
                    z.Play();
                }
            }
            UnityEngine.Object.Destroy(obj, 10f);
        }

        // 2D UI sound: a random clip of the prefab's first ZSFX at its own
        // pitch and volume range.
        internal static void PlayUi(GameObject sfxPrefab, float pitch = 1f)
        {
            ZSFX z = sfxPrefab != null ? sfxPrefab.GetComponentInChildren<ZSFX>(true) : null;
            if (z == null || z.m_audioClips == null || z.m_audioClips.Length == 0) return;
            AudioClip clip = z.m_audioClips[UnityEngine.Random.Range(0, z.m_audioClips.Length)];
            if (clip == null) return;
            // One shared 2D source is created lazily on the runner; PlayOneShot lets clips overlap
            // on it.
            if (_ui == null)
            {
                _ui = Runner.Get().gameObject.AddComponent<AudioSource>();
                _ui.playOnAwake = false;
                _ui.spatialBlend = 0f;
                _ui.bypassReverbZones = true;
                _ui.reverbZoneMix = 0f;
            }
            AudioMan man = AudioMan.instance;
            _ui.outputAudioMixerGroup = man != null ? man.m_guiMixer : null;
            // The random pitch from the ZSFX's range is multiplied by the caller's pitch, so 1
            // keeps the authored range.
            _ui.pitch = pitch * UnityEngine.Random.Range(z.m_minPitch, z.m_maxPitch);
            _ui.PlayOneShot(clip, UnityEngine.Random.Range(z.m_minVol, z.m_maxVol));
        }

        // Play every enabled entry's sound once, as UI
        internal static void PlayUi(EffectList effects)
        {
            if (effects == null || effects.m_effectPrefabs == null) return;
            foreach (EffectList.EffectData data in effects.m_effectPrefabs)
            {
                if (data == null || !data.m_enabled || data.m_prefab == null) continue;
                PlayUi(data.m_prefab, 1f);
            }
        }

        // The listener: the main camera, else the local player.
        internal static Vector3 Ear()
        {
            Camera cam = Utils.GetMainCamera();
            if (cam != null) return cam.transform.position;
            return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        }

        // Point on the ear->source line at most 1.5m out, keeping the
        // source's bearing.
        internal static Vector3 Near(Vector3 source)
        {
            Vector3 ear = Ear();
            Vector3 d = source - ear;
            float dist = d.magnitude;
            // A source at the listener has no usable direction, so the listener point is returned.
            if (dist < 0.01f) return ear;
            // Pulling the sound in to at most 1.5m keeps a far chest audible while keeping its
            // stereo side. A chest 10m east plays 1.5m east.
            return ear + d / dist * Mathf.Min(dist, 1.5f);
        }

        // The chest's own open effects with the scene's chest clips; when none
        // of them carries a sound of its own, a chest sound prefab plays too.
        private static void PlayContainerOpening(Container container)
        {
            if (container == null) return;
            AudioClip[] clips = ChestClips();
            EffectList open = container.m_openEffects;
            bool authored = false;
            // A chest counts as having its own sound only if an enabled prefab holds an enabled
            // PlayOnAwake ZSFX with clips. Only then can the fallback prefab be skipped.
            if (open != null && open.m_effectPrefabs != null)
                foreach (EffectList.EffectData data in open.m_effectPrefabs)
                {
                    if (data == null || !data.m_enabled || data.m_prefab == null) continue;
                    foreach (ZSFX z in data.m_prefab.GetComponentsInChildren<ZSFX>(true))
                        if (z != null && z.enabled && z.m_playOnAwake && z.m_audioClips != null && z.m_audioClips.Length > 0) { authored = true; break; }
                    if (authored) break;
                }
            Vector3 pos = Near(container.transform.position);
            Quaternion rot = container.transform.rotation;
            SpawnLocal(open, pos, rot, clips);
            // The fallback prefab is only known after ChestClips has run, which it has by this
            // point.
            if (!authored && _chestSoundPrefab != null) PlayNow(_chestSoundPrefab, pos, rot, clips);
        }

        private static AudioClip[] _chestClips;
        // A PlayOnAwake ZSFX prefab from the scene's chests.
        private static GameObject _chestSoundPrefab;

        // All clips of the scene's chest open effects, collected once.
        private static AudioClip[] ChestClips()
        {
            // The result is cached after the first scan, even when it is empty. While the scene is
            // missing, null is returned and the next call scans again.
            if (_chestClips != null || ZNetScene.instance == null) return _chestClips;
            List<AudioClip> all = new List<AudioClip>();
            HashSet<AudioClip> seen = new HashSet<AudioClip>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null || prefab.name.IndexOf("chest", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (prefab.GetComponent<Piece>() == null) continue;
                Container cont = prefab.GetComponent<Container>();
                if (cont == null || cont.m_openEffects == null || cont.m_openEffects.m_effectPrefabs == null) continue;
                foreach (EffectList.EffectData data in cont.m_openEffects.m_effectPrefabs)
                {
                    if (data == null || !data.m_enabled || data.m_prefab == null) continue;
                    foreach (ZSFX z in data.m_prefab.GetComponentsInChildren<ZSFX>(true))
                    {
                        if (z.m_audioClips == null || z.m_audioClips.Length == 0) continue;
                        // The first PlayOnAwake sound prefab found becomes the fallback for chests
                        // with silent open effects.
                        if (_chestSoundPrefab == null && z.m_playOnAwake) _chestSoundPrefab = data.m_prefab;
                        foreach (AudioClip clip in z.m_audioClips)
                            if (clip != null && seen.Add(clip)) all.Add(clip);
                    }
                }
            }
            _chestClips = all.ToArray();
            return _chestClips;
        }

        // A short-lived copy of the burst, destroyed after 3 s.
        private static void Burst(Vector3 pos, bool blue = false)
        {
            GameObject proto = blue ? BluePoff() : Poff();
            if (proto == null) return;
            GameObject burst = UnityEngine.Object.Instantiate(proto, pos, Quaternion.identity);
            // The template is inactive, so each copy has to be activated to play.
            burst.SetActive(true);
            UnityEngine.Object.Destroy(burst, 3f);
        }

        // The burst template: an inactive copy of the station connection
        // effect keeping only its 'poff' child. Shared - never destroy it.
        private static GameObject _poff;
        private static GameObject _poffBlue;

        private static GameObject Poff()
        {
            if (_poff != null) return _poff;
            GameObject conn = Connection();
            if (conn == null) return null;
            _poff = UnityEngine.Object.Instantiate(conn);
            _poff.SetActive(false);
            _poff.name = "NorveRoBurst";
            UnityEngine.Object.DontDestroyOnLoad(_poff);
            // The children are walked from the end so destroying one does not shift the indices
            // still to visit.
            for (int i = _poff.transform.childCount - 1; i >= 0; i--)
            {
                if (_poff.transform.GetChild(i).name != "poff") UnityEngine.Object.DestroyImmediate(_poff.transform.GetChild(i).gameObject);
            }
            _poff.transform.localScale = Vector3.one;
            return _poff;
        }

        // A blue-tinted copy of the burst template, never destroyed.
        private static GameObject BluePoff()
        {
            if (_poffBlue != null) return _poffBlue;
            GameObject poff = Poff();
            if (poff == null) return null;
            _poffBlue = UnityEngine.Object.Instantiate(poff);
            _poffBlue.SetActive(false);
            _poffBlue.name = "NorveRoBurstBlue";
            UnityEngine.Object.DontDestroyOnLoad(_poffBlue);
            _poffBlue.transform.localScale = poff.transform.localScale;
            MakeBlue(_poffBlue);
            return _poffBlue;
        }

        // Connection prefab of a station extension that carries a poff child,
        // preferring vfx_ExtensionConnection; searched once.
        private static GameObject Connection()
        {
            // Searched at most once, and only once the scene exists; a miss is not retried.
            if (_connection != null || _searched || ZNetScene.instance == null) return _connection;
            _searched = true;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                StationExtension ext = prefab.GetComponent<StationExtension>();
                if (ext == null || ext.m_connectionPrefab == null || ext.m_connectionPrefab.transform.Find("poff") == null) continue;
                _connection = ext.m_connectionPrefab;
                // Any qualifying prefab is kept, but the named one ends the search, so it wins
                // when present.
                if (_connection.name == "vfx_ExtensionConnection") break;
            }
            return _connection;
        }

        internal static readonly Color Blue = new Color(0.376f, 0.66f, 0.897f, 1f); // #60A8E5

        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        // Emissive materials are copied per distinct material and recoloured
        // to Blue at their own brightness; the originals are not mutated.
        // Lights take Blue too.
        private static void MakeBlue(GameObject go)
        {
            Dictionary<Material, Material> blues = new Dictionary<Material, Material>();
            // Materials are shared through a dictionary, so each source material is copied once.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null || !m.HasProperty(EmissionId)) continue;
                    if (!blues.TryGetValue(m, out Material b))
                    {
                        b = new Material(m);
                        b.name = m.name + " (Stackify blue)";
                        Color hdr = m.GetColor(EmissionId);
                        // The blue is scaled so its brightest channel equals the original's
                        // brightest channel. For an emission peak of 4, k = 4/0.897 ≈ 4.46.
                        float hdrMax = Mathf.Max(hdr.r, Mathf.Max(hdr.g, hdr.b));
                        // A material with black emission keeps its copied colour.
                        if (hdrMax > 0f)
                        {
                            float k = hdrMax / Mathf.Max(Blue.r, Mathf.Max(Blue.g, Blue.b));
                            b.SetColor(EmissionId, new Color(Blue.r * k, Blue.g * k, Blue.b * k, hdr.a));
                        }
                        blues[m] = b;
                    }
                    mats[i] = b;
                }
                // The whole array is reassigned, because editing the array sharedMaterials returns
                // does not change the renderer.
                r.sharedMaterials = mats;
            }
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
                l.color = new Color(Blue.r, Blue.g, Blue.b, l.color.a);
        }

        // The middle of the chest's collider, raised by half its half-height;
        // without a collider, half a metre above the chest.
        private static Vector3 ChestPoint(Container c)
        {
            Collider collider = c.GetComponentInChildren<Collider>();
            if (collider == null) return c.transform.position + Vector3.up * 0.5f;
            Bounds b = collider.bounds;
            // For a collider spanning 0 to 2m in height the point is at 1.5m.
            return b.center + Vector3.up * b.extents.y * 0.5f;
        }

        // Hidden persistent host for the coroutines and the UI audio source.
        internal sealed class Runner : MonoBehaviour
        {
            private static Runner _instance;

            internal static Runner Get()
            {
                if (_instance != null) return _instance;
                GameObject go = new GameObject("NorveRoRunner");
                DontDestroyOnLoad(go);
                // The host is hidden and kept across scene loads, so the coroutines and UI source
                // survive scene changes.
                go.hideFlags = HideFlags.HideAndDontSave;
                _instance = go.AddComponent<Runner>();
                return _instance;
            }
        }
    }
}
