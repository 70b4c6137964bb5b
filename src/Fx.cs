using System;
using System.Linq;
using UnityEngine;

namespace Dalek;

// Nothing here comes from the asset bundle. It's all generated at runtime so the mod
// ships as one file and works the same for everyone. If a shader or texture is missing
// we fall back rather than leaving anything pink.
internal static class Fx
{
    internal static Texture2D BeamTexture, CrackleTexture, GlowTexture, SoftTexture, ScorchTexture;
    internal static Material ScorchMaterial;
    internal static readonly int Tint = Shader.PropertyToID("_TintColor");

    static Shader additive, alpha, standardParticles;

    internal static void Init()
    {
        // A destroyed texture also tests false here, so Init rebuilds everything rather than
        // handing out dead references.
        if (BeamTexture) return;

        // Every loaded shader, by exact name. The game ships its effects shaders in the
        // Legacy Shaders bundle and R.E.P.O. unloads it, so the stock "Legacy
        // Shaders/Particles/..." names don't exist at runtime even though
        // Shader.Find("Standard") does. Looping over what's actually loaded is the only
        // way to see those names - runtime shader compilation would need the editor-only
        // ShaderUtil API.
        var loaded = Resources.FindObjectsOfTypeAll<Shader>();
        // Shader.Find is tried first. The scan matches exact names only and skips destroyed
        // entries.
        Shader Find(string name) => Shader.Find(name) ?? Array.Find(loaded, x => x && x.name == name);

        additive = Find("Legacy Shaders/Particles/Additive") ?? Find("Mobile/Particles/Additive");
        // Fallback additive (for particles): Particles/Standard Unlit in additive mode
        // (emission pinned to white, blend One One). The full Standard shader needs an
        // environment reflection cube the game doesn't ship, so that one samples pink.
        // Bright particles still want the full intensity range, so it keeps HDR.
        standardParticles = additive ? null : Find("Particles/Standard Unlit");
        // Sprites/Default is HDR, so its brightness scale on its own is only about three.
        // What made the old flame fireballs glow was an extra 0.5 tint piled on top, which
        // brought them into the range that bloom reacts to. So the fallback has to get the
        // same tint rather than being used as-is.
        additive ??= standardParticles ?? Shader.Find("Sprites/Default");
        alpha = Find("Legacy Shaders/Particles/Alpha Blended") ?? Find("Mobile/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default");

        Plugin.Debug("glow shaders: " + additive?.name + ", " + alpha?.name + "; particle shaders loaded: " +
            string.Join(", ", loaded.Where(x => x && x.name.Contains("Particle")).Select(x => x.name).Distinct()));

        BeamTexture = new Texture2D(4, 64, TextureFormat.RGBA32, false) { name = "Dalek beam", wrapMode = TextureWrapMode.Clamp };
        for (var y = 0; y < 64; y++)
        {
            var across = Mathf.Abs(y / 63f - 0.5f) * 2f;  // 0 at the axis, 1 at the edge of the beam
            var core = Mathf.Exp(-across * across * 40f);
            var halo = Mathf.Exp(-across * across * 4f);
            // On the axis this is about 0.6 + 1, clamped to 1. At the edge (across = 1) it is
            // about 0.6 × e^-4 ≈ 0.011, so the beam fades almost to nothing.
            var intensity = Mathf.Clamp01(0.6f * halo + core);
            var pixel = new Color(1, 1, 1, intensity);
            for (var x = 0; x < 4; x++) BeamTexture.SetPixel(x, y, pixel);
        }
        BeamTexture.Apply();

        CrackleTexture = new Texture2D(64, 32, TextureFormat.RGBA32, false) { name = "Dalek crackle", wrapModeU = TextureWrapMode.Repeat, wrapModeV = TextureWrapMode.Clamp };
        for (var x = 0; x < 64; x++)
        {
            var around = x / 64f * Mathf.PI * 2f;
            // Irregular bolts rather than neat sections, so the pulses of it jump about.
            var bolts = 0.55f + 0.45f * Mathf.Sin(around * 3f) * Mathf.Sin(around * 7f + 1.3f)
                      + 0.15f * Mathf.Sin(around * 13f);
            for (var y = 0; y < 32; y++)
            {
                var across = Mathf.Abs(y / 31f - 0.5f) * 2f;
                var strength = Mathf.Exp(-across * across * 5f) * Mathf.Clamp01(bolts);
                // Straight maps (s, 0.25s, 0.15s) to rgb (1, 0.25, 0.15) with alpha s, so the hue
                // stays fixed and only the coverage varies.
                CrackleTexture.SetPixel(x, y, Straight(new Color(strength, strength * 0.25f, strength * 0.15f)));
            }
        }
        CrackleTexture.Apply();

        // These go into an HDR particle shader, so their colour is multiplied by the
        // shader's intensity (4.6) and can go well past 1. Writing them into an ARGBHalf
        // target also stores whatever is in the RGB channels under a zero alpha, and
        // bilinear filtering then bleeds that into the additive particles as a grey haze.
        // So everything is made straight-alpha: the colour carries the intensity and alpha
        // the coverage, and nothing is stored as both at once.
        GlowTexture = Radial("glow", d =>
        {
            var core = Mathf.Pow(Mathf.Clamp01(1f - d), 2.2f);
            // At d = 0 all three channels are 1, giving white. At d = 0.2, core ≈ 0.61 and
            // Straight gives about (1, 0.30, 0.20) at alpha 0.61, so a white-hot centre turns red
            // within a short radius.
            return Straight(new Color(core, Mathf.Exp(-d * d * 30f) * core, Mathf.Exp(-d * d * 40f) * core));
        });
        SoftTexture = Radial("soft", d => new Color(1, 1, 1, Mathf.Pow(Mathf.Clamp01(1f - d), 2f)));
        ScorchTexture = Radial("scorch", d => new Color(0, 0, 0, 0.9f * Mathf.Pow(Mathf.Clamp01(1f - d), 1.2f)));
        ScorchMaterial = new Material(alpha)
        {
            name = "Dalek scorch", mainTexture = ScorchTexture,
            // Drawn over the wall a little after it's already rendered.
            renderQueue = 3000,
        };
        ScorchMaterial.SetColor(Tint, new Color(0.5f, 0.5f, 0.5f, 0.5f));
    }

