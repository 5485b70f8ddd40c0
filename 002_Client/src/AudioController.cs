/*
 * Turns player step results into sounds. Initialize subscribes StepHandler to PlayerController's
 * step event, and StepHandler then picks a wall sound for blocked moves, a quieter sound for wall
 * slides, a door sound, or a footstep. _lastPlayedDoor makes a door zone's sound play once on
 * entry; further steps inside that door play footsteps until a non-door step clears it. Footsteps
 * pick one of five numbered variants derived from the zone's footstep sound.
 */
using System;
using System.Numerics;

namespace Client;

#region AudioController
/// <summary>
/// Plays wall collision, door and footstep sounds in response to player movement.
/// </summary>
public static class AudioController
{
    /// <summary>
    /// Name of the door zone whose sound played last; null when the player is not in a door zone.
    /// </summary>
    private static string? _lastPlayedDoor;

    // Sound paths. A zone's footstep sound "sfx/footstep_grass.ogg" gives the variants
    // "sfx/footstep_grass_1.ogg" ... "_5.ogg".
    private const string ResolvedWallSound = "sfx/wall.ogg";
    private const string ResolvedNpcWallSound = "sfx/npc_wall.ogg";
    private const string DefaultFootstepPrefix = "sfx/footstep_default_";
    private const string FootstepReplaceFrom = ".ogg";
    private const string FootstepReplaceTo = "_";
    private const string FootstepExtension = ".ogg";

    /// <summary>
    /// NPC zones always get the NPC wall sound; other zones get their own WallSound, which may be
    /// null, as it is when zone is null.
    /// </summary>
    public static string WallSoundFor(MapZone zone)
    {
        if (zone?.Type == ZoneType.NPC) return ResolvedNpcWallSound;
        return zone?.WallSound;
    }

    /// <summary>
    /// Hooks into player step events to play collision, door and footstep sounds.
    /// </summary>
    public static void Initialize()
    {
        // Removing before adding keeps repeated Initialize calls from attaching the handler twice,
        // which would play each sound twice.
        PlayerController.OnPlayerStepped -= StepHandler;
        PlayerController.OnPlayerStepped += StepHandler;
        _lastPlayedDoor = null;
    }

    private static void StepHandler(object? sender, MoveResult result)
    {
        if (!result.IsSuccess)
        {
            // Blocked moves make no sound unless the result is marked as a first collision.
            if (result.IsFirstCollision)
            {
                if (result.IsEdgeCollision)
                {
                    // At the map edge, the map's edge wall sound is used when it is non-empty;
                    // otherwise the default wall sound is played at the intended position.
                    AudioManager.Play3D(
                        MapManager.EdgeWallSound(result.IntendedX, result.IntendedY, result.NewZ) is { Length: > 0 } edgeSnd ? edgeSnd : ResolvedWallSound,
                        new Vector3(result.IntendedX, result.IntendedY, result.NewZ),
                        1.0f,
                        1.0f,
                        50,
                        false,
                        SoundGroup.Sfx,
                        null,
                        DistanceFalloff.Linear
                    );
                }
                else if (!MapManager.IsLockedWarp(result.Zone))
                {
                    // Only reached when the zone is not a locked warp; locked warps play nothing
                    // here. An empty zone sound falls back to the default wall sound.
                    string wallSnd = WallSoundFor(result.Zone);
                    AudioManager.Play3D(
                        !string.IsNullOrEmpty(wallSnd) ? wallSnd : ResolvedWallSound,
                        new Vector3(result.IntendedX, result.IntendedY, result.NewZ),
                        1.0f,
                        1.0f,
                        50,
                        false,
                        SoundGroup.Sfx,
                        null,
                        DistanceFalloff.Linear
                    );
                }
            }
            return;
        }

        // A successful move outside every zone plays nothing.
        if (result.Zone == null) return;

        if (result.IsWallSliding)
        {
            // The slide sound plays at 0.3 volume, softer than the full-volume collision sounds,
            // at the wall's position rather than the player's.
            AudioManager.Play3D(
                !string.IsNullOrEmpty(result.SlidWallSound) ? result.SlidWallSound : ResolvedWallSound,
                new Vector3(result.SlidWallX, result.SlidWallY, result.NewZ),
                0.3f,
                1.0f,
                50,
                false,
                SoundGroup.Sfx,
                null,
                DistanceFalloff.Linear
            );
        }

        if (result.Zone.Type == ZoneType.Door)
        {
            // Moving straight from one door zone into a differently named one plays the new door's
            // sound, because only the name is compared.
            if (result.Zone.Name != _lastPlayedDoor)
            {
                AudioManager.Play2D(result.Zone.DoorSound, 1.0f, false, SoundGroup.Sfx);
                _lastPlayedDoor = result.Zone.Name;
            }
            else
            {
                HandleFootstep(result.Zone);
            }
            return;
        }

        // Clearing the name means the next entry into any door plays its sound again.
        _lastPlayedDoor = null;

        HandleFootstep(result.Zone);
    }

    private static void HandleFootstep(MapZone zone)
    {
        string floorPrefix = DefaultFootstepPrefix;
        if (!string.IsNullOrEmpty(zone.FootstepSound))
        {
            floorPrefix = zone.FootstepSound.Replace(FootstepReplaceFrom, FootstepReplaceTo);
        }

        // Random.Next's upper bound is exclusive, so step is 1 to 5. For example,
        // "sfx/footstep_grass.ogg" gives the prefix "sfx/footstep_grass_" and the path
        // "sfx/footstep_grass_3.ogg".
        int step = new Random().Next(1, 6);
        AudioManager.Play2D(floorPrefix + step + FootstepExtension, 1.0f, false, SoundGroup.Sfx);
    }

    /// <summary>
    /// Same variant choice as HandleFootstep, but it accepts a null zone and plays at a position
    /// with inverse distance falloff instead of as a 2D sound.
    /// </summary>
    public static void PlayFootstep3D(MapZone zone, Vector3 position, float volume = 1.0f)
    {
        string floorPrefix = DefaultFootstepPrefix;
        if (zone != null && !string.IsNullOrEmpty(zone.FootstepSound))
        {
            floorPrefix = zone.FootstepSound.Replace(FootstepReplaceFrom, FootstepReplaceTo);
        }

        int step = new Random().Next(1, 6);
        AudioManager.Play3D(floorPrefix + step + FootstepExtension, position, volume, 1.0f, 50, loop: false, SoundGroup.Sfx, null, DistanceFalloff.Inverse);
    }
}
#endregion
