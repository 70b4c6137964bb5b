/*
 * Builds the Dalek enemy by cloning the Floater prefab (the Mentalist) and reshaping the copy,
 * then registers it with REPOLib. Register loads the prefab and clones it under a hidden, inactive
 * holder that survives scene loads, so the template itself never becomes active in the scene.
 * Build then strips the copy, clears the event listeners and references that broke as a result,
 * adds the Brain and resizes the body. Finally Register wraps the template in rarity, setup and
 * content objects built from the config. All lets other code find live Daleks later by name and
 * Brain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Events;
using Object = UnityEngine.Object;
namespace Dalek;

/// <summary>
/// Builds the Dalek's enemy prefab from the Mentalist's — its visuals, audio and behaviour stripped,
/// a <c>Brain</c> added — and registers it with REPOLib.
/// </summary>
internal static class Shell
{
    internal static EnemySetup? Setup { get; private set; }

    internal const string PrefabName = "Enemy - Dalek";
    internal const string EnemyName = "Dalek";

    /// <summary>Hover height, in metres.</summary>
    private const float Hover = 0.12f;

    /// <summary>How far above the pivot the physics body sits, scaled.</summary>
    internal static float BodyHeight => 0.995f * Plugin.Scale.Value;

    /// <summary>Collider radius before scaling.</summary>
    private const float Radius = 0.45f;

    internal static void Register()
    {
        GameObject? mentalist = Resources.Load<GameObject>("Enemies/Enemy - Floater");
        // Unity's implicit bool is false here when the resource load returns nothing; the Dalek is
        // then simply never registered.
        if (!mentalist)
        {
            Plugin.Log.LogError("couldn't find the Mentalist prefab to build on; the Dalek won't spawn");
            return;
        }
        // The Robe lends its enemy type, grab force and mass.
        GameObject? robe = Resources.Load<GameObject>("Enemies/Enemy - Robe");
        // Because the holder is inactive, the clone created under it is inactive in the hierarchy,
        // so the template's components don't start running as if it had spawned.
        GameObject vault = new("Dalek Template") { hideFlags = HideFlags.HideAndDontSave };
        vault.SetActive(false);
        Object.DontDestroyOnLoad(vault);
        GameObject template = Object.Instantiate(mentalist, vault.transform);
        template.name = PrefabName;
        Build(template, robe);

        RarityPreset rarity = ScriptableObject.CreateInstance<RarityPreset>();
        rarity.name = "Dalek Rarity";
        rarity.chance = Plugin.Chance.Value;

        Setup = ScriptableObject.CreateInstance<EnemySetup>();
        Setup.name = PrefabName;
        Setup.rarityPreset = rarity;
        // Spawn gates from the config.
        Setup.levelsCompletedCondition = Plugin.MinLevel.Value > 0;
        Setup.levelsCompletedMin = Plugin.MinLevel.Value;
        Setup.levelsCompletedMax = 0;
        Setup.runsPlayed = Plugin.MinRuns.Value;
        rarity.hideFlags = Setup.hideFlags = HideFlags.DontUnloadUnusedAsset; // kept when unused assets are unloaded
        EnemyContent content = ScriptableObject.CreateInstance<EnemyContent>();
        // The setup is written into the content object by reflection, through AccessTools, into
        // the field named _setup.
        AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, Setup);
        content.SpawnObjects.Add(template);
        Enemies.RegisterEnemy(content);
        Plugin.Debug($"registered: tier {Plugin.Tier.Value}, chance {Plugin.Chance.Value}, from {Plugin.MinLevel.Value} levels completed, {Plugin.MinRuns.Value} runs played");
    }

    private static void Build(GameObject template, GameObject? robe)
    {
        EnemyParent parent = template.GetComponent<EnemyParent>();
        parent.enemyName = EnemyName;
        parent.enemyNameLocalized = null;
        // Tier 1 and 2 map directly; any other value, such as 0 or 5, falls to Difficulty3.
        parent.difficulty = Plugin.Tier.Value switch { 1 => EnemyParent.Difficulty.Difficulty1, 2 => EnemyParent.Difficulty.Difficulty2, _ => EnemyParent.Difficulty.Difficulty3 };

        Transform body = parent.EnableObject.transform;
        Transform controller = body.Find("Controller");
        Transform rigidbody = body.Find("Rigidbody");

        // Strip the Mentalist's visuals, audio and behaviour.
        Object.DestroyImmediate(body.Find("[VISUALS]").gameObject);
        Object.DestroyImmediate(body.Find("[AUDIO]").gameObject);
        // The floater's behaviour is removed before the Brain is added to the same Controller
        // object.
        Object.DestroyImmediate(controller.GetComponent<EnemyFloater>());

        // Disable every parent constraint left in the prefab.
        foreach (ParentConstraint constraint in template.GetComponentsInChildren<ParentConstraint>(true))
        {
            constraint.constraintActive = false;
        }

        // Switch off persistent listeners whose targets are gone.
        Transform center = rigidbody.Find("Center");
        // This runs after the destroys above, so listeners that pointed into the removed objects
        // now find a destroyed target and are switched off.
        foreach (MonoBehaviour behaviour in template.GetComponentsInChildren<MonoBehaviour>(true))
        {
            SilenceDeadListeners(behaviour);
        }
        Brain brain = controller.gameObject.AddComponent<Brain>();
        PhotonView view = controller.GetComponent<PhotonView>();
        // The Contains check keeps the Brain from being listed twice on the PhotonView.
        if (!view.ObservedComponents.Contains(brain))
        {
            view.ObservedComponents.Add(brain); // the view serializes Brain too
        }

        Enemy enemy = controller.GetComponent<Enemy>();
        enemy.EnemyNearMusic = false;

        // Aim points at the body's centre.
        enemy.CenterTransform = center;
        controller.GetComponent<EnemyOnScreen>().points = [center];

        // This runs after center has been found, so destroyed Transform references can be
        // redirected to it.
        RepairDangling(template, center);

        EnemyHealth health = controller.GetComponent<EnemyHealth>();
        // A health value of zero or below in the config becomes 1.
        health.health = Mathf.Max(1, Plugin.Health.Value);
        health.meshParent = null;

        EnemyRigidbody enemyBody = rigidbody.GetComponent<EnemyRigidbody>();
        // When the Robe prefab failed to load, both lookups are null and the type, grab force and
        // mass stay as the Mentalist had them.
        Enemy? borrowedEnemy = robe ? robe.GetComponentInChildren<Enemy>(true) : null;
        EnemyRigidbody? borrowedBody = robe ? robe.GetComponentInChildren<EnemyRigidbody>(true) : null;
        if (borrowedEnemy)
        {
            enemy.Type = borrowedEnemy.Type;
        }
        if (borrowedBody)
        {
            enemyBody.grabForceNeeded = borrowedBody.grabForceNeeded;
            rigidbody.GetComponent<Rigidbody>().mass = borrowedBody.GetComponent<Rigidbody>().mass;
        }
        // Speed is doubled with a floor of 4: Speed 1.5 gives 4, Speed 3 gives 6, the same for
        // idle and chase.
        enemyBody.positionSpeedIdle = enemyBody.positionSpeedChase = Mathf.Max(4f, Plugin.Speed.Value * 2f);
        enemyBody.rotationSpeedIdle = enemyBody.rotationSpeedChase = 2f;

        // Place the follow point, the physics body and the hull's collider and points.
        float scale = Plugin.Scale.Value;
        float down = BodyHeight;
        controller.Find("Follow Parent/Follow").localPosition = new Vector3(0f, down, 0f);
        // The physics body is raised by BodyHeight, so the points placed below add up = -down to
        // land relative to the pivot. At scale 1 Center sits at 0.125 locally, which is 1.12 above
        // the pivot, and Feet sits exactly on it.
        rigidbody.localPosition = new Vector3(0f, down, 0f);
        Transform hull = rigidbody.Find("Collider");
        hull.localPosition = Vector3.zero;
        CapsuleCollider column = hull.GetComponent<CapsuleCollider>();
        column.center = Vector3.zero;
        // Direction 1 stands the capsule along the Y axis, so it forms an upright column.
        column.direction = 1;
        column.height = Body.Height * scale;
        column.radius = Radius * scale;
        float up = -down;
        rigidbody.Find("Center").localPosition = new Vector3(0f, up + 1.12f * scale, 0f);
        rigidbody.Find("Kill Look At").localPosition = new Vector3(0f, up + 1.59f * scale, 0.4f * scale);
        rigidbody.Find("Vision Transform").localPosition = new Vector3(0f, up + 1.59f * scale, 0.5f * scale);
        rigidbody.Find("Feet Transform").localPosition = new Vector3(0f, up, 0f);
    }

    /// <summary>
    /// References left pointing at destroyed objects are repaired: a <c>Transform</c> now points at the
    /// centre, anything else is nulled and reported.
    /// </summary>
    private static void RepairDangling(GameObject template, Transform center)
    {
        foreach (MonoBehaviour behaviour in template.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // The loop climbs the class chain and stops at MonoBehaviour. With DeclaredOnly each
            // level's own fields, including private ones, are read once, and Unity's base fields
            // are skipped.
            for (Type? type = behaviour.GetType(); type is not null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // Fields that aren't Unity objects, that hold a real null, or that still point
                    // at a live object are skipped. Only a reference that is non-null but tests
                    // false, meaning destroyed, gets through.
                    if (!typeof(Object).IsAssignableFrom(field.FieldType) || field.GetValue(behaviour) is not Object value ||
                        value)
                    {
                        continue;
                    }
                    // Only fields typed exactly Transform are redirected; any other Unity object
                    // field, including subtypes of Transform, is nulled.
                    if (field.FieldType == typeof(Transform))
                    {
                        field.SetValue(behaviour, center);
                        Plugin.Debug($"template: {type.Name}.{field.Name} pointed into the Mentalist's visuals; now the centre");
                    }
                    else
                    {
                        field.SetValue(behaviour, null);
                        Plugin.Log.LogWarning($"template: {type.Name}.{field.Name} pointed into the Mentalist's visuals; now null");
                    }
                }
            }
        }
    }

    /// <summary>Turns off every persistent listener whose target is missing or destroyed.</summary>
    private static void SilenceDeadListeners(MonoBehaviour behaviour)
    {
        // The component is skipped when it is null or destroyed.
        if (!behaviour)
        {
            return;
        }
        for (Type? type = behaviour.GetType(); type is not null && type != typeof(MonoBehaviour); type = type.BaseType)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (!typeof(UnityEventBase).IsAssignableFrom(field.FieldType) || field.GetValue(behaviour) is not UnityEventBase events)
                {
                    continue;
                }
                for (int i = 0; i < events.GetPersistentEventCount(); i++)
                {
                    // The target counts as missing when Unity's bool test fails, which covers both
                    // a destroyed target and one never assigned.
                    if (!events.GetPersistentTarget(i)) // destroyed or never set
                    {
                        events.SetPersistentListenerState(i, UnityEventCallState.Off);
                    }
                }
            }
        }
    }

    /// <summary>Spawned Daleks that are still alive and carry a Brain.</summary>
    internal static IEnumerable<EnemyParent> All()
    {
        // With no director or no spawn list yet, an empty sequence is returned instead of null.
        if (!EnemyDirector.instance || EnemyDirector.instance.enemiesSpawned is null)
        {
            return [];
        }
        // The filter is lazy, so it is evaluated each time the result is enumerated. Destroyed
        // parents fail the p test, and the Brain search includes inactive children.
        return EnemyDirector.instance.enemiesSpawned.Where(p => p && p.enemyName == EnemyName && p.GetComponentInChildren<Brain>(true));
    }
}