    // Converts a colour whose value runs to several times 1 into a straight-alpha one
    // that the shader's intensity setting can carry instead.
    static Color Straight(Color glow)
    {
        var brightest = Mathf.Max(glow.r, Mathf.Max(glow.g, glow.b));
        // Near-black returns fully transparent, which also avoids dividing by zero. For example
        // (0.5, 0.125, 0.075) becomes (1, 0.25, 0.15, 0.5).
        return brightest < 0.0001f ? new Color(0, 0, 0, 0) : new Color(glow.r / brightest, glow.g / brightest, glow.b / brightest, brightest);
    }

    static Texture2D Radial(string name, Func<float, Color> colour)
    {
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Dalek " + name, wrapMode = TextureWrapMode.Clamp };
        for (var y = 0; y < 64; y++)
        for (var x = 0; x < 64; x++)
        {
            // d is 0 at the centre, 1 at the edge of the inscribed circle and about 1.41 in the
            // corners. Every Radial callback clamps 1 - d, so the corners come out empty.
            var d = new Vector2(x / 63f - 0.5f, y / 63f - 0.5f).magnitude * 2f;
            texture.SetPixel(x, y, colour(d));
        }
        texture.Apply();
        return texture;
    }

    internal static Material Additive(Texture texture, float tint = 0.5f)
    {
        var material = new Material(additive)
        {
            mainTexture = texture,
            // Transparent+100, well above the stock transparent range (2950-3000) so
            // these never fall behind other see-through surfaces.
            renderQueue = 3100,
        };
        // The tint lives in the shaders as a value that runs well past 1, which bloom
        // then pushes back to white everywhere it overlaps. These starting values fit
        // comfortably inside what R.E.P.O. uses for its own effects, which it says is
        // mid-grey. SetTint can still make a whole pulse brighter in its final stretch.
        material.SetColor(Tint, new Color(tint, tint, tint, 0.5f));
        // Sprites/Default has no _TintColor, so the tint goes through its main colour instead.
        // Doubling it makes the default 0.5 come out as white.
        if (additive && additive.name == "Sprites/Default")
            material.color = new Color(tint * 2f, tint * 2f, tint * 2f, 1f);
        if (additive == standardParticles)
        {
            // Standard Unlit's Additive blend keeps its alpha in the equation, so anything
            // that doesn't fade with the particles goes square once it clears.
            material.SetOverrideTag("RenderType", "Transparent");
            material.SetFloat("_Mode", 4);
            material.SetInt("_BlendOp", (int)UnityEngine.Rendering.BlendOp.Add);
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            // With depth writes off, overlapping glows don't hide each other.
            material.SetInt("_ZWrite", 0);
            material.EnableKeyword("_ALPHABLEND_ON");
            material.SetColor("_Color", new Color(tint * 2f, tint * 2f, tint * 2f, 1f));
        }
        return material;
    }

