using Microsoft.Maui.Storage;
using NVorbis;
using Silk.NET.OpenAL;
using Device = Silk.NET.OpenAL.Device;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Client;

/// <summary>
/// Defines how the volume attenuates over distance for a spatial sound.
/// </summary>
public enum DistanceFalloff
{
    /// <summary>
    /// Volume fades out directly proportionally to the distance.
    /// </summary>
    Linear,

    /// <summary>
    /// Volume fades out along an inverse curve between the reference and maximum distance.
    /// </summary>
    Inverse
}

/// <summary>
/// Single static owner of the OpenAL device, context, source pool and decoded buffer cache. Each
/// per-source array below is indexed by the source's position in Sources, so one index always
/// refers to one pooled source.
/// </summary>
public static class AudioManager
{
    private static AL? Al = null;
    private static ALContext Alc = null;
    private static unsafe Device* PtrDevice;
    private static unsafe Silk.NET.OpenAL.Context* PtrContext;

    private static readonly HashSet<string> StoppedSounds = new();
    private static ConcurrentDictionary<string, uint> LoadedSounds = new();

    // OpenAL Source Pool (Using max 256 for maximum performance utilization)
    private const int MaxSources = 256;
    private static uint[]? Sources = null;

    private const float MinListenerMoveDistance = 0.1f;
    private const int AlcHrtfSoft = 0x1992;
    private const int AlcHrtfStatusSoft = 0x1993;
    private const int AlcTrue = 1;
    private const int AlcOutputModeSoft = 0x19AC;
    private const int AlcStereoHrtfSoft = 0x19B2;
    private const int AlPaused = 0x1013;

    /// <summary>
    /// These parallel arrays hold the state for the source at the same index in Sources. A reused
    /// source keeps its old values until ConfigureSourcePropertiesCore resets them.
    /// </summary>
    private static SoundGroup[] SourceGroups = new SoundGroup[MaxSources];
    private static float[] SourceBaseVolumes = new float[MaxSources];
    private static Vector3[] SourcePositions = new Vector3[MaxSources];
    private static bool[] Is3DSource = new bool[MaxSources];
    private static bool[] IsArea3D = new bool[MaxSources];
    private static bool[] IsLooping = new bool[MaxSources];
    private static DistanceFalloff[] SourceFalloffs = new DistanceFalloff[MaxSources];
    private static float[] SourceRefDistances = new float[MaxSources];
    private static float[] SourceMaxDistances = new float[MaxSources];
    private static float[] SourceCurrentVolumes = new float[MaxSources];

    // Anchor locations for dual-axis box positional averaging (Area3D)
    private static Vector3[] SourceMinPositions = new Vector3[MaxSources];
    private static Vector3[] SourceMaxPositions = new Vector3[MaxSources];

    // Stored tags for stopping/moving sounds (e.g. pet lung capacity sounds)
    private static string[] SourceTags = new string[MaxSources];

    // Fire-and-forget caching concurrency memory
    private static readonly HashSet<string> TaggedSoundLoadsInProgress = new();
    private static readonly HashSet<string> StoppedTaggedSounds = new();

    // Listener (Player) position in 3D space
    private static Vector3 ListenerPosition = new Vector3(0, 0, 0);
    private static float ListenerAngle = 0f;

    // Volume multipliers based on global settings (0.0f to 1.0f)
    public static float MusicVolume
    {
        get => field;
        // Every assignment is written straight to Preferences. The initialiser reads the stored
        // value once, when the type is first used.
        set { field = value; Preferences.Default.Set(nameof(MusicVolume), value); }
    } = Preferences.Default.Get(nameof(MusicVolume), 1.0f);

    public static float AmbienceVolume
    {
        get => field;
        set { field = value; Preferences.Default.Set(nameof(AmbienceVolume), value); }
    } = Preferences.Default.Get(nameof(AmbienceVolume), 1.0f);

    public static float PetVolume
    {
        get => field;
        set { field = value; Preferences.Default.Set(nameof(PetVolume), value); }
    } = Preferences.Default.Get(nameof(PetVolume), 0.6f);

    public static float SfxVolume
    {
        get => field;
        set { field = value; Preferences.Default.Set(nameof(SfxVolume), value); }
    } = Preferences.Default.Get(nameof(SfxVolume), 1.0f);

