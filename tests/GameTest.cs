using System;
using System.IO;
using GrappleMomentum;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// The controller's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GrappleMomentum.Tests
{
    /// <summary>
    /// The host's part, as example/ plays it: the game loads its world and the local player, the
    /// loader creates the plug-in; afterwards the plug-in is destroyed and the scene unloaded.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        protected readonly GameObject Loader = new GameObject("BepInEx_Manager");
        protected Player Player;

        protected GameTest()
        {
            Console.SetOut(_log);
            World.Load();
            Player = World.SpawnPlayer(Vector3.zero);
            Object.DontDestroyOnLoad(Loader);
            Loader.AddComponent<Plugin>();
            // The player settles, and the last test's shot cools down.
            Run(0.3f);
        }

        protected string Log => _log.ToString();
        protected Vector3 Velocity => Player.m_body.linearVelocity;
        protected static GrapplingPoint Hook => GrapplingPoint.m_localGrappler;
        protected static Image Dot => Utils.FindChild(Hud.instance.m_crosshair.transform, "GrappleMomentumDot")?.GetComponent<Image>();

        protected void Set(string entry, string value)
        {
            string[] key = entry.Split('.');
            Loader.GetComponent<Plugin>().Config.Find(key[0], key[1]).SetText(value);
        }

        protected static void Run(float seconds)
        {
            for (int frames = (int)Math.Round(seconds * 60); frames > 0; frames--) UnityEngine.Host.Frame(1 / 60f);
        }

        /// <summary>A frame with no physics tick, for input alone.</summary>
        protected static void Press(string button) { ZInput.Press(button); UnityEngine.Host.Frame(0.001f); }

        protected void Aim(Vector3 target)
            => Player.m_lookDir = (target - Utils.FindChild(Player.GetVisual().transform, "AttackOrigin").position).normalized;

        /// <summary>Waits out the cooldown, places an anchor box, shoots it with the offhand key and waits for the hook.</summary>
        protected GameObject Attach(Vector3 anchor)
        {
            Run(0.25f);
            GameObject box = World.Box(anchor, Vector3.one);
            Aim(anchor);
            ZInput.Press("Mouse4");
            for (int frames = 0; frames < 60 && !Hook; frames++) UnityEngine.Host.Frame(1 / 60f);
            Assert.True(Hook, "the hook attached");
            return box;
        }

        public void Dispose()
        {
            foreach (string button in new[] { "Forward", "Jump", "Block", "Attack", "Mouse4" }) ZInput.Release(button);
            Object.Destroy(Loader);
            SceneManager.UnloadScene("test");
            Console.SetOut(_console);
        }
    }
}
