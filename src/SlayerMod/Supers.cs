/*
 * Four attack states for one character, each built on SlayerBodyAttack. Each sets its clip,
 * damage, hit windows, sounds and effects by overriding properties, and handles the base class's
 * hooks for entry, ticks, hit windows and hits. AllDead and LastHorizon spend a resource on entry
 * (SpendUniverse) and hold the body still during most of their clip. AllDead also blinks behind a
 * chosen target and sends that target over the network. CrosswiseHeel throws the user upward when
 * its window opens, and SuperMappaCharge drains health while charging, then passes its charge
 * fraction to SuperMappaPunch when the key is released.
 */
using EntityStates;
using RoR2;
using HarmonyLib;
using KinematicCharacterController;
using RoR2.UI;
using UnityEngine.Networking;
using RoR2.CameraModes;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using EntityStates.Loader;

namespace SlayerMod
{
	/// <summary>
	/// A strike that, when Target is set, first blinks to the far side of that target, then
	/// launches whatever it hits upward and slightly forward.
	/// </summary>
	public class AllDead : SlayerBodyAttack
	{
		private const int HitPose = 4;
		private const float Forward = 0.2f;
		private const float BehindGap = 1.5f;
		private const float PoofVolume = 0.7f;
		private const float PoofMist = 2f;
		private const int PoofBats = 60;

		/// <summary>
		/// Launch speeds for victims in ModifyHits; LargeLaunch applies to bosses and to any body
		/// whose hull is not Human.
		/// </summary>
		private static float Launch => Balance.Number("super_options[1].launch_speed", 60f);
		private static float LargeLaunch => Balance.Number("super_options[1].large_launch_speed", 18f);

		/// <summary>
		/// Set before entry and may stay null, in which case Facing uses the aim and no teleport
		/// happens; it is serialized so remote copies act on the same body.
		/// </summary>
		public CharacterBody Target;

		/// <summary>
		/// Reflection handle for the rig's cameraModeContext field, resolved once and read in
		/// TurnCamera, which needs the context for MatchState.
		/// </summary>
		private static readonly FieldInfo CameraContext = AccessTools.Field(typeof(CameraRigController), "cameraModeContext");

		Vector3 Facing => Target ? FlatTo(Target.corePosition) : FlatAim();

		protected override bool ForceUniverse => true;
		protected override string Clip => "alldead";
		protected override int InvulnerableUntilPose => WholeMove;
		protected override float Damage => Balance.Percent("super_options[1].damage_percent", 45f);
		protected override float StunSeconds => Balance.Number("super_options[1].stun_seconds", 1f);
		/// <summary>
		/// A single hit window from pose 4 through pose 6.
		/// </summary>
		protected override (int, int)[] HitPoses => new[] { (HitPose, HitPose + 2) };
		protected override string HitBoxGroup => "Reach";
		protected override float MaxHitboxPitch => 0f;
		protected override string SwingSound => "SE_BTL_CMN_Swing_Grap_Heavy_L";
		protected override string HitSound => "SE_BTL_CMN_Hit_Grap_XL";
		protected override string HitEffect => "cmn_hit_sp";
		protected override float HitEffectScale => 0.55f;
		protected override int MaxHitEffects => 1;
		protected override float HitStop => 0.2f;
		protected override bool ScaleWithAttackSpeed => false;
		protected override float CancelFraction => 0.85f;
		protected override Vector3 Force => Vector3.zero;
		protected override float PushAway => 1f;
		protected override PhysForceFlags ForceFlags => PhysForceFlags.massIsOne;
		protected override DamageTypeCombo DamageType => RoR2.DamageType.Generic | DamageSource.Special;

		protected override (string, int)[] Sounds => new[] { ("SE_BTL_SLY_KAKUSEI_00", 0) };
		protected override (string, int, float, bool)[] Effects => new[]
		{
			("cmn_kakusei_hatudo", 0, 1f, true),
			("sly_502_aura", 1, 1f, true),
			("sly_502_punch", HitPose, 1f, false)
		};

		/// <summary>
		/// Returns the horizontal unit direction toward point, or transform.forward when the
		/// flattened offset has a squared length of 0.001 or less, for example when point is
		/// straight above.
		/// </summary>
		Vector3 FlatTo(Vector3 point)
		{
			var direction = point - transform.position;
			direction.y = 0f;
			return direction.sqrMagnitude > 0.001f ? direction.normalized : transform.forward;
		}