    /// <summary>
    /// Opens the default OpenAL Soft device with HRTF asked for (stereo HRTF output), makes its
    /// context current with the linear distance model that DistanceFalloff.Linear names, and fills
    /// the source pool. Until this has run every Play method returns at once.
    /// </summary>
    public static unsafe void Initialize()
    {
        if (Al != null) return;
        try
        {
            Alc = ALContext.GetApi(true);
            var al = AL.GetApi(true);
            PtrDevice = Alc.OpenDevice(string.Empty);
            if (PtrDevice == null)
            {
                Console.WriteLine("[AudioManager] No audio device could be opened.");
                return;
            }

            int* attributes = stackalloc int[] { AlcHrtfSoft, AlcTrue, AlcOutputModeSoft, AlcStereoHrtfSoft, 0 };
            PtrContext = Alc.CreateContext(PtrDevice, attributes);
            if (PtrContext == null || !Alc.MakeContextCurrent(PtrContext))
            {
                Console.WriteLine("[AudioManager] The OpenAL context could not be created.");
                return;
            }

            int hrtfStatus = 0;
            Alc.GetContextProperty(PtrDevice, (GetContextInteger)AlcHrtfStatusSoft, 1, &hrtfStatus);
            Console.WriteLine($"[AudioManager] OpenAL ready, HRTF status {hrtfStatus}");

            al.DistanceModel(DistanceModel.LinearDistanceClamped);
            Al = al;
            Sources = GenerateSourcesSafely();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[AudioManager] OpenAL is unavailable: " + ex.Message);
        }
    }

    /// <summary>
    /// Moves the listener (the player) and turns it to angleDegrees (0 = +Y, clockwise), then
    /// re-places every positioned source around it. Moves shorter than MinListenerMoveDistance
    /// without a turn are ignored.
    /// </summary>
    public static void UpdateListener(Vector3 position, float angleDegrees)
    {
        if (Vector3.Distance(position, ListenerPosition) < MinListenerMoveDistance && angleDegrees == ListenerAngle)
            return;
        ListenerPosition = position;
        ListenerAngle = angleDegrees;
        if (Al == null || Sources == null) return;
        for (int i = 0; i < Sources.Length; i++)
        {
            if (Is3DSource[i]) UpdateSource3DState(i);
        }
    }

    // Generates as many OpenAL sources as the driver allows, up to MaxSources
    private static unsafe uint[] GenerateSourcesSafely()
    {
        var validSources = new List<uint>(MaxSources);

        // 1. Reset any leftover AL error states globally first
        Al!.GetError();

        for (var i = 0; i < MaxSources; i++)
        {
            // 3. Ask about the generations as fast as your PC allows (up to 256)
            // Manually calling GenSource() is the most reliable way to test the limit
            uint source = Al.GenSource();

            // 4. Read the error register explicitly AFTER the hardware call returns
            AudioError error = Al.GetError();

            // 5. If the driver returned an error, or failed to generate an object, stop!
            if (error != AudioError.NoError || source == 0)
                break; // Hit the maximum hardware limit for the current audio chip or driver

            validSources.Add(source);
        }

        Console.WriteLine($"[AudioManager] Generated {validSources.Count} OpenAL sources (Target Max: {MaxSources})");
        return validSources.ToArray();
    }

    // Checks if a decoded .ogg audio buffer is already cached in our dictionary
    public static bool HasSound(string fileName) => LoadedSounds.ContainsKey(fileName);

