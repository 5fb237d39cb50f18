/*
 * Exercises the opioid effects on customers and on the player, customer and player overdoses with
 * Narcan rescue, and the top-screen message the mod borrows from the HUD. Tests spawn their own
 * characters when they need one and record them in fresh. Dispose, which xUnit calls after each
 * test, resets the settings, removes and destroys those characters, and takes any leftover Narcan
 * off the hotbar. Overdose() sets up full-risk Percocet and cycles through unlocked customers
 * until one collapses, while HoldNarcan and Click give and use Narcan the way a player would. The
 * effect tests apply a product, let frames run, check the game values it moves, then clear it and
 * check that each value returns.
 */
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Avatar;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.FX;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vision;
using Il2CppScheduleOne.VoiceOver;
using MelonLoader;
using OpioidMod.Effects;
using Xunit;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

namespace OpioidMod.Tests;

/// <summary>Overdoses, Narcan, the top-screen text and the custom effects on customers and on the player.</summary>
[Collection("Mod")]
public sealed class EffectTests : IDisposable
{
    private const string Narcan = "opioidmod_narcan";
    private readonly ModFixture mod;
    /// <summary>
    /// Characters spawned by FreshNpc, torn down in Dispose.
    /// </summary>
    private readonly List<NPC> fresh = new();

    public EffectTests(ModFixture mod)
    {
        this.mod = mod;
        mod.Defaults();
    }

    public void Dispose()
    {
        // Settings come first, since Overdose and several tests change risk, window and effect
        // settings.
        mod.Defaults();
        foreach (var npc in fresh)
        {
            // Removed from the registry as well as destroyed, so NPC lookups don't find the
            // spawned ones.
            NPCManager.NPCRegistry.Remove(npc);
            Object.Destroy(npc.gameObject);
        }
        var inventory = PlayerSingleton<PlayerInventory>.Instance;
        foreach (var slot in inventory.hotbarSlots.Where(s => s.ItemInstance?.ID == Narcan))
        {
            // Empties each Narcan slot by its full quantity, so the next test's HoldNarcan starts
            // from the count it gives.
            slot.ChangeQuantity(-slot.Quantity);
        }
        // Equip(-1) leaves nothing in hand; the two frames let the Destroy calls, which Unity
        // defers to the end of the frame, go through before the next test.
        inventory.Equip(-1);
        Loader.RunFrames(2);
    }

    private static ProductItemInstance Dose(string id) =>
        (ProductItemInstance)Registry.GetItem(id).GetDefaultInstance(1);

    private static Vector3 Eye => UnityEngine.Camera.main.transform.position;

    /// <summary>A point on the ground this far ahead of the player's view (behind it when negative).</summary>
    private static Vector3 Ahead(float metres)
    {
        var forward = UnityEngine.Camera.main.transform.forward;
        // Flattening the view direction keeps the point on the ground however far the camera
        // tilts; a camera looking straight up or down leaves a zero direction, so the point falls
        // under the eye.
        forward.y = 0f;
        var eye = Eye;
        return new Vector3(eye.x, 0f, eye.z) + forward.normalized * metres;
    }

    /// <summary>A character of its own, not a customer, standing in front of the player.</summary>
    private NPC FreshNpc()
    {
        var npc = NPC.Create<NPC>("fx_test_" + Guid.NewGuid().ToString("N"), "Test", "Subject", Ahead(3f));
        fresh.Add(npc);
        return npc;
    }

