// The host: as the mod loader it creates the plug-in on a GameObject; as the game it loads the world and
// runs frames; it reads one command a line from standard input, echoes it and carries it out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GrappleMomentum;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// Parsing and formatting use invariant rules, so "0.5" reads alike everywhere and printed numbers
// use a dot.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
// DontDestroyOnLoad keeps the loader, and so the plug-in, alive through the "scene" command; only
// "unload" destroys it.
var loader = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(loader);
var plugin = loader.AddComponent<Plugin>();
World.Load();
Player player = World.SpawnPlayer(Vector3.zero);
var anchors = new List<GameObject>();

// V reads words 1 to 3 as x, y, z; a missing word or non-number throws, reported as a bad command.
float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);
Vector3 V(string[] words) => new Vector3(F(words[1]), F(words[2]), F(words[3]));

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith("#")) continue;
    Console.WriteLine("> " + line);
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Only format, index and null errors are caught and reported, and the loop goes on; any other
    // exception ends the host.
    try
    {
        switch (w[0])
        {
            case "set":
                // Splits at the first dot only: "A.b.c" gives section "A", key "b.c". An unknown
                // key makes Find return null, so SetText throws NullReferenceException.
                string[] key = w[1].Split('.', 2);
                plugin.Config.Find(key[0], key[1]).SetText(w[2]);
                break;
            case "look": player.m_lookDir = V(w).normalized; break;
            case "hold": ZInput.Hold(w[1]); break;
            case "release": ZInput.Release(w[1]); break;
            case "press": ZInput.Press(w[1]); break;
            case "run":
                // Rounds seconds to 60 Hz frames: "run 0.5" steps 30 frames of 1/60 s; zero or
                // negative steps none.
                for (int frames = (int)Math.Round(F(w[1]) * 60); frames > 0; frames--) Host.Frame(1 / 60f);
                break;
            case "equip":
                // Adds a hook item only to an empty inventory, then equips the first item.
                if (!player.m_inventory.m_inventory.Any()) player.m_inventory.m_inventory.Add(new ItemDrop.ItemData { m_shared = World.HookItem });
                player.m_rightItem = player.m_inventory.m_inventory[0];
                break;
            case "unequip": player.m_rightItem = null; break;
            case "drop": player.m_inventory.m_inventory.Clear(); player.m_rightItem = null; break;
            case "anchor": anchors.Add(World.Box(V(w), Vector3.one)); break;
            case "break":
                // Destroys the newest anchor still alive, as Unity treats destroyed objects as
                // false.
                Object.Destroy(anchors.LastOrDefault(anchor => anchor));
                break;
            case "stamina": player.m_stamina = F(w[1]); break;
            case "vel": player.m_body.linearVelocity = V(w); break;
            case "sit": player.m_sitting = true; break;
            case "stand": player.m_sitting = false; break;
            // Damage equal to current health brings it to zero, which runs OnDeath.
            case "kill": player.Damage(player.GetHealth()); break;
            case "teleport": player.TeleportTo(V(w)); break;
            case "scene":
                SceneManager.UnloadScene("main");
                // Emptied so "break" reaches only anchors built after the reload.
                anchors.Clear();
                World.Load();
                player = World.SpawnPlayer(Vector3.zero);
                break;
            case "unload": Object.Destroy(loader); break;
            case "state": PrintState(); break;
            default: Console.WriteLine("unknown command: " + w[0]); break;
        }
    }
    catch (Exception error) when (error is FormatException || error is IndexOutOfRangeException || error is NullReferenceException)
    { Console.WriteLine("bad command: " + error.Message); }
}

void PrintState()
{
    GrapplingPoint hook = GrapplingPoint.m_localGrappler;
    // Any missing part (no HUD, no dot child, no hook) prints as "hidden" or "no" instead of
    // throwing.
    Transform dotTransform = Hud.instance ? Utils.FindChild(Hud.instance.m_crosshair.transform, "GrappleMomentumDot") : null;
    Image dot = dotTransform ? dotTransform.GetComponent<Image>() : null;
    Console.WriteLine($"  t {Time.time:0.00} s  pos {player.m_body.position}  vel {player.m_body.linearVelocity} ({player.m_body.linearVelocity.magnitude:0.00} m/s)" +
        $"  ground {player.IsOnGround()}");
    Console.WriteLine($"  stamina {player.m_stamina:0.0}  health {player.GetHealth():0.0}  jump skill {player.m_skills.GetLevel(Skills.SkillType.Jump):0}" +
        $"  loaded {player.m_weaponLoaded != null}  hook {(hook ? "yes, tip " + hook.m_lineRenderer.startColor : "no")}" +
        $"  dot {(dot && dot.gameObject.activeSelf ? "shown " + dot.color : "hidden")}");
}