    // Fire-and-forget caching step of .ogg from your bundled assets into memory
    public static async Task<bool> LoadSoundAsync(string fileName)
    {
        if (Al == null) return false;

        // 1. If we already have it in memory, return instantly
        if (LoadedSounds.ContainsKey(fileName))
            return true;

        try
        {
            // 1. Mod support: check for override in SoundPacks/{fileName} next to the application
            var modPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SoundPacks", fileName.Replace('/', Path.DirectorySeparatorChar));
            Stream fileStream;
            // Names containing ".mp3" never take a sound-pack override. They always come from the
            // packaged assets.
            if (!fileName.Contains(".mp3") && File.Exists(modPath))
            {
                fileStream = File.OpenRead(modPath);
            }
            else
            {
                // Fallback: read from bundled Raw assets
                fileStream = await PackagedAssets.OpenAsync(fileName);
            }

            using (fileStream)
            {
                // 2. Decompress the compressed OGG Vorbis bytes into raw 16-bit PCM memory
                using var memoryStream = new MemoryStream();
                await fileStream.CopyToAsync(memoryStream);

                // ToArray gives a separate array, so unmasking it in place does not touch the copy
                // stream.
                byte[] decryptedBytes = memoryStream.ToArray();

                // Check if it's an encrypted OGG file starting with our magic header: { 0xC5, 0xED, 0xED, 0xD9 }
                if (decryptedBytes.Length >= 4 && decryptedBytes[0] == 0xC5 && decryptedBytes[1] == 0xED && decryptedBytes[2] == 0xED && decryptedBytes[3] == 0xD9)
                {
                    const byte mask = 0x8A;
                    for (int i = 0; i < decryptedBytes.Length; i++)
                    {
                        decryptedBytes[i] = (byte)(decryptedBytes[i] ^ mask);
                    }
                }

                // NVorbis can read directly from the MemoryStream
                using var msFile = new MemoryStream(decryptedBytes);
                using var vorbis = new VorbisReader(msFile, true);

                // 3. Decode to floating point values
                float[] audioData = new float[vorbis.TotalSamples * vorbis.Channels];
                vorbis.ReadSamples(audioData, 0, audioData.Length);

                // 4. Main tracks are downmixed to a single mono track
                bool isMainTrackName = fileName.ToLower().Contains("_node_") || fileName.ToLower().Contains("_pet_")
                    || fileName.ToLower().Contains("_key3_") || fileName.ToLower().Contains("_key4_")
                    || fileName.ToLower().Contains("_key5_") || fileName.ToLower().Contains("_key6_")
                    || fileName.ToLower().Contains("_key7_");

                short[] buffer;
                BufferFormat format;

                if (vorbis.Channels == 2 && isMainTrackName)
                {
                    // Main Stereo Path: Downmix two channels into ONE mono track (L+R)/2
                    int monoLength = audioData.Length / 2;
                    buffer = new short[monoLength];
                    for (int i = 0; i < monoLength; i++)
                    {
                        float left = audioData[i * 2];
                        float right = audioData[i * 2 + 1];

                        float mix = (left + right) * 0.5f; // Downmix to true MONO (identical in both ears)
                        // Clamping keeps the short cast in range. 1.0 maps to 32767 and -1.0 to
                        // -32767.
                        if (mix > 1f) mix = 1f;
                        if (mix < -1f) mix = -1f;
                        buffer[i] = (short)(mix * 32767);
                    }
                    format = BufferFormat.Mono16; // Treat as single source output
                }
                else
                {
                    // Standard Mono Path
                    buffer = new short[audioData.Length];
                    for (int i = 0; i < audioData.Length; i++)
                    {
                        float val = audioData[i];
                        if (val > 1f) val = 1f;
                        if (val < -1f) val = -1f;
                        buffer[i] = (short)(val * 32767);
                    }
                    // More than two channels would still be labelled Stereo16 here.
                    format = vorbis.Channels == 1 ? BufferFormat.Mono16 : BufferFormat.Stereo16;
                }

                // 5. Upload raw samples directly to the OpenAL engine's sound memory (VRAM/RAM)
                uint alBuffer = Al.GenBuffer();
                Al.BufferData(alBuffer, format, buffer, vorbis.SampleRate);

                // 6. Add to dictionary. TryAdd handles race conditions fire-and-forget duplicates perfectly!
                bool added = LoadedSounds.TryAdd(fileName, alBuffer);
                if (!added)
                {
                    // Another task already loaded it; free this duplicate buffer immediately
                    Al.DeleteBuffer(alBuffer);
                    return true;
                }
            }

            return true;
        }
        catch (Exception)
        {
            // Fail silently so missing audio files do not shut down the frontend rendering loop
            return false;
        }
    }


    // 2. Efficiently calculate where the sound is supposed to be placed in the world
    private static Vector3 GetEffectivePosition(int index)
    {
        // Box X/Y coordinate positional averaging calculation
        float clampedX = Math.Max(SourceMinPositions[index].X, Math.Min(ListenerPosition.X, SourceMaxPositions[index].X));
        float clampedY = Math.Max(SourceMinPositions[index].Y, Math.Min(ListenerPosition.Y, SourceMaxPositions[index].Y));

        // Z coordinate (elevation) stays anchored at the top corner elevation
        return new Vector3(clampedX, clampedY, SourcePositions[index].Z);
    }

