/*
 * Turns decoded character sound payloads into positioned jump sounds. Receive decodes each payload
 * into a concurrent queue of at most 128 entries. Update drains that queue, drops events whose
 * sequence is not newer than the last one seen for that character, and updates the static
 * counters. It then plays the jump clip on a temporary 3D emitter when the event lies within
 * Distance of this object. OnDestroy empties the queue, destroys live emitters and resets the
 * counters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public sealed class SoundPlayer : MonoBehaviour
{
    public static int ReceivedEvents { get; private set; }
    public static int PlayedEvents { get; private set; }
    public static int RemoteEvents { get; private set; }

    private readonly Dictionary<Guid, int> played = new();
    private readonly List<GameObject> emitters = new();

    private AudioClip jump;

    /// <summary>
    /// Unparseable, NaN or infinite settings give 35; other values are clamped to 5–100, so "250"
    /// yields 100.
    /// </summary>
    public static float Distance => float.TryParse(UserSettings.Get("ui", "audioDistance"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) && !float.IsNaN(value) && !float.IsInfinity(value) ? Mathf.Clamp(value, 5f, 100f) : 35f;

    private static readonly ConcurrentQueue<forever.RuntimeSupport.CharacterSound> pending = new();

    public static void Receive(byte[] payload)
    {
        try
        {
            var sound = forever.RuntimeSupport.CharacterSound.Decode(payload);
            if (pending.Count < 128) pending.Enqueue(sound);
            else forever.UnityLogger.UnityLogger.Warn("[SoundPlayer] Sound queue full.");
        }
        catch (FormatException exception)
        {
            forever.UnityLogger.UnityLogger.Warn($"[SoundPlayer] {exception.Message}");
        }
    }

    private void Awake()
    {
        jump = Resources.Load<AudioClip>("Audio/jumppp11");
        if (jump == null)
            forever.UnityLogger.UnityLogger.Error("[SoundPlayer] Missing jump audio Audio/jumppp11.");
    }

    private void Update()
    {
        emitters.RemoveAll(item => item == null);
        while (pending.TryDequeue(out var sound))
        {
            // Duplicate or out-of-order events for a character are skipped.
            if (played.TryGetValue(sound.CharacterId, out var lastSequence) && lastSequence >= sound.Sequence)
                continue;
            // Once 4096 characters are tracked, a new one clears all stored sequences.
            if (played.Count >= 4096 && !played.ContainsKey(sound.CharacterId)) played.Clear();
            played[sound.CharacterId] = sound.Sequence;
            // Counted before the clip and distance checks, so events that are not played still
            // count as received.
            ReceivedEvents++;
            if (sound.CharacterId.ToString() != NetEntityUpdateHandler.LocalCharacterId) RemoteEvents++;
            var position = forever.Terrain.Unity.FloatingOrigin.ToLocal(new Vector3(sound.X, sound.Y, sound.Z));
            if (jump == null) continue;
            // The comparison uses squares: with Distance 35, events farther than 1225 squared
            // units stay silent.
            if ((transform.position - position).sqrMagnitude > Distance * Distance) continue;
            var emitter = new GameObject("CharacterJumpAudio");
            emitter.transform.position = position;
            var source = emitter.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.clip = jump;
            source.spatialBlend = 1;
            source.dopplerLevel = 0;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1;
            source.maxDistance = Distance;
            source.Play();
            PlayedEvents++;
            emitters.Add(emitter);
            Destroy(emitter, jump.length + 0.1f);
        }
    }

    private void OnDestroy()
    {
        while (pending.TryDequeue(out _)) { }
        foreach (var emitter in emitters)
            if (emitter != null) Destroy(emitter);
        emitters.Clear();
        played.Clear();
        ReceivedEvents = PlayedEvents = RemoteEvents = 0;
    }
}