    /// <summary>Doses the world's unlocked customers in turn until one overdoses (a 50 % chance each at full risk).</summary>
    private Customer Overdose()
    {
        // These settings make every attempt run at full risk with a 10 s overdose window; Dispose
        // puts them back.
        mod.Edit("Tolerance", "false");
        mod.Edit("RiskPercocet", "100.0");
        mod.Edit("OverdoseWindowSeconds", "10.0");
        var customers = Customer.UnlockedCustomers.ToList();
        for (int i = 0; i < 60; i++)
        {
            // i % Count walks round the customers, so a list shorter than 60 is dosed more than
            // once; an empty list would make the modulo throw.
            var customer = customers[i % customers.Count];
            // Customers already out are skipped but still cost the 45-frame wait below.
            if (customer.NPC.IsConscious)
            {
                customer.ConsumeProduct(Dose("opioidmod:percocet"));
                if (customer.NPC.Health.IsKnockedOut)
                {
                    return customer;
                }
            }
            Loader.RunFrames(45);
        }
        // Sixty attempts with nobody collapsing fails the test.
        throw new Xunit.Sdk.XunitException("Nobody overdosed.");
    }

    /// <summary>Puts Narcan in the hotbar and holds it.</summary>
    private static ItemSlot HoldNarcan(int count)
    {
        var inventory = PlayerSingleton<PlayerInventory>.Instance;
        // The console give command adds the Narcan; the first hotbar slot holding it is equipped
        // and returned so tests can watch its quantity.
        Il2CppScheduleOne.Console.SubmitCommand($"give narcan {count}");
        int index = inventory.hotbarSlots.ToList().FindIndex(s => s.ItemInstance?.ID == Narcan);
        inventory.Equip(index);
        return inventory.hotbarSlots[index];
    }

    private static string Click()
    {
        // The press is read on the next frame, so the log captured over that frame holds the
        // click's on-screen messages.
        GameInput.Press(GameInput.ButtonCode.PrimaryClick);
        return ModFixture.Capture(() => Loader.RunFrames(1));
    }

    [Fact]
    public void AnOverdoseKnocksTheCustomerOutForTheWindowThenKills()
    {
        NPC npc = null;
        try
        {
            // The overdose runs inside Capture so its log lines can be checked.
            string log = ModFixture.Capture(() => npc = Overdose().NPC);
            float before = npc.RelationData.RelationDelta;
            Assert.Contains($"On screen: Overdose! {npc.FullName} collapsed on Percocet. Get Narcan to them within 10s.", log);
            Assert.Contains($"{npc.FullName} overdosed on Percocet (risk 50", log);
            Assert.StartsWith("Overdose!", Singleton<HUD>.Instance.topScreenText.text);

            // Revive doesn't end an overdose: 300 frames later the customer is still knocked out
            // and shows the not-breathing text.
            npc.Health.Revive();
            Loader.RunFrames(300);
            Assert.True(npc.Health.IsKnockedOut);
            Assert.Equal("Not breathing! Needs Narcan", npc.WorldSpaceDialogue);
            // Another 360 frames runs past the 10 s window; the customer dies and the relationship
            // ends 0.75 below its value just after the collapse.
            log = ModFixture.Capture(() => Loader.RunFrames(360));
            Assert.True(npc.Health.IsDead);
            Assert.Contains($"{npc.FullName} died of an overdose.", log);
            Assert.Equal(before - 0.75f, npc.RelationData.RelationDelta, 3);
        }
        finally
        {
            // Reviving in the finally gives later tests a living customer.
            npc?.Health.Revive();
        }
    }

    [Fact]
    public void WithoutDeathsAnUnrevivedCustomerComesRound()
    {
        NPC npc = null;
        try
        {
            ModFixture.Capture(() => npc = Overdose().NPC);
            // Turning deaths off after the collapse is enough: 660 frames later the customer is
            // conscious and the came-round message has been shown.
            mod.Edit("OverdoseDeaths", "false");
            string log = ModFixture.Capture(() => Loader.RunFrames(660));
            Assert.True(npc.IsConscious);
            Assert.Contains($"On screen: {npc.FullName} came round on their own.", log);
        }
        finally
        {
            npc?.Health.Revive();
        }
    }