    // 4. Geometric distance math matching 2D map isometric calculations
    private static float GetEffectiveDistance(Vector3 p)
    {
        return Vector2.Distance(new Vector2(p.X, p.Y), new Vector2(ListenerPosition.X, ListenerPosition.Y));
    }

    // 5. Evaluates what distance we should use for this source
    private static float GetRelevantDistance(int index)
    {
        return GetEffectiveDistance(IsArea3D[index] ? GetEffectivePosition(index) : SourcePositions[index]);
    }

    // 6. The classic roll-off formula profiles
    private static float GetAttenuationPoint(float dist, float refDist, float maxDist)
    {
        // Past maxDist the gain drops to 0. At exactly maxDist it is still 1/(1+9)=0.1, so the
        // sound cuts out in one step.
        if (dist > maxDist)
            return 0f; // Out of hearing range, maximum 3D culling killed

        // The maxDist <= refDist test also prevents a division by zero or a negative span below.
        if (dist <= refDist || maxDist <= refDist)
            return 1f; // Inside base sound radius, full standard volume

        // Calculate normalized position over time/curvature space
        float normalizedDistance = (dist - refDist) / (maxDist - refDist);
        const uint rolloffFactor = 9;

        return 1f / (1f + (rolloffFactor * normalizedDistance));
    }

    private static float GetCategoryVolume(SoundGroup group)
    {
        // Groups other than Music and Ambience use the SFX setting.
        return group switch
        {
            SoundGroup.Music => MusicVolume,
            SoundGroup.Ambience => AmbienceVolume,
            _ => SfxVolume
        };
    }

    private static void ApplyToOpenAlSource(int index)
    {
        // Gain is the per-call volume times the category setting times the distance attenuation.
        // The attenuation stays 1 unless Inverse falloff recalculated it.
        float finalGain = SourceBaseVolumes[index] * GetCategoryVolume(SourceGroups[index]) * SourceCurrentVolumes[index];
        Al!.SetSourceProperty(Sources![index], SourceFloat.Gain, finalGain);
    }

    private static void UpdateSource3DState(int index)
    {
        UpdateRotatedPosition(index);

        // Linear sources only get a position update. OpenAL's own rolloff, with reference and max
        // distance, attenuates them.
        if (SourceFalloffs[index] != DistanceFalloff.Inverse)
            return;

        // Inline volume recalculation math
        SourceCurrentVolumes[index] = GetAttenuationPoint(
            GetRelevantDistance(index),
            SourceRefDistances[index],
            SourceMaxDistances[index]
        );
        ApplyToOpenAlSource(index);
    }

    // Configures sound parameters for an audio source
    private static void ConfigureSourcePropertiesCore(int index, SoundGroup group, float volume, bool loop, DistanceFalloff falloff, float refDist, float maxDist)
    {
        SourceGroups[index] = group;
        SourceBaseVolumes[index] = volume;
        IsLooping[index] = loop;
        SourceFalloffs[index] = falloff;
        SourceRefDistances[index] = refDist;
        SourceMaxDistances[index] = maxDist;
        SourceCurrentVolumes[index] = 1.0f;
        Is3DSource[index] = false;
        IsArea3D[index] = false;

        // Disable OpenAL native attenuation if we use inline Inverse distance falloff
        Al!.SetSourceProperty(Sources![index], SourceFloat.RolloffFactor,
            falloff == DistanceFalloff.Inverse ? 0.0f : 1.0f);
    }

