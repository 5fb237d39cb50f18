using System;
using Il2CppFishNet;
using S1API.DeadDrops.Native;
using S1API.Entities;
using S1API.Entities.Voices;
using S1API.Leveling;
using S1API.Messaging;
using UnityEngine;

namespace OpioidMod;

/// <summary>
/// Doc Halloway, the supplier: a shady ex-pharmacist who sells seeds, processing agents,
/// pharmaceutical ingredients and Narcan, with a stash dead drop behind the medical practice.
/// He texts the player once they reach the configured rank.
/// </summary>
public sealed class DocSupplier : NPC
{
	private const string IntroText =
		"Hey. Got your number from someone who says you move product. I used to work at Hyland "
		+ "Medical until they pulled my licence. I can set you up with poppy seeds and "
		+ "processing agents, and Narcan, because you'll need it. Oscar at the warehouse "
		+ "stocks the equipment: start with a Botanical Processor and a Finishing Station. "
		+ "Grow the poppies, run them through both, and you've got morphine. Move up and I'll "
		+ "have pharmaceutical stock for you too. Ask for a meetup when you're ready.";

	/// <summary>
	/// Set on the first warning and never cleared in this class, so the "not in the world" warning
	/// is logged at most once per session, however often TryUnlock is called.
	/// </summary>
	private static bool warnedMissing;

	public override bool IsPhysical => true;

	public override bool IsSupplier => true;

	protected override void ConfigurePrefab(NPCPrefabBuilder builder)
	{
		// Doc Halloway: a washed-out pharmacist, receding greys, charcoal blazer, tired jeans.
		builder
			.WithIdentity("opioidmod_doc", "Doc", "Halloway")
			.WithSpawnPosition(new Vector3(-53.5F, 1.1F, 67.8F))
			.WithVoice(NPCVoiceCatalog.Monotone, pitchMultiplier: 0.9F)
			.WithAppearanceDefaults(av =>
			{
				av.Gender = 0F; // male body
				av.Height = 1.0F;
				av.Weight = 0.35F;
				var pale = new Color32(222, 186, 160, 255);
				av.SkinColor = pale;
				av.LeftEyeLidColor = pale;
				av.RightEyeLidColor = pale;
				av.LeftEye = (0.38F, 0.5F);
				av.RightEye = (0.38F, 0.5F);
				// Greying hair.
				av.HairPath = "Avatar/Hair/receding/Receding";
				av.HairColor = new Color(0.55F, 0.55F, 0.55F);
				av.WithFaceLayer("Avatar/Layers/Face/Face_Neutral", Color.white);
				av.WithFaceLayer("Avatar/Layers/Face/EyeShadow", new Color(0F, 0F, 0F, 0.7F));
				av.WithBodyLayer("Avatar/Layers/Top/Buttonup", new Color(0.82F, 0.86F, 0.9F));
				av.WithBodyLayer("Avatar/Layers/Bottom/Jeans", new Color(0.22F, 0.24F, 0.28F));
				av.WithAccessoryLayer("Avatar/Accessories/Chest/Blazer/Blazer",
					new Color(0.30F, 0.27F, 0.24F)); // over the shirt: charcoal blazer
				av.WithAccessoryLayer("Avatar/Accessories/Head/SmallRoundGlasses/SmallRoundGlasses",
					new Color(0.15F, 0.15F, 0.15F)); // black round frames
				av.WithAccessoryLayer("Avatar/Accessories/Feet/DressShoes/DressShoes",
					new Color(0.12F, 0.10F, 0.08F)); // scuffed dark leather
			})
			// Starts locked; TryUnlock opens him up at the configured rank.
			.WithRelationshipDefaults(r => r.WithDelta(1.5F).SetUnlocked(false)
				.SetUnlockType(NPCRelationship.UnlockType.Recommendation))
			.WithSupplierDefaults(s => s
				.WithOrderLimits(minimum: 200F, maximum: 6000F)
				.WithDeliveryItem("opioidmod_poppyseed")
				.WithDeliveryItem("opioidmod_dreamsyrup")
				.WithDeliveryItem("opioidmod_purifyingagent")
				.WithDeliveryItem("opioidmod_narcan")
				.WithDeliveryItem("opioidmod_hollowsalts")
				.WithDeliveryItem("opioidmod_pharmabase_low")
				.WithDeliveryItem("opioidmod_pharmabase")
				.WithDeliveryItem("opioidmod_pharmabase_high")
				.WithDeliveryItem("opioidmod_tabletfiller")
				.WithDeliveryItem("opioidmod_acetaminophen")
				.WithDeliveryItem("opioidmod_syntheticfeedstock_low")
				.WithDeliveryItem("opioidmod_syntheticfeedstock")
				.WithDeliveryItem("opioidmod_syntheticfeedstock_high")
				.WithDeliveryItem("opioidmod_syntheticagent")
				.WithStashDeadDrop<BehindMedicalPractice>()
				.WithRecommendationMessage(
					"I know a guy, <NAME>. Used to be a doctor. He can get you <PRODUCT>. I "
					+ "gave him your number.")
				.WithUnlockHint(
					"<NAME> sells seeds, processing agents, pharmaceutical ingredients and "
					+ "Narcan. The machines are at Oscar's Store. "
					+ "More of his stock unlocks as your rank goes up. Base and feedstock come "
					+ "in three grades (cut-rate, normal, pharma-grade): the grade sets the "
					+ "quality. A Purifying Agent at the Finishing Station takes any opioid up a tier."));
	}

	protected override void OnCreated()
	{
		// Base setup runs first so the appearance defaults from ConfigurePrefab are in place
		// before the avatar is built from them.
		base.OnCreated();
		Appearance.Build();
	}

	/// <summary>
	/// Unlocks Doc and sends his introduction by SMS, once the player has reached the
	/// configured rank. Host-only.
	/// </summary>
	public static void TryUnlock(string reason)
	{
		try
		{
			// Only the host unlocks and sends the text. Clients return here, so the intro is never
			// sent twice in multiplayer.
			if (!InstanceFinder.IsServer)
			{
				return;
			}

			var doc = NPC.Get<DocSupplier>() as DocSupplier;
			if (doc is null)
			{
				if (!warnedMissing)
				{
					warnedMissing = true;
					Log.Warning("Doc is not in the world, so he can't be unlocked yet.");
				}

				return;
			}

			// Already unlocked: nothing left to do but make sure the products are discovered.
			if (doc.Relationship.IsUnlocked)
			{
				Content.DiscoverProducts();
				return;
			}

			// Before the level system exists the rank can't be read yet.
			if (!LevelManager.Exists)
			{
				return;
			}

			var needed = Cfg.UnlockRank();
			var rank = LevelManager.CurrentRank.Rank;
			// For example, with an unlock rank of 3, a player at rank 2 returns here and is
			// checked again on the next call.
			if (rank < needed)
			{
				return;
			}

			doc.Supplier.Unlock();
			// Unlocks the relationship only if unlocking the supplier didn't already do it, so the
			// relationship is never unlocked twice.
			if (!doc.Relationship.IsUnlocked)
			{
				doc.Relationship.Unlock(NPCRelationship.UnlockType.Recommendation, false);
			}

			doc.SendTextMessage(IntroText);
			Content.DiscoverProducts();
			Log.Msg($"Doc unlocked ({reason}: rank {rank}, needs {needed}).");
		}
		catch (Exception e)
		{
			// Catches everything so a failed unlock never reaches the caller. The reason string
			// tells the log which trigger failed.
			Log.Error($"Could not unlock Doc ({reason}): {e}");
		}
	}
}