    [Fact]
    public void NarcanIsSoldByDocAndRevivesTheOverdosingCustomerInFront()
    {
        Assert.NotNull(Registry.GetItem(Narcan));
        var doc = (Supplier)NPCManager.GetNPC("opioidmod_doc");
        // Doc lists Narcan at 120.
        Assert.Contains(doc.Shop.Listings, l => l.Item.ID == Narcan && l.Price == 120f);

        NPC npc = null;
        Vector3 home = default;
        try
        {
            var slot = HoldNarcan(2);
            ModFixture.Capture(() => npc = Overdose().NPC);
            home = npc.transform.position;
            float before = npc.RelationData.RelationDelta;

            // Two metres behind the player the Narcan is refused with a hint and not used up.
            npc.transform.position = Ahead(-2f);
            Assert.Contains("On screen: Narcan: get right next to the person who's overdosing.", Click());
            Assert.Equal(2, slot.Quantity);

            // Two metres ahead it revives: one dose is spent, the relationship rises by 0.4, a
            // spray clip plays, and within 60 frames the customer coughs.
            npc.transform.position = Ahead(2f);
            string log = Click();
            Assert.Contains($"On screen: Revived! You brought {npc.FullName} back.", log);
            Assert.True(npc.IsConscious);
            Assert.Equal(1, slot.Quantity);
            Assert.Equal(before + 0.4f, npc.RelationData.RelationDelta, 3);
            Assert.Contains(Object.FindObjectsOfType<UnityEngine.AudioSource>(), s => s.isPlaying && s.clip.name.StartsWith("Spray"));
            Loader.RunFrames(60);
            Assert.Contains(npc.VoiceOverEmitter.Played, p => p.Line == EVOLineType.Cough);
        }
        finally
        {
            if (npc != null)
            {
                npc.Health.Revive();
                // The customer is revived and moved back to where Overdose found them.
                npc.transform.position = home;
            }
        }
    }

    [Fact]
    public void TopScreenTextIsLentAndGivenBack()
    {
        // 600 idle frames first, so a message left by an earlier test has run out before this one
        // starts.
        Loader.RunFrames(600);
        var hud = Singleton<HUD>.Instance;
        // Text already on the HUD; the Narcan message takes the slot, holds it past 170 frames but
        // not 190, then puts the earlier text back.
        hud.ShowTopScreenText("Press E to open");
        HoldNarcan(1);
        Assert.Contains("On screen: Narcan: nobody nearby needs it.", Click());
        Assert.Equal("Narcan: nobody nearby needs it.", hud.topScreenText.text);
        Loader.RunFrames(170);
        Assert.Equal("Narcan: nobody nearby needs it.", hud.topScreenText.text);
        Loader.RunFrames(20);
        Assert.Equal("Press E to open", hud.topScreenText.text);
        hud.HideTopScreenText();
    }

    [Fact]
    public void ThirtyEffectsAreRegisteredSixToADrug()
    {
        // Thirty distinct effect ids against six drugs of six effects each, so at least 6 of the
        // 36 drug slots repeat an id.
        var all = Singleton<PropertyUtility>.Instance.AllProperties.Select(p => p.ID).Where(id => id.StartsWith("opioidmod_fx_")).ToList();
        Assert.Equal(30, all.Distinct().Count());
        foreach (var drug in new[] { "morphine", "heroin", "oxycodone", "percocet", "fentanyl", "lacedheroin" })
        {
            var properties = ((ProductDefinition)Registry.GetItem("opioidmod:" + drug)).Properties.Select(p => p.ID).ToList();
            Assert.Equal(6, properties.Count);
            Assert.All(properties, id => Assert.Contains(id, all));
        }
    }

