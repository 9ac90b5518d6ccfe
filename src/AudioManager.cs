/*
 * Plays clips on this object's AudioSource whenever any code pushes one into the static PlayAudio
 * subject. Clips loaded from Resources are cached by path, so each path is loaded once.
 */
using System;
using R3;
using UnityEngine;

public class AudioManager : MonoBehaviour {
    /// <summary>
    /// Static, so the cache is shared by every instance and lives until the domain reloads; nothing
    /// removes entries.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, AudioClip> SharedClips = new();
    public static Subject<AudioClip> PlayAudio = new Subject<AudioClip>();
    private IDisposable _playAudioSubscription;
    private AudioSource _audioSource;

    private void OnEnable() {
        _audioSource = GetComponent<AudioSource>();
        // Every enabled instance subscribes, so with two enabled managers each pushed clip plays
        // twice. An AudioSource must sit on the same GameObject.
        _playAudioSubscription = PlayAudio.Subscribe(audioClip => { _audioSource.PlayOneShot(audioClip); });
    }

    private void OnDisable() {
        _playAudioSubscription.Dispose();
    }

    public static AudioClip GetOrLoadAudioClip(string path) {
        if (SharedClips.TryGetValue(path, out var clip))
            return clip;

        clip = Resources.Load<AudioClip>(path);
        // A missing resource throws instead of caching null, so later calls try the load again.
        if (clip == null)
            throw new Exception($"Failed to load audio clip at path: {path}");

        SharedClips.Add(path, clip);
        return clip;
    }
}