		public override void OnEnter()
		{
			base.OnEnter();
			// The resource is spent before the teleport, so the blink only happens on a state that
			// actually paid.
			SpendUniverse();
			if (Target) TeleportBehind();
		}

		public override void OnSerialize(NetworkWriter writer)
		{
			base.OnSerialize(writer);
			// A missing target is written as null, which the reader turns back into a null Target.
			writer.Write(Target ? Target.gameObject : null);
		}

		public override void OnDeserialize(NetworkReader reader)
		{
			base.OnDeserialize(reader);
			var targetObject = reader.ReadGameObject();
			Target = targetObject ? targetObject.GetComponent<CharacterBody>() : null;
		}

		private void TeleportBehind()
		{
			// The direction from the user to the target; the destination continues past the target
			// along it. With target radius 1, own radius 0.5 and gap 1.5 the distance is 3, but a
			// wall found 2.5 from the target's core shortens it to 1.5. A wall within 1 unit gives
			// 0, the target's core itself.
			var back = FlatTo(Target.corePosition);
			var distance = Target.radius + characterBody.radius + BehindGap;
			if (Physics.Raycast(Target.corePosition, back, out var wall, distance + 1f, LayerIndex.world.mask))
				distance = Mathf.Max(wall.distance - 1f, 0f);
			var destination = Target.corePosition + back * distance;

			// Both poofs play on every copy of the state, while only the authority moves the body.
			Poof(characterBody.corePosition, "SE_BTL_SLY_00");
			if (isAuthority)
			{
				// SetPosition places the transform, so subtracting the core-to-transform offset
				// lands the body's core, not its pivot, on destination.
				characterMotor.Motor.SetPosition(
					destination - (characterBody.corePosition - transform.position), true);
				characterMotor.velocity = Vector3.zero;
				// From the destination the target lies along -back, so the camera snaps to face
				// it.
				TurnCamera(-back);
			}
			Poof(destination, "SE_BTL_SLY_01");
		}

		void Poof(Vector3 core, string sound)
		{
			SlayerVfx.PlayMist(core, PoofMist);
			BatSwarm.BurstAt(core + characterBody.footPosition - characterBody.corePosition, PoofBats);
			PlaySound(sound, PoofVolume, core);
		}

		private void TurnCamera(Vector3 look)
		{
			var rig = characterBody.master?.playerCharacterMasterController?.networkUser
				?.cameraRigController;
			// Bodies without a player's camera rig, such as non-player masters, skip the camera
			// turn.
			if (!rig || rig.cameraMode is null) return;
			var context = (CameraModeBase.CameraModeContext)CameraContext.GetValue(rig);
			var state = new CameraState
			{
				position = rig.transform.position,
				rotation = Quaternion.LookRotation(look),
				fov = 60f,
			};
			rig.cameraMode.MatchState(ref context, ref state);
		}

		public override void FixedUpdate()
		{
			// Until pose 7 the authority cancels all motion and re-aims at the target every tick,
			// before the base update runs.
			if (isAuthority && characterMotor && characterDirection && Frame < ClipInfo.FrameOfPose(7))
			{
				characterMotor.velocity = Vector3.zero;
				characterDirection.forward = Facing;
			}
			base.FixedUpdate();
		}

		protected override void OnHitAuthority(System.Collections.Generic.List<HurtBox> hits)
		{
			base.OnHitAuthority(hits);
			// Hands the authority's hit list to the passive after the base handling.
			if (Passive) Passive.WatchAllDead(hits);
		}

		protected override void ModifyHits(System.Collections.Generic.List<OverlapAttack.OverlapInfo> hits)
		{
			var direction = Facing;
			for (var i = 0; i < hits.Count; i++)
			{
				var hit = hits[i];
				var body = hit.hurtBox && hit.hurtBox.healthComponent ? hit.hurtBox.healthComponent.body : null;
				var isLarge = body && (body.isBoss || body.hullClassification != HullClassification.Human);
				// The vector is not normalized: facing (1,0,0) gives (0.2,1,0) × 60 = (12,60,0),
				// slightly faster than the launch speed alone.
				hit.pushDirection = (Vector3.up + direction * Forward) * (isLarge ? LargeLaunch : Launch);
				hits[i] = hit;
			}
		}
	}