    // Recolours a material made by Additive or Quad and shared between every dalek - so
    // only ever changed by a pulse's own final stretch, and put back to the pale blue
    // before the next firing.
    internal static void SetTint(Material m, Color c)
    {
        m.SetColor(Tint, c);
        // This has to stay in step with Additive: the same ×2 mapping for each fallback, so one
        // tint value looks the same whichever shader was found.
        if (additive == standardParticles)
            m.SetColor("_Color", c * 2f);
        else if (additive && additive.name == "Sprites/Default")
            m.color = c * 2f;
    }

    static Mesh quad;

    // A single quad in the X-Y plane facing down its local +Z, as a MeshRenderer - for
    // anything that needs to stretch between two points without a particle system per
    // shot.
    internal static GameObject Quad(string name, Transform parent, Material material)
    {
        // One mesh is built lazily and shared by every quad, and it is rebuilt if it has been
        // destroyed.
        if (!quad)
        {
            quad = new Mesh { name = "Dalek quad" };
            quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) };
            quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            quad.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            quad.RecalculateBounds();
        }
        var go = new GameObject(name);
        // Passing false keeps the local transform at identity, so the object starts at the
        // parent's origin.
        go.transform.SetParent(parent, false);
        var filter = go.AddComponent<MeshFilter>();
        filter.sharedMesh = quad;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return go;
    }

    internal static ParticleSystem Sparks(Transform parent, Color hot, Color warm, Color cool)
    {
        var ps = System(parent, "Sparks", Additive(SoftTexture), 600);
        var main = ps.main;
        main.gravityModifier = 1f;
        var colour = ps.colorOverLifetime;
        colour.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(hot, 0f), new GradientColorKey(warm, 0.3f), new GradientColorKey(cool, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
        colour.color = gradient;
        var collision = ps.collision;
        collision.enabled = true;
        collision.type = ParticleSystemCollisionType.World;
        // Each hit removes 60% of a spark's speed, and lifetimeLoss takes a fifth of its lifetime,
        // so sparks settle after a few bounces.
        collision.dampen = 0.6f;
        collision.bounce = 0.3f;
        collision.lifetimeLoss = 0.2f;
        collision.quality = ParticleSystemCollisionQuality.Low;
        return ps;
    }

    internal static ParticleSystem Smoke(Transform parent)
    {
        // Queue 3050 comes after the stock transparent range but before the additive glows at
        // 3100, so glows draw on top of the smoke.
        var material = new Material(alpha) { mainTexture = SoftTexture, renderQueue = 3050 };
        material.SetColor(Tint, new Color(0.12f, 0.1f, 0.1f, 0.35f));
        var ps = System(parent, "Smoke", material, 80);
        var size = ps.sizeOverLifetime;
        size.enabled = true;
        // Size scales from 0.4 to 1.6 times startSize, so a 0.3 puff grows from 0.12 to 0.48.
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.4f, 1f, 1.6f));
        var colour = ps.colorOverLifetime;
        colour.enabled = true;
        // Starts at zero rather than 0.8. MotionVectorGenerationMode.ForceNoMotion
        // (in Annihilate) only covers the Mesh, Trail and Line renderer modes, and
        // Unity's particle renderer ships its own shader pass tag "MotionVectors"
        // alongside the normal ones. During the first frame or so of a particle's
        // life it can move from under its emission point, and exactly there its
        // alpha is still near zero, so the tag claims a whole-mesh motion vector for
        // a surface that would have been invisible anyway. Coats the sprite in the
        // trail-by-self-reprojection thing the game's motion blur does with no object
        // to backtrack through. Starting from invisible keeps the particle as
        // see-through as it already was.
        var gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.8f, 0.2f), new GradientAlphaKey(0f, 1f) });
        colour.color = gradient;
        return ps;
    }

    static ParticleSystem System(Transform parent, string name, Material material, int max)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var ps = go.AddComponent<ParticleSystem>();
        // Clearing straight away drops anything the new system would otherwise start with before
        // its modules are configured.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.playOnAwake = false;
        main.loop = false;
        // Particles stay where they were emitted when the parent moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = max;
        var emission = ps.emission;
        // With emission and shape both off, particles come only from the Emit calls below and
        // appear exactly at the position given.
        emission.enabled = false;
        var shape = ps.shape;
        shape.enabled = false;
        var renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        ps.Play();
        return ps;
    }

    /// <summary>
    /// These are static, so every particle system and every dalek feeds the same three
    /// accumulators. Any leftover fraction carries over into the next call, whoever makes it.
    /// </summary>
    static float sparkDebt, smokeDebt, emberDebt;

    // Accumulates a fractional amount and only emits when a whole one is owed, so the
    // rate stays right at low frame rates without bursting at high ones.
    internal static void EmitSparks(ParticleSystem ps, Vector3 point, Vector3 normal, float amount)
    {
        sparkDebt += amount;
        // Fields of EmitParams that are never set fall back to the main module, so only position,
        // velocity, lifetime, size and colour are overridden.
        var e = default(ParticleSystem.EmitParams);
        // An amount of 0.4 per frame emits on every third frame (1.2 leaves 0.2). An amount of 3.7
        // emits 3 at once and carries 0.7.
        while (sparkDebt >= 1f)
        {
            e.position = point;
            // Up to 1.8 in a random direction, plus 1.5 to 4 along the normal, so most sparks
            // leave the surface. These speeds assume a unit normal.
            e.velocity = UnityEngine.Random.onUnitSphere * 1.8f + normal * UnityEngine.Random.Range(1.5f, 4f);
            e.startLifetime = UnityEngine.Random.Range(0.4f, 1f);
            e.startSize = UnityEngine.Random.Range(0.015f, 0.035f);
            // White leaves the colour-over-lifetime gradient as the only thing that colours them.
            e.startColor = Color.white;
            ps.Emit(e, 1);
            sparkDebt -= 1f;
        }
    }

    internal static void EmitEmbers(ParticleSystem ps, Vector3 from, Vector3 to, float amount)
    {
        emberDebt += amount;
        var e = default(ParticleSystem.EmitParams);
        while (emberDebt >= 1f)
        {
            // Starting the range at 0.1 keeps embers off the first tenth of the span next to from.
            e.position = Vector3.Lerp(from, to, UnityEngine.Random.Range(0.1f, 1f)) + UnityEngine.Random.insideUnitSphere * 0.03f;
            e.velocity = UnityEngine.Random.insideUnitSphere * 0.4f + Vector3.up * 0.3f;
            e.startLifetime = UnityEngine.Random.Range(0.25f, 0.6f);
            e.startSize = UnityEngine.Random.Range(0.008f, 0.018f);
            e.startColor = Color.white;
            ps.Emit(e, 1);
            emberDebt -= 1f;
        }
    }

    internal static void EmitSmoke(ParticleSystem ps, Vector3 point, float amount)
    {
        smokeDebt += amount;
        var e = default(ParticleSystem.EmitParams);
        while (smokeDebt >= 1f)
        {
            e.position = point;
            // Slower upward speed than it used to have for beam work, so a result pulse's
            // extra puffs spread sideways more than straight up - that sideways spread
            // is what sells a result pulse as a sustained streak of smoke rather than
            // another single column.
            e.velocity = new Vector3(UnityEngine.Random.Range(-0.15f, 0.15f),
                UnityEngine.Random.Range(0.5f, 0.9f),
                UnityEngine.Random.Range(-0.15f, 0.15f));
            e.startLifetime = UnityEngine.Random.Range(1.2f, 1.8f);
            e.startSize = UnityEngine.Random.Range(0.2f, 0.35f);
            e.startColor = Color.white;
            ps.Emit(e, 1);
            smokeDebt -= 1f;
        }
    }
}