    // Updates sound position with X/Y axis rotation calculation based on camera angle
    private static void UpdateRotatedPosition(int index)
    {
        var source = Sources![index];
        Vector3 effectivePos = IsArea3D[index] ? GetEffectivePosition(index) : SourcePositions[index];

        // Calculate relative distance and angle from listener center
        float dx = effectivePos.X - ListenerPosition.X;
        float dy = effectivePos.Y - ListenerPosition.Y;
        float distance2D = (float)Math.Sqrt(dx * dx + dy * dy);

        // If the sound is exactly at the player, just set it to zero-zero-zero (center)
        if (distance2D < 0.001f)
        {
            Al!.SetSourceProperty(source, SourceVector3.Position, new Vector3(0, 0, 0));
            return;
        }

        // Atan2(dx, dy) gives a clockwise bearing from +Y in degrees, minus the camera heading.
        // With heading 0, dx=0 and dy=10 give 0°. That yields rX=0 and rY=-10, which is straight
        // ahead in OpenAL's -Z. dx=10 and dy=0 give 90°, which is to the right.
        float relativeAngleRad = (float)((Math.Atan2(dx, dy) * 180.0 / Math.PI - ListenerAngle) * Math.PI / 180.0);

        // Calculate final rotated offsets scaled by original distance
        float rX = distance2D * (float)Math.Sin(relativeAngleRad);
        float rY = -distance2D * (float)Math.Cos(relativeAngleRad);

        // We keep zRelative at 0 because the 2D map view has a fixed elevation/height view angle
        float rZ = 0f;

        // Apply the rotated coordinates into the OpenAL hardware
        Al!.SetSourceProperty(source, SourceVector3.Position, new Vector3(rX, rZ, rY));
    }

    // Identifies an available inactive OpenAL source, or reclaims (stops) a distant 3D source if needed
    private static uint GetInactiveSourceOrStealDistant(float newDistance)
    {
        // A source that is neither playing nor paused counts as free. Its old tag is cleared so
        // tag operations do not reach it.
        foreach (var source in Sources!)
        {
            Al!.GetSourceProperty(source, GetSourceInteger.SourceState, out int state);
            if (state != (int)SourceState.Playing && state != (int)SourceState.Paused)
            {
                int idx = Array.IndexOf(Sources, source);
                if (idx >= 0) SourceTags[idx] = null!;
                return source;
            }
        }

        // Only reached when every source is busy.
        return StealDistantSource(newDistance);
    }

    // A source may be reclaimed only if it is a positioned, non-looping sound effect
    private static bool IsSourcePlaying3DNonLooping(int index)
    {
        // Only positioned, non-looping SFX can be interrupted. Music, ambience, loops and 2D
        // sounds are never stolen.
        return Is3DSource[index] && !IsLooping[index] && SourceGroups[index] == SoundGroup.Sfx;
    }

    // Stops the reclaimable source farthest from the listener, if it is farther than the new sound
    private static uint StealDistantSource(float newDistance)
    {
        int farthestIndex = -1;
        // Starting from newDistance means only a source strictly farther than the new sound is
        // stolen. A newDistance of 0 still lets any farther candidate be stolen.
        float maxDistanceFound = newDistance;

        for (int i = 0; i < Sources!.Length; i++)
        {
            if (IsSourcePlaying3DNonLooping(i))
            {
                float currentDist = GetRelevantDistance(i);
                if (currentDist > maxDistanceFound)
                {
                    farthestIndex = i;
                    maxDistanceFound = currentDist;
                }
            }
        }

        if (farthestIndex < 0)
        {
            Console.WriteLine("[AudioManager] All sources occupied; dropping new sound.");
            // 0 is the "no source" value. Every caller checks for it and drops the sound.
            return 0;
        }

        Al!.SourceStop(Sources[farthestIndex]);
        SourceTags[farthestIndex] = null!; // Clear the tag when reclaiming/stopping a source
        return Sources[farthestIndex];
    }

    // 1. Fire-and-forget to play a non-positional 2D sound (e.g. Menu sounds, alarms)
    public static void Play2D(string fileName, float volume = 1.0f, bool loop = false, SoundGroup group = SoundGroup.Sfx)
    {
        if (Al == null || Sources == null) return;

        // A new play request cancels an earlier stop for this name, so the load started below is
        // not discarded.
        lock (StoppedSounds)
        {
            StoppedSounds.Remove(fileName);
        }

        if (!LoadedSounds.TryGetValue(fileName, out uint buffer))
        {
            // The loader calls Play2D again once the buffer is cached, and that second call takes
            // the direct path below.
            _ = RequestAndPlaySoundAsync(fileName, volume, loop, group);
            // Non-blocking: load it into memory and play it once loading finishes
            return;
        }

        Console.WriteLine($"[AUDIO_TRACE] Play2D requested async memory buffer clone: '{fileName}' | Vol: {volume} | Loop: {loop} | Group: {group}");

        // Distance 0 means a 2D sound only steals a positioned SFX that is farther than 0.
        var source = GetInactiveSourceOrStealDistant(0f);
        if (source == 0)
        {
            return;
        }

        int index = Array.IndexOf(Sources, source);
        ConfigureSourcePropertiesCore(index, group, volume, loop, DistanceFalloff.Linear, 0f, 0f);
        Al.SetSourceProperty(source, SourceInteger.Buffer, buffer);
        ApplyToOpenAlSource(index);
        Al.SetSourceProperty(source, SourceFloat.Pitch, 1.0f);
        Al.SetSourceProperty(source, SourceBoolean.Looping, loop);
        // Relative at the origin keeps the sound on the listener whatever the camera position.
        Al.SetSourceProperty(source, SourceBoolean.SourceRelative, true); // 2D Sounds play directly beside listener
        Al.SetSourceProperty(source, SourceVector3.Position, new Vector3(0, 0, 0));

        Al.SourcePlay(source);
    }