    [Fact]
    public void AProductChangesACustomerUntilItIsCleared()
    {
        var npc = FreshNpc();
        var morphine = Dose("opioidmod:morphine");
        var av = npc.Avatar;
        // Morphine slows the customer to 0.455 of normal speed, narrows the pupils, sets sedated
        // eyelids, slows animation to 0.65 and tilts the head.
        morphine.ApplyEffectsToNPC(npc);
        Loader.RunFrames(30);
        Assert.Equal(0.455f, npc.Movement.SpeedController._speedMultiplier, 3);
        Assert.Equal(0.1f, av.Eyes.PupilDilation);
        Assert.Equal(EyelidPosition.Sedated, av.Eyes.EyelidRestingPosition);
        Assert.Equal(0.65f, av.Animation._animator.speed, 3);
        Assert.NotEqual(Quaternion.identity, av.HeadBone.localRotation);
        // An impact of 40 lands as 10, a quarter, while the effect is on; after clearing it lands
        // in full.
        npc.ProcessImpactForce(av.CenterPoint, Vector3.forward, 40f);
        Assert.Equal(10f, npc.LastImpactForce, 3);

        morphine.ClearEffectsFromNPC(npc);
        Loader.RunFrames(2);
        Assert.Equal(1f, npc.Movement.SpeedController._speedMultiplier);
        Assert.Equal(0.5f, av.Eyes.PupilDilation);
        Assert.Equal(EyelidPosition.Relaxed, av.Eyes.EyelidRestingPosition);
        Assert.Equal(1f, av.Animation._animator.speed);
        Assert.Equal(Quaternion.identity, av.HeadBone.localRotation);
        npc.ProcessImpactForce(av.CenterPoint, Vector3.forward, 40f);
        Assert.Equal(40f, npc.LastImpactForce);
    }

    [Fact]
    public void FentanylKnocksACustomerOutAndDownAndTurnsThemBlueOnTheHostOnly()
    {
        var fentanyl = Dose("opioidmod:fentanyl");
        bool ragdolled = false, knockedOut = false, dots = false, blue = false;
        // Applies fentanyl and samples every 30 frames, 50 times, 1500 frames in all, recording
        // whether each sign appeared at any point.
        void Watch(NPC npc)
        {
            fentanyl.ApplyEffectsToNPC(npc);
            ragdolled = knockedOut = dots = blue = false;
            var skin = npc.Avatar.Effects.SkinColorSmoother;
            for (int i = 0; i < 50; i++)
            {
                Loader.RunFrames(30);
                // A fall while still conscious is the blackout's, not the knockout's.
                ragdolled |= npc.Avatar.Ragdolled && npc.IsConscious;
                knockedOut |= npc.Health.IsKnockedOut;
                dots |= npc.WorldSpaceDialogue == "...";
                blue |= skin.CurrentValue != skin.DefaultValue;
            }
            fentanyl.ClearEffectsFromNPC(npc);
        }

        // As a client rather than the server, the customer neither falls nor is knocked out but
        // still turns blue; the finally restores the server flag for the rest of the run.
        Il2CppFishNet.InstanceFinder.IsServer = false;
        try
        {
            Watch(FreshNpc());
        }
        finally
        {
            Il2CppFishNet.InstanceFinder.IsServer = true;
        }
        Assert.False(ragdolled || knockedOut);
        Assert.True(blue);

        var host = FreshNpc();
        Watch(host);
        Assert.True(ragdolled && knockedOut && dots);
        // 600 frames after clearing, the host-side customer is up and no longer ragdolled.
        Loader.RunFrames(600);
        Assert.True(host.IsConscious);
        Assert.False(host.Avatar.Ragdolled);
    }

    [Fact]
    public void TunnelVisionMissesWhatIsBehindButNotWhatIsPlainlySeen()
    {
        var npc = FreshNpc();
        var behind = FreshNpc();
        behind.transform.position = npc.transform.position - npc.transform.forward * 3f;
        Dose("opioidmod:heroin").ApplyEffectsToNPC(npc);
        Loader.RunFrames(1);
        Assert.Equal("Happy", npc.Avatar.EmotionManager.CurrentEmotion);
        // Under heroin a suspicious glimpse of someone behind is not registered, but plain sight
        // still is.
        npc.Awareness.VisionEvent(new VisionEventReceipt { Target = behind.NetworkObject, State = EVisualState.Suspicious });
        Assert.Empty(npc.Awareness.Seen);
        npc.Awareness.VisionEvent(new VisionEventReceipt { Target = behind.NetworkObject, State = EVisualState.Visible });
        Assert.Single(npc.Awareness.Seen);
    }

