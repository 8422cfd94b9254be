// The start: does the host's part that BepInEx and the game do, on the stand-ins in stubs/. It loads the
// plugin, then plays each thing a player does with a freshly loaded six-chamber revolver.
using System;
using System.Collections.Generic;
using System.Linq;
using FistVR;
using Sellelia;
using UnityEngine;

public static class Program
{
    // Chamber letters: s a fired case, u an unfired round, anything else empty.
    public static void Main(string[] args)
    {
        // With no argument the cylinder holds three fired cases, then three unfired rounds; any
        // string works, one chamber per letter, so "su." gives three chambers.
        string chambers = args.Length > 0 ? args[0] : "sssuuu";
        // Adding the component runs the plugin's constructor, which reads its config file, as
        // BepInEx loading the plugin would.
        StickyCylinderCartridges plugin = new GameObject().AddComponent<StickyCylinderCartridges>();
        Action<Revolver> tipUp = r =>
        {
            TipUp(r);
            r.UpdateCylinderRelease();
        };

        Play("Cylinder swung open, ejector rod pressed", chambers, r => r.EjectChambers());
        Play("Jerk toward the open end", chambers, r => Jerk(r, 3f));
        Play("Muzzle up, cylinder open, the other hand grabbing under it", chambers, tipUp);
        Play("Speedloader ejected", chambers, r =>
        {
            LoadSpeedloader(r);
            r.EjectChambers();
        });
        // Binding a section and key the plugin already bound returns its own entry, so this
        // switches its setting off; the default passed here is unused.
        plugin.Config.Bind("StickyCylinderCartridges", "Enable Gravity Ejection", true).Value = false;
        // The clock moves a second before the next play, the time the tests allow the plugin to
        // act on a changed setting.
        MonoBehaviour.AdvanceTime(1f);
        Play("Enable Gravity Ejection off, one second later: muzzle up again", chambers, tipUp);
        UnityEngine.Object.Destroy(plugin.gameObject);
        Play("Plugin destroyed, ejector rod pressed", chambers, r => r.EjectChambers());
    }

    public static Revolver Build(string chambers)
    {
        Revolver revolver = new Revolver();
        revolver.Cylinder = new RevolverCylinder();
        revolver.CylinderArm = new GameObject().transform;
        revolver.m_hand = new FVRViveHand { OtherHand = new FVRViveHand() };
        revolver.m_hand.OtherHand.OtherHand = revolver.m_hand;
        revolver.Chambers = chambers.Select(letter =>
        {
            FVRFireArmChamber chamber = new FVRFireArmChamber();
            if (letter == 's' || letter == 'u')
            {
                chamber.SetRound(new FVRFireArmRound { IsSpent = letter == 's' }, false);
            }
            return chamber;
        }).ToArray();
        return revolver;
    }

    // The hand moves toward the cylinder's open end at the given speed.
    public static void Jerk(Revolver revolver, float speed)
    {
        revolver.m_hand.Input.VelLinearWorld = -revolver.transform.forward * speed;
        revolver.UpdateCylinderRelease();
    }

    // Points the muzzle up with the cylinder swung open, and the other hand grabbing just under it.
    public static void TipUp(Revolver revolver)
    {
        // Euler(-90, 0, 0) turns the barrel's forward axis (+z) to point straight up (+y).
        revolver.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
        revolver.CylinderArm.rotation = Quaternion.Euler(0f, 0f, 90f);
        revolver.m_hand.OtherHand.Input.Pos = new Vector3(0f, -0.1f, 0f);
        revolver.m_hand.OtherHand.Input.IsGrabbing = true;
    }

    // Loads a speedloader from the object database into the cylinder.
    public static void LoadSpeedloader(Revolver revolver)
    {
        // The prefab is registered once and reused; its six chambers start empty, and the loader
        // that comes out carries the cylinder's chamber states instead.
        if (!IM.OD.ContainsKey("Speedloader"))
        {
            GameObject prefab = new GameObject();
            prefab.AddComponent<Rigidbody>();
            prefab.AddComponent<Speedloader>().Chambers = Enumerable.Range(0, 6).Select(i => new SpeedloaderChamber()).ToList();
            IM.OD["Speedloader"] = new FVRObject { Prefab = prefab };
        }
        // Both are needed: the flag makes Play report a loader, and the ID marks the cylinder as
        // holding one until ejection clears it.
        revolver.UsesSpeedLoadedEjection = true;
        revolver.Cylinder.LoadedSpeedLoaderID = "Speedloader";
    }

    private static void Play(string title, string chambers, Action<Revolver> act)
    {
        Revolver revolver = Build(chambers);
        // Rounds are taken before the act, so a round whose chamber is empty afterwards can be
        // reported as having left.
        FVRFireArmRound[] rounds = revolver.Chambers.Select(c => c.m_round).ToArray();
        act(revolver);
        Console.WriteLine("== " + title + "\n  chambers: " + Letters(revolver.Chambers.Select(c => (c.IsFull, c.IsSpent))));
        if (revolver.UsesSpeedLoadedEjection && !revolver.Cylinder.HasSpeedLoadedIn)
        {
            // The prefab is a Speedloader too, so more than one exists; the last one found is
            // taken as the ejected copy.
            Speedloader loader = UnityEngine.Object.FindObjectsOfType<Speedloader>().Last();
            Console.WriteLine("  speedloader out at " + loader.transform.position + ", holding " + Letters(loader.Chambers.Select(c => (c.IsLoaded, c.IsSpent))));
        }
        for (int i = 0; i < rounds.Length && !revolver.UsesSpeedLoadedEjection; i++)
        {
            if (rounds[i] != null && revolver.Chambers[i].m_round == null)
            {
                // A round no longer among the live objects was palmed onto the round in the other
                // hand; one with a hand set was caught; any other lies where it landed.
                Console.WriteLine("  " + (rounds[i].IsSpent ? "fired case" : "unfired round") + " from chamber " + (i + 1) + ": " +
                                  (!UnityEngine.Object.FindObjectsOfType<FVRFireArmRound>().Contains(rounds[i]) ? "palmed onto the round in the other hand"
                                   : rounds[i].m_hand != null ? "caught in the other hand" : "out at " + rounds[i].transform.position));
            }
        }
        Console.WriteLine("  sounds: " + (revolver.AudioEvents.Count == 0 ? "none" : string.Join(", ", revolver.AudioEvents)));
    }

    private static string Letters(IEnumerable<(bool Full, bool Spent)> chambers)
    {
        return string.Join(" ", chambers.Select(c => !c.Full ? "[ ]" : c.Spent ? "[s]" : "[u]"));
    }
}