    // 2. Fire-and-forget to play a 3D positioned sound at an absolute world pos
    public static void Play3D(string fileName, Vector3 position, float volume = 1.0f, float refDistance = 1.0f, float maxDistance = 50.0f, bool loop = false, SoundGroup group = SoundGroup.Sfx, string tag = null!, DistanceFalloff falloff = DistanceFalloff.Linear)
    {
        if (Al == null || Sources == null) return;

        // Clear tracking state memory locks early
        lock (StoppedSounds)
        {
            StoppedSounds.Remove(fileName);
            // A new play with this tag clears a stop that was recorded for an earlier load of it.
            if (tag != null!) StoppedTaggedSounds.Remove(tag);
        }

        if (!LoadedSounds.TryGetValue(fileName, out uint buffer))
        {
            // Cache active tag tracking so StopTagged can cancel the sound even while the file is loading from disk
            if (tag != null!)
            {
                lock (StoppedSounds)
                {
                    TaggedSoundLoadsInProgress.Add(tag);
                }
            }

            _ = RequestAndPlaySoundAsync(fileName, position, volume, refDistance, maxDistance, loop, group, tag, falloff);
            // Non-blocking: load it into memory and play it once loading finishes
            return;
        }

        // Looping sounds pass 0, so they can only take a source from a farther positioned SFX.
        var source = GetInactiveSourceOrStealDistant(loop ? 0f : GetEffectiveDistance(position));
        if (source == 0)
        {
            return;
        }

        int index = Array.IndexOf(Sources, source);
        ConfigureSourcePropertiesCore(index, group, volume, loop, falloff, refDistance, maxDistance);
        SourcePositions[index] = position;
        Is3DSource[index] = true;
        SourceTags[index] = tag;

        Al.SetSourceProperty(source, SourceInteger.Buffer, buffer);
        ApplyToOpenAlSource(index);
        Al.SetSourceProperty(source, SourceFloat.Pitch, 1.0f);
        Al.SetSourceProperty(source, SourceBoolean.Looping, loop);
        Al.SetSourceProperty(source, SourceBoolean.SourceRelative, false);

        // Calculate initial state so onscreen loop sounds spawn at correct volume immediately
        UpdateSource3DState(index);

        Al.SetSourceProperty(source, SourceFloat.ReferenceDistance, refDistance);
        Al.SetSourceProperty(source, SourceFloat.MaxDistance, maxDistance);

        Al.SourcePlay(source);
    }

    // 3. Fire-and-forget to play a 3D positioned sound on an AREA directly across the screen
    public static void PlayArea3D(string fileName, Vector3 minPos, Vector3 maxPos, float volume = 1.0f, float refDistance = 1.0f, float maxDistance = 50.0f, bool loop = false, SoundGroup group = SoundGroup.Sfx)
    {
        if (Al == null || Sources == null) return;

        lock (StoppedSounds) { StoppedSounds.Remove(fileName); }

        if (!LoadedSounds.TryGetValue(fileName, out uint buffer))
        {
            _ = RequestAndPlaySoundAsync(fileName, minPos, maxPos, volume, refDistance, maxDistance, loop, group);
            return;
        }

        var source = GetInactiveSourceOrStealDistant(0f);
        if (source == 0) return;

        int index = Array.IndexOf(Sources, source);
        ConfigureSourcePropertiesCore(index, group, volume, loop, DistanceFalloff.Linear, refDistance, maxDistance);
        // The stored centre is used when stealing, and its Z is used by GetEffectivePosition.
        SourcePositions[index] = new Vector3((minPos.X + maxPos.X) / 2f, (minPos.Y + maxPos.Y) / 2f, minPos.Z);
        Is3DSource[index] = true;
        IsArea3D[index] = true;
        SourceMinPositions[index] = minPos;
        SourceMaxPositions[index] = maxPos;

        Al.SetSourceProperty(source, SourceInteger.Buffer, buffer);
        ApplyToOpenAlSource(index);
        Al.SetSourceProperty(source, SourceFloat.Pitch, 1.0f);
        Al.SetSourceProperty(source, SourceBoolean.Looping, loop);
        Al.SetSourceProperty(source, SourceBoolean.SourceRelative, false);

        // Area sounds always use Linear falloff, so this call only sets the position.
        UpdateSource3DState(index);

        Al.SetSourceProperty(source, SourceFloat.ReferenceDistance, refDistance);
        Al.SetSourceProperty(source, SourceFloat.MaxDistance, maxDistance);

        Al.SourcePlay(source);
    }

