using System;
using Il2CppFishNet;
using Il2CppScheduleOne.NPCs.Relation;
using OpioidMod.Systems;
using S1API.Entities;
using S1API.Entities.Voices;
using S1API.Map;
using S1API.Map.DeliveryLocations;
using S1API.Messaging;
using UnityEngine;

namespace OpioidMod;

/// <summary>
/// Dr. Simon Okoro, the doctor behind Doc. He is introduced by Doc once Doc's relationship
/// with the player reaches the configured level, and stands next to the medical centre.
/// In multiplayer, clients follow the host's introduction.
/// </summary>
public sealed class DoctorNpc : NPC
{
	private const string DocsIntro =
		"You've been good to me, so here's something back. Simon Okoro still works at Hyland "
		+ "Medical. We trained together and he owes me. For a fee he'll put people on your "
		+ "pills: Percs, Oxy, morphine, loose, straight from your machines. When "
		+ "pills stop working for them, he sends them to you. You'll find him outside the "
		+ "medical centre.";

	private const string DoctorsIntro =
		"Halloway says you're serious. Come and see me outside the medical centre and we'll "
		+ "talk terms.";

	private static bool warnedMissing;
	private static bool placed;
	private static DocSupplier doc;                            // found once, cached until Reset
	/// <summary>
	/// Uses unscaled time, so the two-second throttle keeps running when the game's time scale
	/// changes.
	/// </summary>
	private static float nextWatch;                            // throttle for the watch tick
	private static int unlockErrors;                           // errors logged this world
	/// <summary>
	/// Starts at -1 so the first level seen is always logged. After that, a line is logged only
	/// when the level changes.
	/// </summary>
	private static int loggedLevel = -1;                       // watch's "Doc is X with you" line, once per level
	private static bool followed;                              // FollowHost ran
	private static bool followWarned;
	/// <summary>
	/// Null means Place hasn't succeeded in this world yet. KeepInPlace calls Place until it does.
	/// </summary>
	private static Vector3? target;     // where Place put Okoro
	private static Quaternion facing;                          // Place's rotation

	public override bool IsPhysical => true;

	protected override void ConfigurePrefab(NPCPrefabBuilder builder)
	{
		// Dr. Okoro: broad, weary. Dark short hair, light blue shirt, white blazer, dark shoes.
		builder
			.WithIdentity("opioidmod_doctor", "Dr. Simon", "Okoro")
			.WithSpawnPosition(new Vector3(-56.5F, 1.1F, 67.8F))
			.WithVoice(NPCVoiceCatalog.Monotone, pitchMultiplier: 1.05F)
			.WithAppearanceDefaults(av =>
			{
				av.Gender = 0F; // male body
				av.Height = 1.02F;
				av.Weight = 0.45F;
				var skin = new Color32(112, 78, 56, 255); // deep brown
				av.SkinColor = skin;
				av.LeftEyeLidColor = skin;
				av.RightEyeLidColor = skin;
				av.LeftEye = (0.30F, 0.45F);
				av.RightEye = (0.30F, 0.45F);
				av.HairPath = "Avatar/Hair/receding/Receding";
				av.HairColor = new Color(0.08F, 0.07F, 0.06F);
				av.WithFaceLayer("Avatar/Layers/Face/Face_Neutral", Color.white);
				av.WithBodyLayer("Avatar/Layers/Top/Buttonup", new Color(0.62F, 0.76F, 0.86F));
				av.WithBodyLayer("Avatar/Layers/Bottom/Jeans", new Color(0.16F, 0.17F, 0.20F));
				av.WithAccessoryLayer("Avatar/Accessories/Chest/Blazer/Blazer",
					new Color(0.95F, 0.95F, 0.93F));
				av.WithAccessoryLayer("Avatar/Accessories/Feet/DressShoes/DressShoes",
					new Color(0.10F, 0.10F, 0.10F));
			})
			// Unknown until met: the player finds him through Doc's introduction.
			.WithRelationshipDefaults(r => r.WithDelta(2.0F)
				.SetUnlocked(false)
				.SetUnlockType(NPCRelationship.UnlockType.Recommendation));
	}