	/// <summary>
	/// Punch window at poses 36–38 and blast window at 56–58, both dealing NonLethal damage; the
	/// body is invulnerable until the blast window ends.
	/// </summary>
	public class LastHorizon : SlayerBodyAttack
	{
		private const int PunchPose = 36;
		private const int BlastPose = 56;
		private const int RecoverPose = 59;
		private const float BlastCrackScale = 1f;

		public static float BlastRadiusMetres => Balance.Number("super_options[2].explosion_radius_metres", 10f);

		private static float PunchDamage => Balance.Percent("super_options[2].punch_damage_percent", 2f);
		private static float BlastDamage => Balance.Percent("super_options[2].explosion_damage_percent", 5f);

		protected override string Clip => "horizon";
		protected override bool ForceUniverse => true;
		protected override float Damage => PunchDamage;
		protected override float StunSeconds => Balance.Number("super_options[2].stun_seconds", 1f);

		protected override (int, int)[] HitPoses => new[] { (PunchPose, PunchPose + 2), (BlastPose, BlastPose + 2) };
		protected override string HitBoxGroup => "Long";
		protected override float MaxHitboxPitch => 0f;
		protected override string Voice => "vsly250";
		protected override string SwingSound => null;
		protected override string HitSound => "SE_BTL_CMN_Hit_Grap_XL";
		protected override string HitEffect => "cmn_hit_sp";
		protected override float HitEffectScale => 0.5f;
		protected override int MaxHitEffects => 1;
		protected override float HitStop => 0.1f;
		protected override bool ScaleWithAttackSpeed => false;
		protected override int InvulnerableUntilPose => BlastPose + 2;
		protected override float CancelFraction => 0.85f;
		protected override Vector3 Force => Vector3.zero;
		protected override DamageTypeCombo DamageType => RoR2.DamageType.NonLethal | DamageSource.Special;

		protected override (string, int)[] Sounds => new[]
		{
			("SE_BTL_SLY_02", 5),
			("SE_BTL_SLY_KAKUSEI_03_1", 5),
			("vsly254", PunchPose),
			("SE_BTL_SLY_KAKUSEI_05", PunchPose),
			("SE_BTL_SLY_KAKUSEI_02", PunchPose + 2),
			("SE_BTL_SLY_KAKUSEI_06", BlastPose),
		};

		protected override (string, int, float, bool)[] Effects => new[]
		{
			("sly_500_bat_atk", 5, 1f, true),
			("sly_500_atk_2nd", PunchPose, 1f, false),
			("sly_500_atk_2nd_smoke", PunchPose, 1f, false),
			("sly_500_hand_yoin", 37, 1f, true),
			("sly_wall_boundC", BlastPose, 1.6f, false),
		};

		public override void OnEnter()
		{
			base.OnEnter();
			SpendUniverse();
		}

		public override void FixedUpdate()
		{
			// Velocity is zeroed until the recovery pose 59, so the user stays planted through
			// both windows.
			if (isAuthority && characterMotor && Frame < ClipInfo.FrameOfPose(RecoverPose))
				characterMotor.velocity = Vector3.zero;
			base.FixedUpdate();
		}

		protected override void OnWindowBegin(int window)
		{
			// Window 0 is the punch and keeps the defaults. Window 1 switches to the Blast
			// hitboxes and multiplies damage by BlastDamage/PunchDamage, 5/2 = 2.5 with the values
			// given here.
			if (window == 0) return;
			UseHitBoxGroup("Blast");
			ScaleDamage(BlastDamage / PunchDamage);
			// Set true at the blast and reset in OnExit, so it stays set from the blast until the
			// state ends.
			if (Passive) Passive.HorizonBlast = true;
			BatSwarm.BurstAt(transform.position, 40);
			// Casts from 1 above the feet down 4, finding ground up to 3 below; in midair with
			// nothing there the ring and crack are skipped.
			if (Physics.Raycast(transform.position + Vector3.up, Vector3.down, out var ground, 4f, LayerIndex.world.mask))
			{
				SlayerVfx.PlayAreaRing(ground.point, ground.normal, BlastRadiusMetres);
				SlayerVfx.PlayGroundCrack(ground.point, ground.normal, BlastCrackScale);
			}
			ShakeEmitter.CreateSimpleShakeEmitter(transform.position,
				new Wave { amplitude = 5f, frequency = 26f, cycleOffset = 0f }, 0.5f, 40f, true);
		}