    [Fact]
    public void TheCustomProductsPleaseCustomersWhoLikeTheirOldEffects()
    {
        var lee = NPCManager.GetNPC("lee_moss").GetComponent<Customer>();
        var morphine = (ProductDefinition)Registry.GetItem("opioidmod:morphine");
        // With the mod's effects counted, this customer enjoys morphine 0.15 more; the finally
        // turns FxCatalog.InUse back on for the other tests.
        float with = lee.GetProductEnjoyment(morphine, EQuality.Standard);
        FxCatalog.InUse = false;
        try
        {
            Assert.Equal(with - 0.15f, lee.GetProductEnjoyment(morphine, EQuality.Standard), 3);
        }
        finally
        {
            FxCatalog.InUse = true;
        }
    }

    private static PlayerMovement Move => PlayerSingleton<PlayerMovement>.Instance;
    private static PlayerCamera Cam => PlayerSingleton<PlayerCamera>.Instance;

    [Fact]
    public void HeroinWorksOnThePlayerUntilItAndTheWithdrawalAreOver()
    {
        // A 2 s withdrawal lets the test see it start and end within its frame budget.
        mod.Edit("WithdrawalSeconds", "2.0");
        var heroin = Dose("opioidmod:heroin");
        var player = Player.Local;
        var listener = Cam.GetComponent<UnityEngine.AudioListener>();
        var ppm = Singleton<PostProcessingManager>.Instance;
        float fov = Cam.Camera.fieldOfView;
        bool rolled = false;
        string log = ModFixture.Capture(() =>
        {
            heroin.ApplyEffectsToPlayer(player);
            for (int i = 0; i < 60; i++)
            {
                Loader.RunFrames(1);
                // localEulerAngles reports 0 to 360, so a roll either way reads above 0.05; the
                // later check for 0 to three places needs the roll fully gone, not wrapped near
                // 360.
                rolled |= Math.Abs(Cam.transform.localEulerAngles.z) > 0.05f;
            }
        });
        Assert.Contains("You feel Rush.", log);
        Assert.Contains("You feel Tunnel Vision.", log);
        Assert.True(rolled);
        Assert.True(Move.MoveSpeedMultiplier < 0.85f);
        Assert.True(Cam.fovOverriden);
        Assert.NotEqual(fov, Cam.Camera.fieldOfView);
        Assert.True(ppm.BloomController.CurrentValue > ppm.BloomController.DefaultValue);
        var muffle = listener.GetComponent<UnityEngine.AudioLowPassFilter>();
        Assert.True(muffle.enabled && muffle.cutoffFrequency < 22000f);
        Assert.Contains(Object.FindObjectsOfType<UnityEngine.UI.Image>(), i => i.name == "Tunnel" && i.gameObject.activeInHierarchy);

        // Clearing, reapplying and clearing again ends the high with a Withdrawal notification,
        // during which stamina drains faster.
        heroin.ClearEffectsFromPlayer(player);
        heroin.ApplyEffectsToPlayer(player);
        heroin.ClearEffectsFromPlayer(player);
        Assert.Contains(Singleton<NotificationsManager>.Instance.Shown, n => n.Title == "Withdrawal");
        Loader.RunFrames(5);
        Assert.True(PlayerMovement.StaminaDrainRate > 1f);
        // 240 frames later the withdrawal is over, and speed, stamina, field of view, bloom,
        // muffling and roll are back to their defaults.
        Loader.RunFrames(240);
        Assert.Equal(1f, Move.MoveSpeedMultiplier);
        Assert.Equal(1f, PlayerMovement.StaminaDrainRate);
        Assert.False(Cam.fovOverriden);
        Assert.Equal(fov, Cam.Camera.fieldOfView);
        Assert.Equal(ppm.BloomController.DefaultValue, ppm.BloomController.CurrentValue);
        Assert.True(!muffle.enabled || muffle.cutoffFrequency >= 22000f);
        Assert.Equal(0f, Cam.transform.localEulerAngles.z, 3);
    }

