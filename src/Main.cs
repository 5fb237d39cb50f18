/*
 * Hooks the mod into MelonLoader and the game's save lifecycle. On initialisation it sets up
 * logging and settings, then subscribes handlers. Before each load, the systems' per-save state is
 * cleared and content is registered. After the load completes, the steps that need a loaded save
 * run. A save start and a rank-up each trigger one call. Each frame drives the systems' ticks,
 * most behind one guard that logs only the first failure, and Log wraps the MelonLoader logger.
 */
using System;
using MelonLoader;
using S1API.Leveling;
using S1API.Lifecycle;
using Il2CppFishNet;
using OpioidMod.Visuals;

[assembly: MelonInfo(typeof(OpioidMod.Main), "Opioid Mod", OpioidMod.Main.Version, "Opioid Mod authors")]
[assembly: MelonGame("TVGS", "Schedule I")]

namespace OpioidMod
{
    public sealed class Main : MelonMod
    {
        public const string Version = "1.0.0";

        /// <summary>
        /// Set on the first caught update failure and never cleared, so later failures in the same
        /// session are silent.
        /// </summary>
        private static bool tickWarned;

        public override void OnInitializeMelon()
        {
            // Must run first: Log's methods call the stored logger, which stays null until this
            // assignment.
            Log.Init(LoggerInstance);
            Cfg.Init();

            // The resets run before Content.RegisterAll, so each load registers content on cleared
            // state. The machine sweep is stopped here and only restarted by the load-complete
            // handler.
            GameLifecycle.OnPreLoad += () =>
            {
                Systems.Tolerance.Reset();
                Systems.Demand.Reset();
                Systems.Refusal.Reset();
                Systems.OfferLog.Reset();
                Systems.OrderChoice.Reset();
                Systems.Practice.Reset();
                Systems.DocDebtNet.Reset();
                DoctorNpc.Reset();
                Systems.Withdrawal.Reset();
                Systems.WithdrawalNet.Reset();
                Systems.WalkUpWait.Reset();
                Systems.NoTeleportAway.Reset();
                Systems.CustomerTexts.Reset();
                Systems.Overdoses.Reset();
                Effects.FxEngine.Reset();
                Systems.CustomerAffinity.Reset();
                Content.ResetDiscovery();
                Machines.Machines.StopSweep();
                Machines.PlacementClearance.Reset();
                Content.RegisterAll();
                // Applied in both the pre-load and load-complete handlers.
                Systems.PlayerConsumeAnimation.Apply();
                Looks.StartIconRetries();
            };

            GameLifecycle.OnLoadComplete += () =>
            {
                Systems.Tolerance.Loaded();
                Systems.CustomerAffinity.EnsureAll();
                Ui.ItemTooltipFix.EnsureDrugTypeName();
                Systems.ConsumeAnimation.ReportSetup();
                Systems.PlayerConsumeAnimation.Apply();
                // Returns without doing anything if the poppy seed isn't in the registry for this
                // load.
                Growing.FinishLook();
                PotSeeds.Offer();
                Looks.TryMakeIcons();
                Machines.ProductInputs.Prepare();
                Content.FitStacks();
                Machines.OscarShop.EnsureListed();
                DocSupplier.TryUnlock("save loaded");
                Systems.Practice.Loaded();
                DoctorNpc.Place();
                DoctorNpc.TryUnlock("save loaded", null);
                Systems.NoTeleportAway.Loaded();
                Content.StartDiscovery();
                Machines.Machines.ShareRecipes();
                Machines.Machines.StartSweep();
                Systems.Overdoses.Loaded();
                // Runs last and catches its own exceptions, so a failed report can't stop the
                // steps above.
                ReportMultiplayer();
            };

            // Subscribed as a method group; it runs each time a save starts.
            GameLifecycle.OnSaveStart += Systems.CustomerAffinity.BeforeSave;
            // Both event arguments are ignored; any rank-up retries the unlock, with "rank up" as
            // the reason.
            LevelManager.OnRankUp += (_, _) => DocSupplier.TryUnlock("rank up");

            Log.Msg($"Opioid Mod {Version} loaded: morphine, heroin, oxycodone, percocet and fentanyl lines, lacing, overdoses with Narcan, tolerance ladder, 30 custom opioid effects.");
        }

        public override void OnLateInitializeMelon()
        {
            Compat.EmployeeManagerCompat.Apply(HarmonyInstance);
            Ui.DocDeliveries.HookS1Api(HarmonyInstance);
        }

        private static void ReportMultiplayer()
        {
            try
            {
                // True on the host, which picks the host message; a joined client gets the other
                // one.
                bool host = InstanceFinder.IsServer;
                string code = Cfg.MultiplayerCode();
                Log.Msg(host
                    ? $"Multiplayer: you're the host. Opioid Mod {Version}, settings code {code}. Anyone who joins needs the same version and the same code (prices, addictiveness, batch sizes, cycle times, ranks, effect lengths, CustomEffects, DrugCategory); a different one can get them refused."
                    : $"Multiplayer: you've joined someone else's game. Opioid Mod {Version}, settings code {code} (it should match the host's). The host's game decides overdoses, tolerance, dependence, orders and the doctor; your Narcan, machines, shops and effects work here.");
            }
            catch (Exception e)
            {
                Log.Warning("Multiplayer report: " + e.Message);
            }
        }

        public override void OnUpdate()
        {
            // These two ticks sit outside the try, so an exception from them isn't caught by the
            // guard below.
            Effects.FxEngine.Tick();
            Systems.ConsumeAnimation.Tick();
            // An exception here skips every remaining tick in the list for this frame only; the
            // next frame starts from the top again.
            try
            {
                Machines.Machines.Tick();
                Machines.Operators.Tick();
                Systems.PackagingFix.Tick();
                Systems.Overdoses.Tick();
                Effects.ScreenText.Tick();
                Systems.Narcan.Tick();
                Systems.CustomerAffinity.Tick();
                Systems.Tolerance.Tick();
                Systems.Demand.Tick();
                Systems.Withdrawal.Tick();
                Systems.WithdrawalNet.Tick();
                Systems.NoTeleportAway.Tick();
                Systems.CustomerTexts.Tick();
                Systems.Practice.Tick();
                Ui.DocContact.Tick();
                Ui.PhoneShopScroll.Tick();
                Ui.DocDeliveries.Tick();
                Systems.DocDebtNet.Tick();
                Looks.IconTick();
                Content.DiscoveryTick();
            }
            catch (Exception e)
            {
                if (!tickWarned) { tickWarned = true; Log.Warning("Update failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Runs after every Update of the frame, so the effects engine sees the frame's results.
        /// </summary>
        public override void OnLateUpdate()
        {
            Effects.FxEngine.LateTick();
        }
    }

    internal static class Log
    {
        /// <summary>
        /// Null until Init; any Msg, Warning or Error before that throws.
        /// </summary>
        private static MelonLogger.Instance logger;

        public static void Init(MelonLogger.Instance instance) => logger = instance;

        public static void Msg(string message) => logger.Msg(message);
        public static void Warning(string message) => logger.Warning(message);
        public static void Error(string message) => logger.Error(message);
    }
}