		public override void OnExit()
		{
			if (Passive) Passive.HorizonBlast = false;
			base.OnExit();
		}
	}

	public class CrosswiseHeel : SlayerBodyAttack
	{
		private const int KickPose = 3;
		private const int LandPose = 18;
		private const float MaxAir = 1.8f;

		/// <summary>
		/// Seconds spent held in the landing pose; it caps the airborne hold at MaxAir.
		/// </summary>
		private float _air;

		private static float Launch =>
			Balance.Number("utility.follow_ups[2].on_hit.launch_speed", 24f);

		private static float LargeLaunch =>
			Balance.Number("utility.follow_ups[2].on_hit.large_launch_speed", 15f);

		protected override string Clip => "heel";
		protected override float Damage => Balance.Percent("utility.follow_ups[2].on_hit.damage_percent", 4f);
		protected override float StunSeconds => Balance.Number("utility.follow_ups[2].on_hit.stun_seconds", 1f);
		protected override (int, int)[] HitPoses => new[] { (KickPose, 11) };
		protected override string HitBoxGroup => "Reach";
		protected override float MaxHitboxPitch => 30f;
		protected override string Voice => "vsly203";
		protected override string SwingSound => "SE_BTL_CMN_Swing_Grap_Heavy_L";
		protected override string HitSound => "SE_BTL_CMN_Hit_Grap_L";
		protected override string HitEffect => "cmn_hit_l";
		protected override float HitStop => 0.08f;
		protected override bool ScaleWithAttackSpeed => false;
		protected override float CancelFraction => 0.45f;
		protected override bool MoveCancels => true;
		protected override Vector3 Force => Vector3.zero;
		protected override float PushAway => 1f;
		protected override PhysForceFlags ForceFlags => PhysForceFlags.massIsOne;
		protected override DamageTypeCombo DamageType => RoR2.DamageType.Generic | DamageSource.Secondary;
		protected override int RiscStacks => Balance.Count("utility.follow_ups[2].on_hit.risc_stacks_per_hit", 2);

		protected override (string, int, float, bool)[] Effects => new[]
		{
			("sly_232_kidou", KickPose, 1.3f, true),
			("sly_232_kidou", 8, 1.3f, true),
		};

		/// <summary>
		/// From LandPose on, the clip freezes while airborne, until landing or until 1.8 seconds of
		/// holding have passed.
		/// </summary>
		protected override bool HoldAnimation(float frame) =>
			frame >= ClipInfo.FrameOfPose(LandPose) && !isGrounded && _air < MaxAir;

		protected override void OnHolding(float dt) => _air += dt;

		public override void OnEnter()
		{
			base.OnEnter();
			// Carrying goes to Carry on entry, to Carry.Levelled when the window opens, and back
			// to null on exit.
			if (Passive) Passive.Carrying = DandySweep.Carry;
		}

		public override void OnExit()
		{
			if (Passive) Passive.Carrying = null;
			base.OnExit();
		}

		protected override void OnWindowBegin(int window)
		{
			if (Passive) Passive.Carrying = DandySweep.Carry.Levelled;
			BatSwarm.Burst(transform, 10);
			if (!isAuthority || !characterMotor) return;
			// Ungrounding first keeps the motor from snapping back to the floor on the same tick
			// the upward velocity is set.
			characterMotor.Motor.ForceUnground(0.1f);
			// Example: a Launch of 24 with a move speed of 7 gives 24 up plus 7 along
			// AttackDirection.
			characterMotor.velocity = Vector3.up * Launch + AttackDirection * moveSpeedStat;
		}

		protected override void ModifyHits(System.Collections.Generic.List<OverlapAttack.OverlapInfo> hits)
		{
			for (var i = 0; i < hits.Count; i++)
			{
				var hit = hits[i];
				var body = hit.hurtBox && hit.hurtBox.healthComponent ? hit.hurtBox.healthComponent.body : null;
				var isLarge = body && (body.isBoss || body.hullClassification != HullClassification.Human);
				// Same launch rule as AllDead, but with a forward weight of 0.4 and taken from the
				// current aim.
				hit.pushDirection = (Vector3.up + FlatAim() * 0.4f) * (isLarge ? LargeLaunch : Launch);
				hits[i] = hit;
			}
		}
	}

