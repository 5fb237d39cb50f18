/*
 * Runs host-and-guest exchanges in one process by flipping InstanceFinder.IsServer around runs of
 * frames, then reads what the mod logged and what it wrote into the game's variable database. Host
 * and Guest each capture console output while the frames run, and Guest puts the server flag back
 * even if its setup throws, so every later step starts as host. Most tests end with Reload, which
 * loads the save again without saving it. Dispose restores the server flag and the default
 * settings after each test, so the shared fixture gives the next test the same starting state. The
 * tests rely on running one at a time, as the assembly-wide DisableTestParallelization setting
 * requires.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using EmployeeManager;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Variables;
using MelonLoader;
using OpioidMod.Systems;
using UnityEngine;
using Xunit;
using Grid = Il2CppScheduleOne.Tiles.Grid;
using Object = UnityEngine.Object;
using EmUi = EmployeeManager.Ui;

namespace OpioidMod.Tests;

/// <summary>
/// Multiplayer sharing through the game's variables, host and guest being the same world seen with
/// InstanceFinder.IsServer true or false, and the Employee Manager compatibility.
/// </summary>
[Collection("Mod")]
public sealed class MultiplayerTests : IDisposable
{
    /// <summary>
    /// The one fixture shared by every class in the "Mod" collection, so the mod and the save are
    /// started once per run, not once per test.
    /// </summary>
    private readonly ModFixture mod;

    public MultiplayerTests(ModFixture mod) => this.mod = mod;

    /// <summary>Employee Manager is installed alongside: its assembly is loaded before the loader starts the mod.</summary>
    [ModuleInitializer]
    internal static void InstallEmployeeManager() => Assembly.Load("EmployeeManager");

    /// <summary>
    /// xUnit creates a new instance for each test and disposes it afterwards, so this resets state
    /// between tests: the server flag goes back to host and every setting goes back to its default,
    /// undoing Edit calls such as the overdose risk.
    /// </summary>
    public void Dispose()
    {
        InstanceFinder.IsServer = true;
        mod.Defaults();
    }

    /// <summary>
    /// Runs as host: the optional setup runs with IsServer already true, then the frames run, and
    /// the returned text is everything logged in that span.
    /// </summary>
    private static string Host(int frames, Action before = null) => ModFixture.Capture(() =>
    {
        InstanceFinder.IsServer = true;
        before?.Invoke();
        Loader.RunFrames(frames);
    });

    /// <summary>
    /// Runs as guest. The finally sets IsServer back to true even when the setup or the frames
    /// throw, because the other helpers, Reload and the next test all expect host.
    /// </summary>
    private static string Guest(int frames, Action before = null) => ModFixture.Capture(() =>
    {
        InstanceFinder.IsServer = false;
        try
        {
            before?.Invoke();
            Loader.RunFrames(frames);
        }
        finally
        {
            InstanceFinder.IsServer = true;
        }
    });

    private static VariableDatabase Db => NetworkSingleton<VariableDatabase>.Instance;

    /// <summary>
    /// Null when the variable doesn't exist or holds no value, so a comparison with a string fails
    /// instead of throwing.
    /// </summary>
    private static string Value(string name) => Db.GetVariable(name)?.GetValue()?.ToString();

    /// <summary>
    /// Throws if no unlocked customer has that NPC ID in the loaded save.
    /// </summary>
    private static Customer CustomerOf(string id) => Customer.UnlockedCustomers.First(c => c.NPC.ID == id);

    private static ItemInstance Item(string id, int quantity = 1) => Registry.GetItem(id).GetDefaultInstance(quantity);

    /// <summary>Gives the customer the product every 2 s until the host's roll makes them overdose.</summary>
    private string Overdose(Customer customer)
    {
        // The highest risk setting with tolerance off makes an overdose come quickly. Dispose puts
        // both settings back.
        mod.Edit("RiskFentanyl", "100.0");
        mod.Edit("Tolerance", "false");
        string log = "";
        // Up to 40 doses, 130 frames apart, and it stops as soon as the accumulated log shows an
        // overdose. The log is returned either way, so the caller's Contains check is what reports
        // a miss.
        for (int i = 0; i < 40 && !log.Contains(" overdosed on "); i++)
            log += Host(130, () => customer.ConsumeProduct(Item("opioidmod:fentanyl")));
        return log;
    }

    /// <summary>The local player holds Narcan right next to the NPC, looking at them, and sprays.</summary>
    private static void Spray(NPC npc)
    {
        var player = Player.Local;
        // Places the player 0.6 behind the NPC on z with identity rotation, so the player faces
        // +z, straight at the NPC.
        player.transform.position = npc.transform.position + new Vector3(0f, 0f, -0.6f);
        player.transform.rotation = Quaternion.identity;
        var inventory = PlayerSingleton<PlayerInventory>.Instance;
        inventory.AddItemToInventory(Item("opioidmod_narcan", 2));
        // Equips the first hotbar slot that holds Narcan. The two units added here are what
        // Narcan() later counts.
        inventory.Equip(inventory.hotbarSlots.IndexOf(inventory.hotbarSlots.First(s => s.ItemInstance?.ID == "opioidmod_narcan")));
        // The press is only handled during the frames the caller runs after this setup.
        GameInput.Press(GameInput.ButtonCode.PrimaryClick);
    }

    /// <summary>
    /// Counts hotbar slots only. After one Spray there are 2 units, 1 once the host confirms a
    /// revive, and still 2 when the host refuses.
    /// </summary>
    private static int Narcan() => PlayerSingleton<PlayerInventory>.Instance.hotbarSlots
        .Where(s => s.ItemInstance?.ID == "opioidmod_narcan").Sum(s => s.Quantity);

    /// <summary>A fresh world for the next test, without saving this one.</summary>
    private void Reload()
    {
        // Switches to host first, so the load runs as it would on the host.
        InstanceFinder.IsServer = true;
        ModFixture.Capture(() =>
        {
            LoadManager.LoadGame(mod.Save);
            Loader.RunFrames(10);
        });
    }

    [Fact]
    public void AHostsOverdoseReachesTheGuestWhoseNarcanTheHostAnswers()
    {
        try
        {
            var dana = CustomerOf("dana_price");
            Assert.Contains("Dana Price overdosed on Fentanyl", Overdose(dana));
            int hash = OverdoseNet.Hash("dana_price");
            // The host publishes the overdose as the hash of the NPC ID in one of the opioidmod_od
            // slots, and any slot may hold it.
            Assert.Contains(Enumerable.Range(0, OverdoseNet.Slots), i => Value("opioidmod_od" + i) == hash.ToString());

            Assert.Contains("The host reports an overdose: Dana Price.", Guest(30));
            // Only two frames run: enough to spray and write the request, too few for an answer,
            // so the guest is left waiting.
            Assert.Contains("Used Narcan on Dana Price; waiting for the host.", Guest(2, () => Spray(dana.NPC)));
            // The guest's request is the same hash written to opioidmod_narcan, and the unit is
            // not spent yet.
            Assert.Equal(hash.ToString(), Value("opioidmod_narcan"));
            Assert.Equal(2, Narcan());

            // The guest's write reaches the host with the guest's connection; the mod relays it as the host's own.
            string host = Host(20);
            Assert.Contains("Multiplayer: another player used Narcan on Dana Price.", host);
            Assert.Contains("Dana Price was revived with another player's Narcan.", host);
            Assert.False(dana.NPC.Health.IsKnockedOut);
            string guest = Guest(30);
            Assert.Contains("Multiplayer: the host's game got your Narcan.", guest);
            Assert.Contains("Dana Price was revived with your Narcan (the host confirmed it).", guest);
            // The unit is spent only after the host's confirmation, so 2 becomes 1.
            Assert.Equal(1, Narcan());
        }
        finally
        {
            Reload();
        }
    }

    [Fact]
    public void AJoiningPlayersNarcanIsRelayedAsTheHostsOwnAndAGuestHearsItsEcho()
    {
        try
        {
            // The host lists Lee, who is not overdosing there; a guest sprays him.
            int hash = OverdoseNet.Hash("lee_moss");
            // The test expects a 0 written from connection ID -1 not to be relayed as a Narcan
            // use. This also leaves the variable at 0 before the real request.
            Assert.DoesNotContain("another player used Narcan on", Host(1, () => Db.ReceiveValue(new NetworkConnection(-1), "opioidmod_narcan", "0")));
            var lee = CustomerOf("lee_moss").NPC;
            // Lee is listed by writing his hash straight into slot 5, with no overdose on the
            // host.
            Db.SetVariableValue("opioidmod_od5", hash.ToString());
            Assert.Contains("The host reports an overdose: Lee Moss.", Guest(30));
            Guest(2, () => Spray(lee));

            // On the host: the value from the guest's connection is taken as the host's own; with
            // nobody overdosing the host answers 0.
            string relayed = Host(20);
            Assert.Contains("Multiplayer: another player used Narcan on Lee Moss.", relayed);
            Assert.Contains("another player used Narcan, but nobody there was overdosing any more.", relayed);
            // 0 is the host's answer when there is nobody to revive.
            Assert.Equal("0", Value("opioidmod_narcan"));

            // On the guest: its request is passed back (the echo), then the host's 0, so it failed
            // and the Narcan is kept.
            string answered = Guest(40);
            Assert.Contains("Multiplayer: the host's game got your Narcan.", answered);
            Assert.Contains("Narcan on Lee Moss: the host's game says nobody there needed it any more.", answered);
            Assert.Equal(2, Narcan());

            // Without the echo, the host never got it.
            Guest(2, () => GameInput.Press(GameInput.ButtonCode.PrimaryClick));
            // This second request runs no host frames, so nothing echoes it back. After 330 guest
            // frames the guest gives up and keeps its Narcan.
            Assert.Contains("no answer, and the host's game never passed the request on", Guest(330));
            Assert.Equal(2, Narcan());
        }
        finally
        {
            Reload();
        }
    }

    [Fact]
    public void AHostsWithdrawalStepsShowOnTheGuestsCustomers()
    {
        try
        {
            mod.Edit("Overdoses", "false");
            var lee = CustomerOf("lee_moss");
            Host(5, () => lee.ConsumeProduct(Item("opioidmod:percocet")));
            Assert.True(Tolerance.TryGet("lee_moss", out var entry));
            // Forces high dependence and a long time since the last dose, so withdrawal starts
            // within the next host frames.
            entry.Dependence = 50f;
            entry.SinceDoseSeconds = 4000f;
            Assert.Contains("Withdrawal: Lee Moss (Hooked) is rough", Host(40));
            // The shared value packs the key and the step as key × 4 + step, with 1 as the first
            // step. For example, key 7 would be stored as 29.
            string packed = (WithdrawalNet.Key("lee_moss") * 4 + 1).ToString();
            Assert.Contains(Enumerable.Range(0, WithdrawalNet.Slots), i => Value("opioidmod_wd" + i) == packed);

            Guest(20);
            Assert.Equal(1, WithdrawalNet.StepOf("lee_moss", out _));

            // A dose on the host ends it, and the guest's customer stops shaking.
            Host(150, () => lee.ConsumeProduct(Item("opioidmod:percocet")));
            // After the dose, no slot holds Lee's packed value any more.
            Assert.DoesNotContain(Enumerable.Range(0, WithdrawalNet.Slots), i => Value("opioidmod_wd" + i) == packed);
            Guest(20);
            Assert.Equal(0, WithdrawalNet.StepOf("lee_moss", out _));
        }
        finally
        {
            Reload();
        }
    }

    [Fact]
    public void TheHostsPracticeIsSharedAndAGuestHiresDrOkoroThroughIt()
    {
        try
        {
            mod.Edit("DoctorHireFee", "100.0");
            var doctor = DoctorNpc.Find();
            // Doc has introduced him on the host; the guest's copy of him is not a contact yet.
            Practice.Introduced = true;
            Host(30);
            Assert.False(doctor.Relationship.IsUnlocked);

            Assert.Contains("Dr. Okoro: already introduced in the host's game; added to your contacts.", Guest(40));
            Assert.True(doctor.Relationship.IsUnlocked);
            Assert.True(PracticeNet.HostShares);

            // The guest talks to him: the host's terms, then the hire choice.
            Player.Local.transform.position = doctor.Position + new Vector3(1f, 0f, 0f);
            Guest(2, () => GameInput.Press(GameInput.ButtonCode.Interact));
            Assert.StartsWith("Halloway's friend. $100 up front", Singleton<DialogueCanvas>.Instance.CurrentText);
            var talk = doctor.Transform.gameObject.GetComponents<MonoBehaviour>().First(c => c.GetType().Name == "DialogueOnInteract");
            // Choose is non-public, so reflection calls it with the hire option's ID. Busy then
            // shows the request waiting on the host.
            Guest(1, () => talk.GetType().GetMethod("Choose", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(talk, ["opioidmod_practice_hire"]));
            Assert.True(PracticeNet.Busy);

            // Cash is read before the host frames run, so the difference is exactly the fee of 100
            // set above.
            float cash = NetworkSingleton<MoneyManager>.Instance.cashBalance;
            Assert.Contains("Dr. Okoro is hired.", Host(60));
            Assert.Contains("Dr. Okoro: you hired him for $100.", Guest(40));
            Assert.Equal(cash - 100f, NetworkSingleton<MoneyManager>.Instance.cashBalance);
            Assert.True(PracticeNet.View().Hired);
        }
        finally
        {
            Reload();
        }
    }

    [Fact]
    public void DocsDebtOnTheHostIsTheGuestsToo()
    {
        var doc = NPCManager.NPCRegistry.First(n => n.ID == "opioidmod_doc").TryCast<Supplier>();
        float before = doc._debt;
        try
        {
            Host(40, () => doc.ChangeDebt(125.5f));
            // The debt is stored as cents plus one. With before at 0, 125.5 becomes 12550 + 1 =
            // 12551.
            Assert.Equal((Mathf.RoundToInt((before + 125.5f) * 100f) + 1).ToString(), Value("opioidmod_doc_debt"));

            // The guest zeroes its own debt, and the host's value replaces it during the guest
            // frames.
            string log = Guest(40, () => doc._debt = 0f);
            Assert.Contains($"Doc's debt from the host: ${before + 125.5f:0.00} (was $0.00 here).", log);
            Assert.Equal(before + 125.5f, doc._debt, 2);
        }
        finally
        {
            // Puts the debt back and runs host frames so the shared variable is rewritten with it,
            // since this test doesn't reload.
            doc._debt = before;
            Host(40);
        }
    }

    [Fact]
    public void TheLoadReportsHostOrGuestWithTheSettingsCode()
    {
        try
        {
            // A load with IsServer false logs the joined-game line. The host line below is checked
            // against the code computed after MorphinePrice is edited.
            string log = ModFixture.Capture(() =>
            {
                InstanceFinder.IsServer = false;
                LoadManager.LoadGame(mod.Save);
            });
            Assert.Contains($"Multiplayer: you've joined someone else's game. Opioid Mod 1.0.0, settings code {Cfg.MultiplayerCode()} (it should match the host's).", log);
            mod.Edit("MorphinePrice", "120.0");
            Assert.Contains($"Multiplayer: you're the host. Opioid Mod 1.0.0, settings code {Cfg.MultiplayerCode()}.",
                ModFixture.Capture(() => { InstanceFinder.IsServer = true; LoadManager.LoadGame(mod.Save); }));
        }
        finally
        {
            Reload();
        }
    }

    [Fact]
    public void EmployeeManagersAppShowsTheMachinesByNameJobAndColourAndTakesThemInLists()
    {
        // StartLog is what the fixture captured while the mod loaded, which happened after the
        // module initializer had already loaded Employee Manager.
        Assert.Contains("Employee Manager 1.0.0.0: its app shows our machines by name, with the job that runs them (6 spots in 2 methods).", mod.StartLog);
        var grid = Object.FindObjectOfType<Grid>();
        // Places two machines 4 units apart. The finally destroys both and runs a frame, because
        // Unity's Destroy takes effect at the end of a frame.
        var processor = Singleton<BuildManager>.Instance.CreateGridItem(Item("opioidmod_botanicalprocessor"), grid, new Vector2(20f, 20f), 0);
        var station = Singleton<BuildManager>.Instance.CreateGridItem(Item("chemistrystation"), grid, new Vector2(24f, 20f), 0);
        try
        {
            var rows = StaffScreen.Objects();
            var machine = Assert.Single(rows, r => r.Label == "Botanical Processor");
            Assert.Equal((Role.Botanist, EmUi.Botanist), (machine.Role, machine.Colour));
            var plain = Assert.Single(rows, r => r.Label == "Chemistry Station");
            Assert.Equal((Role.Chemist, EmUi.Chemist), (plain.Role, plain.Colour));
            Assert.Contains(StaffScreen.Catalog(), r => r.Label == "Tablet Press" && r.Role == Role.Handler && r.Colour == EmUi.Handler);

            var botanist = new BotanistConfiguration(null).Assigns;
            // A botanist's assignment list takes the mod's processor.
            Assert.True(Edits.AcceptsInList(botanist, processor));
        }
        finally
        {
            Object.Destroy(processor.gameObject);
            Object.Destroy(station.gameObject);
            Loader.RunFrames(1);
        }
    }
}
