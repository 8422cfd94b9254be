/*
 * Loads the plugin the way BepInEx would, by writing its config file and then adding it to a new
 * GameObject, and checks how the revolver's rod ejection, jerk and gravity drop change with each
 * setting. Each test builds revolvers with Program.Build and reads their chambers back through
 * Left, or inspects rounds, hands and speedloaders directly. Set changes a setting on the loaded
 * plugin, and Dispose destroys the plugin after every test so its hooks are gone before the next
 * one.
 */
using System;
using System.IO;
using System.Linq;
using FistVR;
using Sellelia;
using UnityEngine;
using Xunit;

// Hooks are global, so tests that load the plugin run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StickyCylinderCartridgesTests : IDisposable
{
    private static readonly string ConfigPath = Path.Combine("BepInEx", "config", "h3vr.sellelia.sticky_cylinder_cartridges.cfg");
    private static readonly Action<Revolver> PressRod = r => r.EjectChambers();
    private static readonly Action<Revolver> TipUp = r => TipUpThen(r, () => { });
    private StickyCylinderCartridges plugin;

    // Loads the plugin as BepInEx does, from a config file holding just the given "Key = value" lines.
    private void Load(params string[] settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        // The file is written before the component is added, because the config is read while the
        // plugin is constructed; keys not given fall back to their defaults.
        File.WriteAllLines(ConfigPath, settings.Prepend("[StickyCylinderCartridges]"));
        plugin = new GameObject().AddComponent<StickyCylinderCartridges>();
    }

    private void Set<T>(string key, T value)
    {
        // Bind on a key the plugin has bound returns its entry; T must match that entry's type, so
        // Jerk Out Chance needs 1f, not 1.
        plugin.Config.Bind("StickyCylinderCartridges", key, value).Value = value;
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(plugin.gameObject);
    }

    private static void TipUpThen(Revolver revolver, Action change)
    {
        Program.TipUp(revolver);
        change();
        revolver.UpdateCylinderRelease();
    }

    // What each chamber holds after the act: s a fired case, u an unfired round, . nothing.
    private static string Left(string chambers, Action<Revolver> act)
    {
        Revolver revolver = Program.Build(chambers);
        act(revolver);
        return string.Concat(revolver.Chambers.Select(c => !c.IsFull ? '.' : c.IsSpent ? 's' : 'u'));
    }

    [Fact]
    public void LoadingWritesTheSettingsTakesEditedValuesAndHooksEjection()
    {
        // 1.5 is written back as 1, so the failure chance is clamped to at most 1; the angle of 30
        // is kept.
        Load("Ejection Rod Failure Chance = 1.5", "Gravity Ejection Angle = 30");

        string written = File.ReadAllText(ConfigPath);
        foreach (string line in new[] { "Differentiation between Fired/Unfired = true", "Jerk Out Chance = 0", "Ejection Rod Failure Chance = 1", "Enable Gravity Ejection = true",
                                        "Gravity Ejection Angle = 30", "Enable Easier Jerk Out = false", "Required Jerk Out Force = 2" })
        {
            Assert.Contains(line, written);
        }
        // The rod always fails now: the fired case stays and the unfired round still comes out.
        Assert.Equal("s.", Left("su", PressRod));
    }

    [Fact]
    public void EjectorRodPushesEverythingOutAndAnEmptyCylinderStaysSilent()
    {
        Load();
        Revolver revolver = Program.Build("su");
        revolver.Cylinder.LoadedSpeedLoaderID = "Speedloader";
        revolver.EjectChambers();
        Assert.True(revolver.Chambers.All(c => !c.IsFull) && !revolver.Cylinder.HasSpeedLoadedIn);
        Assert.Equal(new[] { FirearmAudioEventType.MagazineOut }, revolver.AudioEvents);

        Revolver empty = Program.Build("..");
        empty.EjectChambers();
        Assert.Empty(empty.AudioEvents);
    }

    [Fact]
    public void JerkSlidesOutUnfiredRoundsAndFiredCasesOnlyByChanceOrWithoutDifferentiation()
    {
        Load();
        // Speed 3 passes the default force of 2; with Jerk Out Chance 0 only the unfired round
        // slides out.
        Assert.Equal("s.", Left("su", r => Program.Jerk(r, 3f)));
        Set("Jerk Out Chance", 1f);
        Assert.Equal("..", Left("su", r => Program.Jerk(r, 3f)));
        Set("Jerk Out Chance", 0f);
        Set("Differentiation between Fired/Unfired", false);
        Assert.Equal("..", Left("su", r => Program.Jerk(r, 3f)));

        Revolver inverted = Program.Build("u");
        FVRFireArmRound round = inverted.Chambers[0].m_round;
        inverted.AngInvert = true;
        // With AngInvert the open end faces +z, so the jerk goes the other way and the round
        // leaves at positive z, moving in +z.
        Program.Jerk(inverted, -3f);
        Assert.True(round.transform.position.z > 0f && round.GetComponent<Rigidbody>().velocity.z > 0f);
    }

    [Fact]
    public void SpeedloaderComesOutWithTheChambersStateUnlessItHoldsNoRounds()
    {
        Load();
        Revolver revolver = Program.Build("su.");
        Program.LoadSpeedloader(revolver);
        revolver.EjectChambers();
        Speedloader loader = UnityEngine.Object.FindObjectsOfType<Speedloader>().Last();
        Assert.NotSame(IM.OD["Speedloader"].GetGameObject(), loader.gameObject);
        Assert.Equal(-revolver.Cylinder.CartridgeLength * 1.6f, loader.transform.position.z, 4);
        Assert.Equal(new[] { (true, true), (true, false), (false, false) }, loader.Chambers.Take(3).Select(c => (c.IsLoaded, c.IsSpent)));
        Assert.True(revolver.Chambers.All(c => !c.IsFull));

        Assert.Equal("...", Left("...", r =>
        {
            Program.LoadSpeedloader(r);
            r.EjectChambers();
            Assert.True(r.Cylinder.HasSpeedLoadedIn);
        }));
    }

    [Fact]
    public void GravityDropsUnfiredRoundsIntoTheOtherHandOnlyWithTheCylinderOpenAndMuzzleUp()
    {
        Load();
        GM.CurrentPlayerBody.IFF = 7;
        Revolver revolver = Program.Build("suu");
        FVRFireArmRound first = revolver.Chambers[1].m_round, second = revolver.Chambers[2].m_round;
        TipUp(revolver);
        Assert.True(revolver.Chambers[0].IsFull && !revolver.Chambers[1].IsFull && !revolver.Chambers[2].IsFull);
        Assert.Same(first, revolver.m_hand.OtherHand.CurrentInteractable);
        Assert.Same(revolver.m_hand.OtherHand, first.m_hand);
        // The caught round takes the player's IFF, 7 as set above, and the second unfired round is
        // palmed onto it as one proxy instead of staying a live object.
        Assert.Equal(7, first.IFF);
        Assert.Single(first.ProxyRounds);
        Assert.DoesNotContain(second, UnityEngine.Object.FindObjectsOfType<FVRFireArmRound>());

        // Closing the cylinder, or tipping the muzzle only to 30 degrees off vertical, keeps the
        // round in.
        Assert.Equal("u", Left("u", r => TipUpThen(r, () => r.CylinderArm.rotation = Quaternion.identity)));
        Assert.Equal("u", Left("u", r => TipUpThen(r, () => r.transform.rotation = Quaternion.Euler(-60f, 0f, 0f))));
    }

    [Fact]
    public void EasierJerkOutLowersTheForceAJerkNeeds()
    {
        Load("Required Jerk Out Force = 1");
        Assert.Equal("su", Left("su", r => Program.Jerk(r, 1.5f)));

        UnityEngine.Object.Destroy(plugin.gameObject);
        Load("Enable Easier Jerk Out = true", "Required Jerk Out Force = 1");
        Assert.Equal("s.", Left("su", r => Program.Jerk(r, 1.5f)));
    }

    [Fact]
    public void RevolverWithAMagazineKeepsTheGamesEjection()
    {
        Load();
        Assert.Equal("..", Left("su", r =>
        {
            r.Magazine = new FVRFireArmMagazine();
            r.EjectChambers();
        }));
    }

    [Fact]
    public void ChangedSettingsMoveTheHooksWithinASecond()
    {
        Load("Required Jerk Out Force = 1");
        Set("Enable Gravity Ejection", false);
        Set("Enable Easier Jerk Out", true);
        MonoBehaviour.AdvanceTime(1f);

        // Gravity is now off, and Easier Jerk Out lets the force of 1 from the file admit a 1.5
        // jerk.
        Assert.Equal("u", Left("u", TipUp));
        Assert.Equal(".", Left("u", r => Program.Jerk(r, 1.5f)));
    }

    [Fact]
    public void DestroyedPluginLeavesTheGamesOwnEjection()
    {
        Load("Ejection Rod Failure Chance = 1", "Enable Easier Jerk Out = true", "Required Jerk Out Force = 1");
        UnityEngine.Object.Destroy(plugin.gameObject);

        Assert.Equal(".", Left("s", PressRod));
        Assert.Equal("u", Left("u", r => Program.Jerk(r, 1.5f)));
        Assert.Equal("u", Left("u", TipUp));
    }
}
