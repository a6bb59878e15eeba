// Plays the host's part for a short sandbox session: builds a small arena with two players, loads
// the plugin as the mod loader does, and drives it at 60 frames a second with what the game and
// its players would do. It prints each toast the HUD shows and the arena at the end.
using System;
using System.IO;
using System.Linq;
using GallaTro.World;
using UnboundLib.GameModes;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
    static string _lastToast = "";

    static int Main()
    {
        UnityEngine.Random.InitState(7);

        HostArena.Build();
        Player p1 = HostArena.AddPlayer(0, 0, new Vector2(-6f, -6.5f));
        Player p2 = HostArena.AddPlayer(1, 1, new Vector2(6f, -6.5f));

        HostArena.LoadPlugin(Path.Combine(Path.GetTempPath(), "gallatro-example-" + Guid.NewGuid().ToString("N")));
        new GameObject("GM_Test").AddComponent<GM_Test>();

        // F7: a crate lands; player 1 shoots it until it shatters, then stays by the orb.
        Input.Press(KeyCode.F7);
        SupplyCrateBehaviour crate = null;
        for (int i = 0; i < 600 && crate == null; i++) { Step(); crate = UnityEngine.Object.FindObjectsOfType<SupplyCrateBehaviour>().FirstOrDefault(c => !c.IsGolden); }
        Vector3 cratePos = crate.transform.position;
        while (crate != null)
        {
            var bullet = HostArena.Fire(p1);
            bullet.Hit(new HitInfo { collider = crate.GetComponent<BoxCollider2D>(), point = cratePos, normal = Vector2.up });
            UnityEngine.Object.Destroy(bullet.gameObject);
            Step();
        }
        for (int i = 0; i < 600; i++)
        {
            var orb = UnityEngine.Object.FindObjectsOfType<RelicOrbBehaviour>().FirstOrDefault();
            if (orb == null) break;
            p1.transform.position = orb.transform.position;
            Step();
        }

        // Player 1 fires at player 2, blocks and lands once.
        var shot = HostArena.Fire(p1);
        shot.Hit(new HitInfo { collider = p2.GetComponent<Collider2D>(), point = p2.transform.position, normal = Vector2.left });
        UnityEngine.Object.Destroy(shot.gameObject);
        p1.data.block.RPCA_DoBlock(true);
        p1.data.TouchGround();
        for (int i = 0; i < 180; i++) Step();

        // F9: a shrine lands; player 1 stands in its ring until it activates.
        Input.Press(KeyCode.F9);
        AncientShrineBehaviour shrine = null;
        for (int i = 0; i < 600 && shrine == null; i++) { Step(); shrine = UnityEngine.Object.FindObjectsOfType<AncientShrineBehaviour>().FirstOrDefault(); }
        for (int i = 0; i < 900 && shrine != null; i++) { p1.transform.position = shrine.transform.position; Step(); }

        GameModeManager.TriggerHook(GameModeHooks.HookPointEnd);
        for (int i = 0; i < 60; i++) Step();

        Console.WriteLine($"P1 health {p1.data.health:F1}, P2 health {p2.data.health:F1}");
        Console.WriteLine("Arena: " + string.Join(", ", UnityEngine.Object.FindObjectsOfType<Transform>()
            .Where(t => t.parent == null).Select(t => t.name)));
        return 0;
    }

    static void Step()
    {
        Frame.Step();
        var banner = UnityEngine.Object.FindObjectsOfType<CanvasGroup>().FirstOrDefault(g => g.name == "ToastBanner");
        if (banner == null || banner.alpha <= 0f) return;
        var texts = UnityEngine.Object.FindObjectsOfType<Text>().Where(t => t.transform.parent == banner.transform).ToArray();
        string toast = texts.First(t => t.name == "Title").text + " | " + texts.First(t => t.name == "Sub").text;
        if (toast != _lastToast) Console.WriteLine("Toast: " + toast);
        _lastToast = toast;
    }
}