	protected override void OnCreated()
	{
		base.OnCreated();
		Appearance.Build();
	}

	public static DoctorNpc Find()
		=> NPC.Get<DoctorNpc>() as DoctorNpc;

	private static DocSupplier FindDoc()
		=> doc ?? (doc = NPC.Get<DocSupplier>() as DocSupplier);

	/// <summary>
	/// While the doctor has not been introduced, checks Doc's standing every two seconds
	/// and introduces him when it holds.
	/// </summary>
	public static void WatchDoc(DoctorNpc doctor)
	{
		if (Practice.Introduced)
		{
			return;
		}

		var now = Time.unscaledTime;
		if (now < nextWatch)
		{
			return;
		}
		// The next check time is set before TryUnlock, so a throwing unlock is still retried at
		// most every two seconds.
		nextWatch = now + 2F;
		TryUnlock("Doc's relationship", doctor);
	}

	/// <summary>
	/// Introduces Dr. Okoro once, when Doc's relationship reaches the configured level:
	/// unlocks his relationship and sends both introduction texts. Host-only.
	/// </summary>
	public static void TryUnlock(string reason, DoctorNpc doctor = null)
	{
		try
		{
			if (!InstanceFinder.IsServer || !Cfg.DoctorPractice.Value)
			{
				return;
			}

			doctor ??= Find();
			if (doctor is null)
			{
				if (!warnedMissing)
				{
					warnedMissing = true;
					Log.Warning("Dr. Okoro is not in the world, so the practice can't start yet.");
				}

				return;
			}

			// Already introduced: restore the contact quietly if the game didn't keep it.
			if (Practice.Introduced)
			{
				if (!doctor.Relationship.IsUnlocked)
				{
					doctor.Relationship.Unlock(NPCRelationship.UnlockType.Recommendation, false);
					Practice.Changed();
					Log.Msg($"Dr. Okoro: back in your contacts ({reason}); the game hadn't kept it.");
				}

				return;
			}

			// Already unlocked: count him as introduced, without fresh texts.
			if (doctor.Relationship.IsUnlocked)
			{
				Practice.Introduced = true;
				return;
			}

			doc ??= FindDoc();
			if (doc is null || !doc.Relationship.IsUnlocked)
			{
				return; // Doc introduces him: no Doc in the world yet, or Doc not unlocked
			}

			// Trust is measured by Doc's relationship level; below the needed level this
			// logs once per level change.
			var needed = Cfg.DoctorUnlockLevel();
			var delta = doc.Relationship.Delta;
			var level = RelationshipCategory.GetCategory(delta);
			// Delta runs on a 0 to 5 scale and is bucketed into a category. The doctor is
			// introduced once that category reaches the configured level.
			if (level < needed)
			{
				if ((int)level != loggedLevel)
				{
					loggedLevel = (int)level;
					Log.Msg($"Dr. Okoro: Doc is {level} with you ({delta:0.00}/5). He introduces the doctor at {needed} ({(int)needed}/5); paying off what you owe him at his stash raises it.");
				}
				return;
			}

			doctor.Relationship.Unlock(NPCRelationship.UnlockType.Recommendation, true);
			// Introduced is set before the texts. If sending throws, the next call takes the
			// Introduced branch instead of sending both intros again.
			Practice.Introduced = true;
			doc.SendTextMessage(DocsIntro);
			doctor.SendTextMessage(DoctorsIntro);
			Practice.Changed();
			Log.Msg($"Dr. Okoro unlocked ({reason}: Doc is {level}, {delta:0.00}/5, needs {needed}).");
		}
		catch (Exception e)
		{
			// Rate-limited: the watch retries every two seconds.
			if (++unlockErrors <= 3)
			{
				Log.Error($"Could not unlock Dr. Okoro ({reason}): {e}");
			}
		}
	}