    // Pushes master setting changes to currently playing active audio devices
    public static void UpdateActiveSourcesVolume(SoundGroup group)
    {
        if (Al == null || Sources == null) return;
        if (Sources == null) return;

        for (int i = 0; i < Sources.Length; i++)
        {
            var source = Sources[i];
            Al!.GetSourceProperty(source, GetSourceInteger.SourceState, out int state);
            // Paused sources are skipped. They keep the gain they had when paused.
            if (state == (int)SourceState.Playing && SourceGroups[i] == group)
            {
                ApplyToOpenAlSource(i);
            }
        }
    }

    public static bool IsSoundPlaying(string fileName)
    {
        if (Al == null || Sources == null) return false;

        if (!LoadedSounds.TryGetValue(fileName, out uint buffer)) return false;

        for (int i = 0; i < Sources.Length; i++)
        {
            var source = Sources[i];
            Al.GetSourceProperty(source, GetSourceInteger.Buffer, out int currentBuffer);
            // Every source using this buffer is checked. Any one of them playing counts.
            if (currentBuffer == (int)buffer)
            {
                Al.GetSourceProperty(source, GetSourceInteger.SourceState, out int state);
                if (state == (int)SourceState.Playing) return true;
            }
        }
        return false;
    }

    public static void SetSoundVolume(string fileName, float volume)
    {
        if (Al == null || Sources == null) return;

        if (!LoadedSounds.TryGetValue(fileName, out uint buffer)) return;

        for (int i = 0; i < Sources.Length; i++)
        {
            var source = Sources[i];
            Al.GetSourceProperty(source, GetSourceInteger.Buffer, out int currentBuffer);
            if (currentBuffer == (int)buffer)
            {
                Al.GetSourceProperty(source, GetSourceInteger.SourceState, out int state);
                // Paused sources take the new volume too, so they resume at it.
                if (state == (int)SourceState.Playing || state == (int)SourceState.Paused)
                {
                    SourceBaseVolumes[i] = volume;
                    ApplyToOpenAlSource(i);
                }
            }
        }
    }

    public static void StopSound(string fileName)
    {
        if (Al == null || Sources == null) return;

        lock (StoppedSounds)
        {
            // The name is recorded even when the file is not loaded yet, so a pending load sees it
            // and does not play.
            StoppedSounds.Add(fileName);
        }

        if (!LoadedSounds.TryGetValue(fileName, out uint buffer)) return;

        if (Sources != null)
        {
            foreach (var source in Sources)
            {
                Al.GetSourceProperty(source, GetSourceInteger.Buffer, out int currentBuffer);
                if (currentBuffer == (int)buffer)
                {
                    Al.SourceStop(source);
                }
            }
        }
    }

    // Stops all actively playing OpenAL sources that match the given string tag.
    public static void StopTagged(string tag)
    {
        if (Al == null || Sources == null) return;

        lock (StoppedSounds)
        {
            // A stop is only remembered for tags with a load in flight. Otherwise the loop below
            // handles already-playing sources.
            if (TaggedSoundLoadsInProgress.Contains(tag))
            {
                StoppedTaggedSounds.Add(tag);
            }
        }

        for (int i = 0; i < Sources.Length; i++)
        {
            if (SourceTags[i] == tag)
            {
                Al!.SourceStop(Sources[i]);
                // The tag is cleared so later MoveTagged and StopTagged calls skip this source.
                SourceTags[i] = null!;
            }
        }
    }

