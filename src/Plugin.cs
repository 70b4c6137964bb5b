/*
 * Binds the mod's settings and brings up its systems when the plugin loads. Awake binds every
 * configuration entry into a static field, and the rest of the mod reads them through Plugin. For
 * example, Gun takes its player and monster damage values from here, and Nav logs through Debug.
 * Only after all entries are bound does Awake call Shell.Register and then create the persistent
 * world object.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Dalek
{
    /// <summary>
    /// The Guid constant is the plugin's identity to the BepInEx loader. The hard dependency means
    /// BepInEx will not load this plugin unless REPOLib is present.
    /// </summary>
    [BepInPlugin(Guid, "Dalek", "1.0.1")]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "zenvarix.Dalek";
        /// <summary>
        /// Null until Awake runs. Debug and the error handler both write through it.
        /// </summary>
        internal static ManualLogSource Log;

        // Debug: host only. Spawn puts him your way (or brings him back if he exists);
        // despawn makes him leave like a monster does.
        internal static ConfigEntry<Key> SpawnKey, DespawnKey;
        /// <summary>
        /// Read on every Debug call, so a false value makes Debug a no-op without touching the
        /// logger.
        /// </summary>
        internal static ConfigEntry<bool> Verbose;

        // Spawning
        internal static ConfigEntry<int> Tier;
        internal static ConfigEntry<float> Chance;
        internal static ConfigEntry<int> MinLevel, MinRuns;
        internal static ConfigEntry<int> Health;

        // Movement
        internal static ConfigEntry<float> Speed, StopDistance, SpawnMin, SpawnMax;
        internal static ConfigEntry<float> Scale;

        // Hunting
        internal static ConfigEntry<float> VisionRange, SearchSeconds, TipOffSeconds;

        // Gun
        internal static ConfigEntry<float> GunRange;
        /// <summary>
        /// Gun.Damage uses ShotDamage when a bolt's collider belongs to a player, and
        /// EnemyShotDamage for any other monster. Gun.HurtEnemy skips damage of zero or less, which
        /// is why 0 leaves monsters alone.
        /// </summary>
        internal static ConfigEntry<int> ShotDamage, EnemyShotDamage;
        internal static ConfigEntry<int> BurstShots;
        internal static ConfigEntry<float> ShotInterval, BurstCooldown;
        internal static ConfigEntry<float> BeamChance, BeamSeconds;
        /// <summary>
        /// Gun.Touch applies these at most once per beam: a target counts only when its first entry
        /// into the beam's touched set succeeds, and that set is cleared each time a beam starts.
        /// </summary>
        internal static ConfigEntry<int> BeamDamage, EnemyBeamDamage;
        /// <summary>
        /// Gun.Touch knocks a player over only when this is above zero. A value of 2 makes the
        /// tumble last 2 seconds through TumbleOverrideTime.
        /// </summary>
        internal static ConfigEntry<float> ShockSeconds;
        internal static ConfigEntry<float> TrackSpeed, ReactionTime;

        // Sound
        internal static ConfigEntry<float> VoiceVolume, VoiceRange, ShoutRange, ChatterSeconds, HoverVolume;
        internal static ConfigEntry<float> ThemeRange, ThemeVolume;

        /// <summary>
        /// Runs once when the plugin loads. The order matters: Log is assigned first and the config
        /// is bound next, because Debug dereferences Verbose and would throw on an unbound entry.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            // Key.None is the default, so neither debug key does anything until the player picks
            // one.
            SpawnKey = Config.Bind("Debug", "SpawnKey", Key.None,
                "Host only: spawn a Dalek SpawnMin to SpawnMax metres' walk from you, or bring the existing one there. None to disable (e.g. F9).");
            DespawnKey = Config.Bind("Debug", "DespawnKey", Key.None,
                "Host only: despawn him. He comes back later, as monsters do. None to disable (e.g. F7).");
            Verbose = Config.Bind("Debug", "VerboseLogging", false,
                "Log what he's doing (spawns, targets, shots) and whether each level picked him.");

            // Like the other entries marked "Restart to apply", this is read when he is set up, so
            // editing it mid-session has no effect until the game restarts.
            Tier = Config.Bind("Spawning", "Tier", 3,
                "Which monster slots he competes for: 1 small, 2 medium, 3 big (with Headman, Robe, Huntsman...). Also sets his orb's size. Restart to apply.");
            Chance = Config.Bind("Spawning", "Chance", 100f,
                "His roll in each slot's lottery; every vanilla monster has 100. Lower is rarer (60 almost never wins), higher beats the vanilla ones more often (200 wins most). Only the host's counts. Restart to apply.");
            MinLevel = Config.Bind("Spawning", "MinLevel", 0,
                "Levels completed in the run before he can appear. 0 from the first. Restart to apply.");
            MinRuns = Config.Bind("Spawning", "MinRuns", 0,
                "Runs the host must have played before he can appear. Restart to apply.");
            Health = Config.Bind("Spawning", "Health", 300,
                "His health (Mentalist 150). Thrown loot, weapons and slams hurt him; he drops a big orb when destroyed and comes back later in the level. Restart to apply.");

            // Patrol speed is derived from this: at the default 1.4 m/s he patrols at about 0.93
            // m/s.
            Speed = Config.Bind("Movement", "Speed", 1.4f, "How fast he glides when he's after someone, m/s. He patrols at two thirds of this.");
            StopDistance = Config.Bind("Movement", "CloseTo", 8f, "While fighting he closes in to about this far, metres.");
            SpawnMin = Config.Bind("Movement", "SpawnMin", 15f, "Nearest the debug key spawns him to you, metres of walking.");
            SpawnMax = Config.Bind("Movement", "SpawnMax", 35f, "Farthest the debug key spawns him from you, metres of walking.");
            Scale = Config.Bind("Model", "Scale", 1f, "Model size. 1 is about 1.75 m tall. Restart to apply.");

            VisionRange = Config.Bind("Hunting", "VisionRange", 18f, "How far he can notice a player, metres (vanilla enemies: 10). Otherwise the game's own rules: a view cone that narrows as you crouch and crawl, and longer to notice you when you do.");
            SearchSeconds = Config.Bind("Hunting", "SearchSeconds", 20f, "After losing sight of someone, how long he keeps after them.");
            TipOffSeconds = Config.Bind("Hunting", "TipOffSeconds", 45f, "While patrolling, how often he drifts toward the nearest player's area (not to them).");

            GunRange = Config.Bind("Gun", "Range", 22f, "How far away he'll open fire from, metres.");
            ShotDamage = Config.Bind("Gun", "DamagePerShot", 20, "Damage each bolt does to a player (players have 100).");
            EnemyShotDamage = Config.Bind("Gun", "EnemyDamagePerShot", 10, "Damage each bolt does to other monsters it hits. 0 leaves them alone.");
            BurstShots = Config.Bind("Gun", "ShotsPerBurst", 4, "Bolts in each burst.");
            ShotInterval = Config.Bind("Gun", "ShotInterval", 0.5f, "Seconds between bolts in a burst.");
            BurstCooldown = Config.Bind("Gun", "BurstCooldown", 3.5f, "Seconds between bursts.");

            BeamChance = Config.Bind("Beam", "Chance", 0.35f, "How often he fires a held beam instead of a burst (0-1). The beam doesn't track: it locks where he's aiming as it charges, then holds that line.");
            BeamSeconds = Config.Bind("Beam", "Seconds", 1.5f, "How long the beam holds.");
            BeamDamage = Config.Bind("Beam", "Damage", 50, "Damage to a player the beam touches (once per beam).");
            EnemyBeamDamage = Config.Bind("Beam", "EnemyDamage", 40, "Damage to another monster the beam touches (once per beam). 0 leaves them alone.");
            ShockSeconds = Config.Bind("Beam", "ShockSeconds", 2f,
                "A player the beam touches is knocked over and jolted by electricity this long, then let up. 0 just hurts.");
            TrackSpeed = Config.Bind("Gun", "TrackSpeed", 4f,
                "How fast his aim follows you, m/s: faster than walking, slower than sprinting, so sprinting sideways gets you out of it.");
            ReactionTime = Config.Bind("Gun", "ReactionTime", 0.2f,
                "He aims at where you were this many seconds ago, so his shots trail behind you. 0 aims at where you are now.");

            VoiceVolume = Config.Bind("Sound", "VoiceVolume", 0.9f, "His voice lines (0-1).");
            VoiceRange = Config.Bind("Sound", "VoiceRange", 18f,
                "How far off you can hear him talk, metres: full volume within 3 m, about a third at half this, nothing beyond it. A room is 15 m across.");
            ShoutRange = Config.Bind("Sound", "ShoutRange", 25f, "The same for \"Exterminate!\" and his death cry, which carry farther: he can fire from 22 m.");
            ChatterSeconds = Config.Bind("Sound", "ChatterSeconds", 45f,
                "Roughly how often he says something while patrolling, seconds. 0 keeps him quiet unless he's fighting.");
            HoverVolume = Config.Bind("Sound", "HoverVolume", 0.35f, "His hover hum (0-1). It's quieter while he's still.");
            ThemeRange = Config.Bind("Theme", "Range", 25f, "While he's locked on to someone, his theme plays for anyone within this many metres of him.");
            ThemeVolume = Config.Bind("Theme", "Volume", 0.09f, "Its volume with him right beside you (0-1). It fades with distance. 0 turns it off.");

            // Both calls share one try block. If Shell.Register throws, CreateWorld never runs;
            // the error is logged and Awake returns normally, so the game keeps going without the
            // Dalek world.
            try { Shell.Register(); CreateWorld(); }
            catch (System.Exception e) { Log.LogError($"init failed: {e}"); }
        }

        internal static void Debug(string text)
        {
            if (Verbose.Value) Log.LogInfo(text);
        }

        static void CreateWorld()
        {
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
            // DontDestroyOnLoad lets the World component survive each level load, so one instance
            // spans the whole session.
            var world = new GameObject("DalekWorld") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(world);
            world.AddComponent<World>();
        }
    }
}
