// The start: does the host's part for the KisameSurvivor plug-in and no more. It loads the plug-in as the mod
// loader does, lets the game finish loading, spawns Kisame on a small flat stage and runs the steps given on the
// command line (see README), printing the log, the game's own lines and a state line per body after each step.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

/// <summary>
/// Main sets _kisame and _input before any step runs, and Press, Frame and Run all read them, so
/// these helpers work only after the spawn in Main.
/// </summary>
public static class Program
{
    /// <summary>
    /// Steps give seconds and the loops count frames, and every conversion multiplies by this, so
    /// wait:0.5 runs 30 frames.
    /// </summary>
    private const int Fps = 60;
    /// <summary>
    /// Every object the Engine reports as created, in creation order; Report slices it by a count
    /// taken before a step, so entries are only ever appended.
    /// </summary>
    private static readonly List<GameObject> Made = new List<GameObject>();
    /// <summary>
    /// Objects the driver made itself; Report leaves them, and everything under them, out of the
    /// "new" list.
    /// </summary>
    private static readonly HashSet<GameObject> Own = new HashSet<GameObject>();
    /// <summary>
    /// Every spawned body, Kisame first; entries stay after a body is destroyed, and Report skips
    /// those.
    /// </summary>
    private static readonly List<CharacterBody> Bodies = new List<CharacterBody>();
    private static CharacterBody _kisame;
    private static InputBankTest _input;