	/// <summary>
	/// Multiplayer: makes the host's introduction real on this client by unlocking the
	/// doctor's relationship here too.
	/// </summary>
	public static void FollowHost(DoctorNpc doctor)
	{
		if (followed || !PracticeNet.HostIntroduced)
		{
			return;
		}

		try
		{
			// Set before the work so later calls return at once. The catch clears it so a failed
			// attempt is tried again.
			followed = true;
			if (doctor.Relationship.IsUnlocked)
			{
				return;
			}

			// True when the host's introduction is seen live rather than inherited from an earlier
			// session. It is passed to Unlock and picks the log line.
			var observed = PracticeNet.HostIntroducedLive;
			doctor.Relationship.Unlock(NPCRelationship.UnlockType.Recommendation, observed);
			Practice.Changed();
			Log.Msg(observed
				? "Dr. Okoro: the host's game just introduced him, so he's in your contacts now."
				: "Dr. Okoro: already introduced in the host's game; added to your contacts.");
		}
		catch (Exception e)
		{
			// Only the first failure is logged. Retries keep happening, but followWarned keeps
			// them quiet until Reset.
			followed = false; // retried on a later call
			if (!followWarned)
			{
				followWarned = true;
				Log.Warning("Multiplayer: couldn't add Dr. Okoro to your contacts from the host's game: " + e.Message);
			}
		}
	}

	/// <summary>World change: clears the cached state.</summary>
	public static void Reset()
	{
		placed = false;
		warnedMissing = false;
		target = null;
		doc = null;
		loggedLevel = -1;
		nextWatch = 0F;
		unlockErrors = 0;
		followed = false;
		followWarned = false;
	}

	/// <summary>
	/// Keeps Dr. Okoro at his placed spot: places him first if needed, then puts him back
	/// when he has drifted more than 2.5 m, unless he is in a dialogue or unconscious.
	/// </summary>
	public static void KeepInPlace()
	{
		try
		{
			var doctor = Find();
			if (doctor is null)
			{
				return;
			}

			if (target is null)
			{
				// Place is host-only, so on clients target stays null and every call just attempts
				// placement again.
				Place();
				return;
			}

			// He is not moved during a conversation or while unconscious, so a dialogue or a
			// knocked-out body is never teleported.
			if (doctor.Dialogue.IsDialogueInProgress || !doctor.IsConscious)
			{
				return;
			}

			var sqrDistance = (doctor.Position - target.Value).sqrMagnitude;
			// 6.25 is 2.5 squared: he is snapped back once he is more than 2.5 m from his spot.
			// Comparing squared lengths skips the square root.
			if (sqrDistance > 6.25F)
			{
				doctor.Position = target.Value;
				doctor.Transform.rotation = facing;
			}
		}
		catch (Exception e)
		{
			Log.Warning("Dr. Okoro: couldn't check his spot: " + e.Message);
		}
	}

	/// <summary>
	/// Places Dr. Okoro next to the medical centre's customer stand point. Host-only.
	/// </summary>
	public static void Place()
	{
		try
		{
			if (!InstanceFinder.IsServer || !Cfg.DoctorPractice.Value)
			{
				return;
			}

			var doctor = Find();
			if (doctor is null)
			{
				return;
			}

			var stand = DeliveryLocation.Get<NextToMedicalCenter>()?.CustomerStandPoint;
			if (stand == null)
			{
				Log.Warning("Dr. Okoro: couldn't find the spot next to the medical centre; he stays where he spawned.");
				return;
			}

			// A little to the side of the stand point.
			var position = stand.position + stand.right * 1.6F;
			doctor.Position = position;
			doctor.Transform.rotation = stand.rotation;
			// The spot and rotation are stored so KeepInPlace can restore both.
			target = position;
			facing = stand.rotation;

			// Place can run again in the same world, but the position is logged only the first
			// time.
			if (!placed)
			{
				placed = true;
				Log.Msg($"Dr. Okoro is next to the medical centre ({position.x:0.0}, {position.y:0.0}, {position.z:0.0}).");
			}
		}
		catch (Exception e)
		{
			Log.Warning("Dr. Okoro: couldn't place him: " + e.Message);
		}
	}
}