	public class SuperMappaCharge : SlayerBodyAttack
	{
		/// <summary>
		/// Latched on the first tick at full charge, so the flash and sound play only once.
		/// </summary>
		private bool _full;
		/// <summary>
		/// Null when the crosshair prefab is absent; released in OnExit.
		/// </summary>
		private CrosshairUtils.OverrideRequest _crosshair;

		private static float ChargeSeconds => Balance.Number("super_options[0].charge_seconds", 2.5f);

		private static float HealthDrain => Balance.Percent("super_options[0].health_drain_percent_of_max_over_full_charge", 0.3f);

		protected override string Clip => "super";
		protected override float Damage => 0f;
		protected override (int, int)[] HitPoses => System.Array.Empty<(int, int)>();
		protected override string Voice => "vsly256";
		protected override bool ScaleWithAttackSpeed => false;
		/// <summary>
		/// Stretches the clip so the release pose arrives after ChargeSeconds; a release at frame
		/// 150 gives 150/60/2.5 = 1, normal speed.
		/// </summary>
		protected override float ClipRate => ClipInfo.FrameOfPose(SuperMappaPunch.ReleasePose) / 60f / ChargeSeconds;
		protected override float CancelFraction => 2f;
		/// <summary>
		/// Holds on the last charge frame until the key is released.
		/// </summary>
		protected override bool HoldAnimation(float frame) => frame >= LastChargeFrame;
		protected override (string, int)[] Sounds => new[]
		{
			("vsly257", 9),
			("vsly258", 14),
		};
		/// <summary>
		/// Picked by isGrounded each time the property is read; in the air only the aura plays.
		/// </summary>
		protected override (string, int, float, bool)[] Effects => isGrounded
			? new[]
			{
				("sly_502_gareki00", 2, 1f, false),
				("sly_502_aura", 3, 1f, true),
				("sly_502_gareki01", 3, 1f, false),
				("sly_502_gareki02", 9, 1f, false),
				("sly_502_gareki03", 14, 1f, false),
			}
			: new[] { ("sly_502_aura", 3, 1f, true) };

		private float LastChargeFrame => ClipInfo.FrameOfPose(SuperMappaPunch.ReleasePose) - 1f;

		public override void OnEnter()
		{
			base.OnEnter();
			var prefab = EntityStates.Loader.BaseChargeFist.crosshairOverridePrefab;
			if (prefab) _crosshair = CrosshairUtils.RequestOverrideForBody(characterBody, prefab, CrosshairUtils.OverridePriority.Skill);
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			// Tilt is asin of the aim's vertical part in degrees, clamped so Asin stays defined; y
			// = 0.5 gives 30°.
			Rig?.SetTilt(Mathf.Asin(Mathf.Clamp(AimLunge().y, -1f, 1f)) * Mathf.Rad2Deg);
			characterBody.SetAimTimer(1f);
			var ready = Frame >= LastChargeFrame;
			// Only the server drains health, at fullHealth × HealthDrain spread over
			// ChargeSeconds. The Max/Min floor never drops health below 1, or below its current
			// value if that is already under 1.
			if (NetworkServer.active && !ready)
			{
				var health = healthComponent.health;
				healthComponent.Networkhealth = Mathf.Max(health - healthComponent.fullHealth * HealthDrain / ChargeSeconds * Time.fixedDeltaTime, Mathf.Min(health, 1f));
			}
			// Spread bloom grows with charge progress, giving the crosshair a charge readout.
			characterBody.SetSpreadBloom(ready ? 1f : Frame / LastChargeFrame, false);
			if (ready && !_full)
			{
				_full = true;
				if (Rig) SlayerVfx.Play("cmn_kakusei_hatudo", Rig.Root);
				PlaySound("SE_BTL_SLY_KAKUSEI_00");
			}
			if (!isAuthority) return;
			if (characterDirection) characterDirection.forward = FlatAim();
			// Releasing the key starts the punch with the fraction reached, such as 75/149 ≈ 0.5,
			// or 1 once the charge is full.
			if (!IsKeyDownAuthority())
				outer.SetNextState(new SuperMappaPunch { Charge = ready ? 1f : Frame / LastChargeFrame });
		}

		public override void OnExit()
		{
			_crosshair?.Dispose();
			Rig?.SetTilt(0f);
			base.OnExit();
		}
	}
}