    // Moves all actively playing OpenAL sources that match the given string tag to a new 3D position.
    public static void MoveTagged(string tag, Vector3 position)
    {
        if (Al == null || Sources == null) return;

        for (int i = 0; i < Sources.Length; i++)
        {
            // The position is updated even if the source has stopped, as long as it still holds
            // the tag.
            if (SourceTags[i] == tag)
            {
                SourcePositions[i] = position;
                UpdateSource3DState(i);
            }
        }
    }

    public static void StopAllSounds()
    {
        if (Al == null || Sources == null) return;

        if (Sources != null)
        {
            foreach (var source in Sources)
            {
                Al.SourceStop(source);
            }
        }
    }

    public static unsafe void Destroy()
    {
        if (Al == null) return;

        // Sources and buffers are deleted while the context is still current. The context is then
        // destroyed before the device is closed.
        if (Sources != null)
        {
            for (int i = 0; i < Sources.Length; i++)
            {
                Al.DeleteSource(Sources[i]);
            }
        }

        foreach (var buffer in LoadedSounds.Values)
        {
            Al.DeleteBuffer(buffer);
        }
        LoadedSounds.Clear();

        if (PtrContext != null)
        {
            Alc.DestroyContext(PtrContext);
            PtrContext = null;
        }

        if (PtrDevice != null)
        {
            Alc.CloseDevice(PtrDevice);
            PtrDevice = null;
        }

        Al?.Dispose();
        Alc?.Dispose();
    }

    // fire-and-forget queue to load a 2D map music/UI track asynchronously
    private static async Task RequestAndPlaySoundAsync(string fileName, float volume, bool loop, SoundGroup group)
    {
        if (await LoadSoundAsync(fileName))
        {
            // Check whether the sound was stopped while it was loading
            bool wasStopped;
            lock (StoppedSounds)
            {
                // A stop issued during the load wins. Clearing it lets later plays of the same
                // name go ahead.
                wasStopped = StoppedSounds.Contains(fileName);
                if (wasStopped)
                {
                    // Clear it so it can be played by other objects later
                    StoppedSounds.Remove(fileName);
                }
            }

            // Cancel execution if the user navigated away or disabled music during disk read delays
            if (!wasStopped)
            {
                Play2D(fileName, volume, loop, group);
            }
        }
    }

    // fire-and-forget queue to load a 3D effect clip asynchronously at a given game coordinate
    private static async Task RequestAndPlaySoundAsync(string fileName, Vector3 position, float volume, float refDistance, float maxDistance, bool loop, SoundGroup group, string tag, DistanceFalloff falloff)
    {
        // Tag bookkeeping is cleared whether or not the load succeeded, so the in-progress set
        // does not keep failed tags.
        bool loaded = await LoadSoundAsync(fileName);

        bool wasTagStopped = false;
        if (tag != null)
        {
            lock (StoppedSounds)
            {
                TaggedSoundLoadsInProgress.Remove(tag);
                // Remove returns true only if StopTagged ran for this tag while it was loading.
                wasTagStopped = StoppedTaggedSounds.Remove(tag);
            }
        }

        if (loaded)
        {
            bool wasStopped;
            lock (StoppedSounds)
            {
                wasStopped = StoppedSounds.Contains(fileName);
                if (wasStopped)
                {
                    StoppedSounds.Remove(fileName);
                }
            }

            // Either a stop by name or a stop by tag cancels playback.
            if (!wasStopped && !wasTagStopped)
            {
                Play3D(fileName, position, volume, refDistance, maxDistance, loop, group, tag, falloff);
            }
        }
    }

    // fire-and-forget queue to load an Area3D effect clip asynchronously
    private static async Task RequestAndPlaySoundAsync(string fileName, Vector3 minPos, Vector3 maxPos, float volume, float refDistance, float maxDistance, bool loop, SoundGroup group)
    {
        if (await LoadSoundAsync(fileName))
        {
            bool wasStopped;
            lock (StoppedSounds)
            {
                wasStopped = StoppedSounds.Contains(fileName);
                if (wasStopped)
                {
                    StoppedSounds.Remove(fileName);
                }
            }

            if (!wasStopped)
            {
                PlayArea3D(fileName, minPos, maxPos, volume, refDistance, maxDistance, loop, group);
            }
        }
    }
}