    public static int Main(string[] args)
    {
        // Printed numbers such as hp {0.0} then use a decimal point on every machine, matching the
        // invariant parsing in Do.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // Subscribed before the plug-in loads, so objects its Awake creates are counted too.
        Engine.Created += go => Made.Add(go);

        // The mod loader: every BepInPlugin class of the plug-in DLL goes on a GameObject; its Awake runs.
        var dll = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "KisameSurvivor.dll"));
        foreach (var type in dll.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            Keep(new GameObject(type.Name)).AddComponent(type);
        // Must follow the plug-in load, because the load reads what the plug-in registered and
        // then raises onLoad.
        RoR2Application.LoadGame();

        // The catalog here holds only survivors the plug-in registered, so the first one is its
        // survivor.
        var survivor = SurvivorCatalog.allSurvivorDefs.FirstOrDefault();
        if (!survivor || !survivor.bodyPrefab)
        {
            Console.WriteLine("No survivor was registered; nothing to spawn.");
            return 1;
        }
        // A box 1 unit tall centred at y = -0.5, so its top face is the floor at y = 0 where
        // Kisame spawns.
        Block("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f));
        _kisame = Spawn(survivor.bodyPrefab, "Kisame", Vector3.zero, TeamIndex.Player);
        _input = _kisame.GetComponent<InputBankTest>();
        Run(Fps / 2);
        // Passing the current count leaves the "new" list empty, so the first report shows only
        // the state lines.
        Report(Made.Count);

        foreach (var step in args)
        {
            Console.WriteLine("> " + step);
            // Taken before the step so that Report lists only what this step created.
            int from = Made.Count;
            try
            {
                Do(step.Split(':'));
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                // A malformed step prints no state line, but anything it did before throwing stays
                // in the scene.
                Console.WriteLine($"step '{step}' is malformed ({e.Message}); skipped");
                continue;
            }
            Report(from);
        }
        return 0;
    }

    /// <summary>
    /// A missing argument throws IndexOutOfRangeException and a bad number throws FormatException;
    /// Main catches both and skips the step as malformed.
    /// </summary>
    private static void Do(string[] s)
    {
        float F(int i) => float.Parse(s[i], NumberStyles.Float, CultureInfo.InvariantCulture);
        // With no time given, a skill is held for 0.1 s, which is 6 frames.
        float Hold() => s.Length > 1 ? F(1) : 0.1f;
        switch (s[0])
        {
            case "lobby":
                // Places the survivor's display prefab 6 units behind the origin and lets it run a
                // second, then prints its clip and whether its skins are the same SkinDefs, in the
                // same order, as the body model's.
                var display = Keep(UnityEngine.Object.Instantiate(SurvivorCatalog.allSurvivorDefs.First().displayPrefab, new Vector3(0f, 0f, -6f), Quaternion.identity));
                Run(Fps);
                var skins = display.GetComponentInChildren<ModelSkinController>().skins;
                var bodySkins = _kisame.modelLocator.modelTransform.GetComponent<ModelSkinController>().skins;
                Console.WriteLine($"  display {display.name}: clip {Clip(display.transform)}, skins [{string.Join(", ", skins.Select(k => k.name))}]" +
                                  $" {(skins.SequenceEqual(bodySkins) ? "as" : "unlike")} the body's");
                UnityEngine.Object.Destroy(display);
                // One more frame after Destroy, since Unity removes objects only at the end of a
                // frame.
                Run(1);
                break;
            case "enemy":
            case "boss":
                // The name takes Bodies.Count as its suffix, so with only Kisame spawned the first
                // enemy is Enemy1 and the next is Enemy2.
                var enemy = Spawn(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"),
                                  (s[0] == "boss" ? "Boss" : "Enemy") + Bodies.Count, new Vector3(F(1), 0f, F(2)), TeamIndex.Monster);
                if (s[0] == "boss")
                {
                    enemy.master = enemy.gameObject.AddComponent<CharacterMaster>();
                    enemy.master.isBoss = true;
                }
                Run(1);
                break;
            case "wall":
                // The wall is 1 unit thick and centred half a unit past the given z, so wall:5
                // puts its near face at z = 5; it rises from y = 0 to 4.
                Block("Wall", new Vector3(0f, 2f, F(1) + 0.5f), new Vector3(40f, 4f, 1f));
                Run(1);
                break;
            case "projectile":
                // Nothing moves this object: it only sits at height 1 on the projectile layer as a
                // Monster-team ProjectileController.
                var shot = Keep(new GameObject("EnemyProjectile"));
                shot.layer = LayerIndex.projectile.intVal;
                shot.transform.position = new Vector3(F(1), 1f, F(2));
                shot.AddComponent<SphereCollider>().radius = 0.3f;
                shot.AddComponent<TeamFilter>().teamIndex = TeamIndex.Monster;
                shot.AddComponent<ProjectileController>();
                Run(1);
                break;
            case "item":
                var item = ItemCatalog.FindItemIndex(s[1]);
                // An unknown item name becomes an ArgumentException, so Main skips the step as
                // malformed.
                if (item == ItemIndex.None) throw new ArgumentException("no item " + s[1]);
                _kisame.inventory.GiveItem(item, 1);
                Run(1);
                break;
            case "primary": Press(0, Hold()); break;
            case "secondary": Press(1, Hold()); break;
            case "utility": Press(2, Hold()); break;
            case "special": Press(3, Hold()); break;
            // A jump is always a single-frame press, whatever time is given.
            case "jump": Press(4, 1f / Fps); break;
            // The arguments are x, z and then seconds: move:3:4:1 walks toward (3, 0, 4) for 60
            // frames.
            case "move": Press(-1, F(3), new Vector3(F(1), 0f, F(2))); break;
            case "hurt":
                _kisame.healthComponent.TakeDamage(new DamageInfo { damage = F(1), position = _kisame.corePosition });
                Run(1);
                break;
            case "die":
                // Deals a hundred times the body's full health.
                _kisame.healthComponent.TakeDamage(new DamageInfo { damage = _kisame.healthComponent.fullHealth * 100f, position = _kisame.corePosition });
                Run(1);
                break;
            // Seconds round to frames: wait:0.01 gives 1 frame, while wait:0 and negative times
            // give none, because the loop never runs.
            case "wait": Run((int)Math.Round(F(1) * Fps)); break;
            default: throw new FormatException("unknown step");
        }
    }

    /// <summary>
    /// Holds button 0-3 (skills) or 4 (jump), or walks toward a point, for the given seconds (at least one
    /// frame), then lets go for a frame.
    /// </summary>
    private static void Press(int button, float seconds, Vector3? toward = null)
    {
        if (seconds < 0f) throw new ArgumentException("negative time");
        // The frame count is seconds times 60, rounded, but never below 1: 0.1 s gives 6 frames,
        // and 0.005 s rounds to 0 yet still gives 1.
        for (int f = Math.Max(1, (int)Math.Round(seconds * Fps)); f > 0; f--)
        {
            if (toward.HasValue)
            {
                // Recomputed every frame from the current position and flattened, so the body
                // steers toward the point; within 0.1 units the input is zero and it stops.
                var to = toward.Value - _kisame.transform.position;
                to.y = 0f;
                _input.moveVector = to.magnitude > 0.1f ? to.normalized : Vector3.zero;
            }
            Frame(button);
        }
        // The release frame also clears moveVector, because Run zeros it.
        Run(1);
    }

    /// <summary>One frame with each button pushed once, down only for <paramref name="held"/>.</summary>
    private static void Frame(int held)
    {
        // Every button gets a state on every frame, so a button held for n frames reads down for n
        // frames and up on the next.
        _input.skill1.PushState(held == 0); _input.skill2.PushState(held == 1); _input.skill3.PushState(held == 2);
        _input.skill4.PushState(held == 3); _input.jump.PushState(held == 4);
        Engine.Step();
    }

    private static void Run(int frames)
    {
        // Clearing the move input makes these plain idle frames, even right after a move step.
        _input.moveVector = Vector3.zero;
        for (int f = 0; f < frames; f++) Frame(-1);
    }

    private static GameObject Keep(GameObject go)
    {
        Own.Add(go);
        return go;
    }

    private static void Block(string name, Vector3 center, Vector3 size)
    {
        var go = Keep(new GameObject(name));
        go.layer = LayerIndex.world.intVal;
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
    }

    private static CharacterBody Spawn(GameObject prefab, string name, Vector3 at, TeamIndex team)
    {
        var go = Keep(UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity));
        go.name = name;
        go.GetComponent<TeamComponent>().teamIndex = team;
        // Every body aims along +z, so skills fire toward walls, enemies and projectiles placed at
        // positive z.
        go.GetComponent<InputBankTest>().aimDirection = Vector3.forward;
        var body = go.GetComponent<CharacterBody>();
        Bodies.Add(body);
        return body;
    }

    private static string Clip(Transform model)
    {
        var driver = model ? model.GetComponent<KisameSurvivor.Model.KisameAnimDriver>() : null;
        // Gives "-" when the model or its animation driver is missing.
        return driver ? driver.CurrentClipName : "-";
    }

    private static string V(Vector3 v) => $"({v.x:0.00}, {v.y:0.00}, {v.z:0.00})";

    /// <summary>
    /// The objects the plug-in put into the scene since <paramref name="from"/> (root objects, also those already
    /// destroyed, whose parent links stay), then one line per body.
    /// </summary>
    private static void Report(int from)
    {
        // Keeps only root objects that the driver neither made nor holds under one of its own,
        // then groups them by name, e.g. "Effect x2".
        var made = Made.Skip(from).Where(g => !Own.Contains(g) && !Own.Contains(g.transform.root.gameObject) && g.transform.parent is null)
                       .GroupBy(g => g.name).Select(g => $"{g.Key} x{g.Count()}");
        Console.WriteLine("  new: " + (made.Any() ? string.Join(", ", made) : "none"));
        // Destroyed bodies convert to false and are skipped.
        foreach (var b in Bodies.Where(b => b))
        {
            var hc = b.healthComponent;
            var sl = b.skillLocator;
            var model = b.modelLocator ? b.modelLocator.modelTransform : null;
            var cm = model ? model.GetComponent<CharacterModel>() : null;
            var buffs = b.activeBuffsList.Select(i => BuffCatalog.GetBuffDef(i).name);
            // Lists only item displays whose instance still exists, each with the bone it hangs
            // on.
            var items = cm ? cm.parentedPrefabDisplays.Where(d => d.instance).Select(d =>
                $"{ItemCatalog.GetItemDef(d.itemIndex).name} on {Bone(d.instance.transform)}") : Enumerable.Empty<string>();
            // A body counts as untargetable while its hurtbox group's deactivator counter is above
            // zero.
            Console.WriteLine($"  {b.name}: pos {V(b.transform.position)}, hp {hc.health:0.0}/{hc.fullHealth:0.0}, clip {Clip(model)}," +
                              $" stocks {sl.primary.stock}/{sl.secondary.stock}/{sl.utility.stock}/{sl.special.stock}," +
                              $" buffs [{string.Join(", ", buffs)}], speed {b.moveSpeed:0.00}," +
                              $" {(b.hurtBoxGroup && b.hurtBoxGroup.hurtBoxesDeactivatorCounter > 0 ? "untargetable" : "targetable")}," +
                              $" items [{string.Join(", ", items)}]");
        }
    }

    /// <summary>The first parent above a display that is not one of the anchors made for it.</summary>
    private static string Bone(Transform display)
    {
        var t = display.parent;
        while (t && t.name.StartsWith("IDRS_") && t.parent) t = t.parent;
        return t ? t.name : "-";
    }
}
