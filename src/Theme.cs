using UnityEngine;

namespace Dalek;

/// <summary>
/// His theme, heard by the local player alone: it loops while his body is locked on to someone and the
/// player is within ThemeRange of him, at ThemeVolume right beside him and fading to nothing at the range.
/// </summary>
internal sealed class Theme : MonoBehaviour
{
    private Body body = null!;
    private AudioSource source = null!;

    internal void Init(Body owner)
    {
        body = owner;
        // Not spatial: the fade is worked out here from the distance, so it doesn't pan.
        source = Sfx.Source(gameObject, Plugin.ThemeRange.Value, looped: true, spatial: false);
    }

    private void Update() => Safe.Run("theme", Play);

    private void Play()
    {
        PlayerAvatar me = PlayerAvatar.instance;
        AudioClip? clip = Sfx.One("theme");
        float range = Plugin.ThemeRange.Value;
        float distance = me ? Vector3.Distance(me.transform.position, body.transform.position) : float.PositiveInfinity;
        // A volume of 0 keeps it off altogether.
        if (!body.Locked || !clip || Plugin.ThemeVolume.Value <= 0f || distance >= range)
        {
            source.Stop();
            return;
        }
        source.volume = Plugin.ThemeVolume.Value * (1f - distance / range);
        if (!source.isPlaying)
        {
            source.clip = clip;
            source.Play();
        }
    }

    private void OnDisable()
    {
        if (source)
        {
            source.Stop();
        }
    }
}