    [Fact]
    public void OxycodoneSoftensHitsSlipsWordsAndNowAndThenBlocksUse()
    {
        var oxy = Dose("opioidmod:oxycodone");
        var player = Player.Local;
        var health = player.Health;
        var canvas = Singleton<DialogueCanvas>.Instance;
        var interaction = Singleton<InteractionManager>.Instance;
        try
        {
            oxy.ApplyEffectsToPlayer(player);
            Loader.RunFrames(2);
            // On oxycodone 10 damage costs 7 (health 93); once it is cleared the same hit costs
            // the full 10 (83), and the heartbeat volume goes from 0 back to 1.
            health.TakeDamage(10f);
            Assert.Equal(93f, health.CurrentHealth, 3);
            Assert.Equal(0f, Cam.HeartbeatSoundController.VolumeController.CurrentValue);

            bool slipped = false, blocked = false;
            // Each frame shows a line and hovers a new object; the loop stops once both a slipped
            // word, shown as a bracketed prefix, and a blocked interaction have happened, or after
            // 2000 frames.
            for (int i = 0; i < 2000 && !(slipped && blocked); i++)
            {
                canvas.DisplayDialogueNode(null, "Got anything?");
                slipped |= canvas.CurrentText.StartsWith("(") && canvas.CurrentText.EndsWith(") Got anything?");
                interaction.hoveredInteractableObject = new UnityEngine.GameObject("Thing").AddComponent<InteractableObject>();
                Loader.RunFrames(1);
                blocked |= interaction.IsAnythingBlockingInteraction();
            }
            Assert.True(slipped);
            Assert.True(blocked);

            oxy.ClearEffectsFromPlayer(player);
            Loader.RunFrames(2);
            // Once cleared, nothing is blocked and the line shows unchanged.
            Assert.False(interaction.IsAnythingBlockingInteraction());
            canvas.DisplayDialogueNode(null, "Got anything?");
            Assert.Equal("Got anything?", canvas.CurrentText);
            Assert.Equal(1f, Cam.HeartbeatSoundController.VolumeController.CurrentValue);
            health.TakeDamage(10f);
            Assert.Equal(83f, health.CurrentHealth, 3);
        }
        finally
        {
            // Clears the hover and restores health for later tests.
            interaction.hoveredInteractableObject = null;
            health.Revive();
        }
    }

    [Fact]
    public void FentanylSwaysThePlayerBlocksSprintingAndBreathesUntilItEnds()
    {
        var fentanyl = Dose("opioidmod:fentanyl");
        var player = Player.Local;
        // Player overdoses are off, so fentanyl's other effects can be watched on their own.
        mod.Edit("PlayerOverdoses", "false");
        // clip?.name skips audio sources that have no clip.
        bool Breathing() => Object.FindObjectsOfType<UnityEngine.AudioSource>().Any(s => s.clip?.name == "opioidmod_breathing" && s.isPlaying);
        try
        {
            fentanyl.ApplyEffectsToPlayer(player);
            Loader.RunFrames(60);
            Assert.True(player.Disoriented);
            Assert.True(Move.SprintBlocked);
            Assert.True(Breathing());
        }
        finally
        {
            fentanyl.ClearEffectsFromPlayer(player);
        }
        // 180 frames after clearing, the disorientation, the sprint block and the breathing sound
        // are gone.
        Loader.RunFrames(180);
        Assert.False(player.Disoriented);
        Assert.False(Move.SprintBlocked);
        Assert.False(Breathing());
    }

    [Fact]
    public void WithScreenEffectsOffHeroinStillSlowsButLeavesTheScreenAlone()
    {
        // With screen effects off, heroin still slows the player, but the field of view, bloom and
        // tunnel overlay stay untouched.
        mod.Edit("ScreenEffects", "false");
        var heroin = Dose("opioidmod:heroin");
        var ppm = Singleton<PostProcessingManager>.Instance;
        try
        {
            heroin.ApplyEffectsToPlayer(Player.Local);
            Loader.RunFrames(30);
            Assert.True(Move.MoveSpeedMultiplier < 0.85f);
            Assert.False(Cam.fovOverriden);
            Assert.Equal(ppm.BloomController.DefaultValue, ppm.BloomController.CurrentValue);
            Assert.DoesNotContain(Object.FindObjectsOfType<UnityEngine.UI.Image>(), i => i.name == "Tunnel" && i.gameObject.activeInHierarchy);
        }
        finally
        {
            heroin.ClearEffectsFromPlayer(Player.Local);
            Loader.RunFrames(2);
        }
    }

    [Fact]
    public void ThePlayerOverdosesAndNarcanBringsThemBack()
    {
        // A 100 % chance makes the fentanyl dose start an overdose at once; Narcan is equipped
        // beforehand.
        mod.Edit("PlayerOverdoseChance", "100.0");
        var fentanyl = Dose("opioidmod:fentanyl");
        var player = Player.Local;
        var slot = HoldNarcan(2);
        try
        {
            string log = ModFixture.Capture(() => fentanyl.ApplyEffectsToPlayer(player));
            Assert.Contains("On screen: You're overdosing! Hold Narcan and click to use it on yourself within 45s.", log);
            Loader.RunFrames(60);
            // Clicking with Narcan in hand uses it on the player: one dose is spent and a spray
            // clip plays.
            log = Click();
            Assert.Contains("On screen: Narcan: you pull through. That was close.", log);
            Assert.Equal(1, slot.Quantity);
            Assert.Contains(Object.FindObjectsOfType<UnityEngine.AudioSource>(), s => s.isPlaying && s.clip.name.StartsWith("Spray"));
            fentanyl.ClearEffectsFromPlayer(player);
            // 600 frames later the player is alive and at full speed, and no further overdose
            // message has appeared.
            log = ModFixture.Capture(() => Loader.RunFrames(600));
            Assert.True(player.Health.IsAlive);
            Assert.Equal(1f, Move.MoveSpeedMultiplier);
            Assert.DoesNotContain("Overdose:", log);
        }
        finally
        {
            fentanyl.ClearEffectsFromPlayer(player);
        }
    }

    [Fact]
    public void AnUntreatedPlayerOverdoseKills()
    {
        // With a 10 s window and no Narcan, 620 frames bring the warning and then death; speed is
        // back to 1 even so.
        mod.Edit("PlayerOverdoseChance", "100.0");
        mod.Edit("PlayerOverdoseWindowSeconds", "10.0");
        var fentanyl = Dose("opioidmod:fentanyl");
        var player = Player.Local;
        try
        {
            fentanyl.ApplyEffectsToPlayer(player);
            string log = ModFixture.Capture(() => Loader.RunFrames(620));
            Assert.Contains("On screen: Overdose: it's getting worse. Use Narcan now!", log);
            Assert.Contains("On screen: Overdose: you didn't make it.", log);
            Assert.False(player.Health.IsAlive);
            Assert.Equal(1f, Move.MoveSpeedMultiplier);
        }
        finally
        {
            fentanyl.ClearEffectsFromPlayer(player);
            // Revived so the next test starts with a living player.
            player.Health.Revive();
        }
    }
}
