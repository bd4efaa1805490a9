/*
 * Builds one player's frame of visuals from the replicated PlayerState and the per-character
 * CharVis memory, then appends body, face, limb, weapon and effect vertices to the shared dyn
 * list. It compares the current state with values saved in CharVis to fire one-shot effects such
 * as hit and death bursts, wall grip puffs, shot tracers and reload casings. A procedural pose is
 * built from attack phase, movement state and condition, smoothed through CharVis fields, then
 * drawn. CharVis must persist per character and this method must run once per frame for it, since
 * edges, trails and smoothing depend on last frame's values. Vertices appended from dynStart on
 * belong to this character alone, so the closing Invincible and Cloak passes can restyle or move
 * them as one block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiteNetLib;
using LiteNetLib.Utils;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using GameSim;

namespace Client;

public sealed partial class ClientGame : Game
{
    /// <summary>
    /// dt drives every decay and smoothing step, while time drives the periodic wobbles. The vis
    /// argument must be the same CharVis as last frame for this character, or edge-detected bursts
    /// repeat or are missed.
    /// </summary>
    private unsafe void DrawCharacter(List<VertexPositionColor> dyn, PlayerState ps,
        CharVis vis, Vector3 renderPos, Color bodyColor, float time, float dt,
        Vector3 camRight, Vector3 camUp)
    {
        // Records where this character's vertices start in dyn, so the Invincible recolour and the
        // Cloak move at the end touch nothing drawn before this call.
        int dynStart = dyn.Count;
        // Hit/death visual feedback: detect HP drops and death from the replicated state.
        if (ps.Hp < vis.LastHp - 0.01f)
        {
            // Runs only when HP fell by more than 0.01 since the last drawn frame, so rounding
            // jitter and heals are ignored. The 0.15 s flash is reduced by dt a few lines below in
            // this same frame, so the white body lasts about 0.15 s minus one frame.
            vis.HitFlash = 0.15f;
            var hc = renderPos + new Vector3(0f, 0.8f, 0f);
            SpawnBurst(hc, Vector3.Up * 0.4f, 10, new Color(255, 230, 120), 2.4f, 2.6f, 0.07f, 0.35f);
            SpawnBurst(hc, Vector3.Up * 0.2f, 4, Color.White, 1.2f, 1.8f, 0.05f, 0.22f);
            // Only the horizontal part of the last hit direction is used. The 0.01 squared-length
            // check (a length of 0.1) skips the directional spray when the hit has no real
            // horizontal heading, which also avoids normalizing a near-zero vector.
            var hitDir = new Vector3(ps.LastHitDir.X, 0f, ps.LastHitDir.Z);
            if (hitDir.LengthSquared() > 0.01f)
            {
                hitDir = Vector3.Normalize(hitDir);
                SpawnBurst(hc + hitDir * 0.15f, hitDir * 1.2f + Vector3.Up * 0.6f, 8,
                    new Color(255, 150, 70), 3.5f, 2.2f, 0.06f, 0.3f);
            }
            AddShake(0.045f);
            // The number shown is the HP lost since last frame; for example, LastHp 80 and Hp 62.5
            // display 17.5.
            SpawnDamageNumber(renderPos + new Vector3(0f, 1.35f, 0f), vis.LastHp - ps.Hp);
            // The hit marker lights only when someone other than the local player was hit and the
            // sim credits the local player as the last hitter; the death branch reuses this test
            // with a longer 0.3 s marker.
            if (ps.Id != _player.Id && ps.LastHitByPlayerId == _player.Id) { _hitMarker = 0.22f; }
        }
        // A death is detected by a change in the death counter, not by HP reaching zero, so a
        // respawn that restores HP does not retrigger it and each death fires once.
        if (ps.Deaths != vis.LastDeaths)
        {
            vis.LastDeaths = ps.Deaths;
            // LastRenderPos still holds the previous frame's position here, because it is
            // overwritten only after both checks. As a result, debris and the final damage number
            // appear where the body was last drawn, even if renderPos has already jumped to a
            // respawn point.
            SpawnDeathDebris(vis.LastRenderPos, bodyColor);
            AddShake(0.15f);
            SpawnDamageNumber(vis.LastRenderPos + new Vector3(0f, 1.35f, 0f), ps.LastDamageTaken);
            if (ps.Id != _player.Id && ps.LastHitByPlayerId == _player.Id) { _hitMarker = 0.3f; }
        }
        // Saving HP and position after both checks turns each drop or death into a single-frame
        // edge.
        vis.LastHp = ps.Hp;
        vis.LastRenderPos = renderPos;
        vis.HitFlash = MathF.Max(0f, vis.HitFlash - dt);

        // Visible condition tint (kept body-colored so the faction stays legible)
        bodyColor = ps.Condition switch
        {
            ConditionType.Slowed      => new Color(255, 235, 130),
            ConditionType.FlashBlind  => MathF.Sin(time * 14f) > 0f ? new Color(255, 160, 40) : new Color(255, 210, 90),
            ConditionType.BlastRooted => new Color(255, 90, 60),
            ConditionType.Stunned     => new Color(160, 60, 50),
            ConditionType.BlastStumbled => new Color(190, 120, 100),
            _ => bodyColor,
        };
        // Invincible: near-black body
        if (ps.SkillActive && ps.EquippedSkill == SkillType.Invincible) { bodyColor = new Color(12, 12, 16); }
        // Priority runs condition tint, then Invincible near-black, then hit flash, so the white
        // flash overrides both.
        if (vis.HitFlash > 0f) { bodyColor = Color.White; }

        // yaw is the sim facing. renderYaw adds the swing and spin offsets computed below and
        // drives the body basis, while the ground crack, uppercut arc and slash sweep keep using
        // the unswung yaw.
        float yaw = ps.FacingYaw;
        float renderYaw = yaw;
        // These offsets stay zero for Idle and for attacks not listed, such as Aerial. They are
        // passed through Damp further down rather than used raw.
        float crouchOffset = 0f, lungeForward = 0f, leanBack = 0f;

        if (ps.AttackPhase != AttackPhase.Idle &&
            (ps.CurrentAttack == AttackKind.NormalCombo ||
             ps.CurrentAttack == AttackKind.StrongCombo || ps.CurrentAttack == AttackKind.Dash))
        {
            // attackSpec supplies the Windup, Active and Recovery durations. Each phase below
            // divides AttackTime by the matching one and clamps the result to 1, so a phase that
            // runs long holds its final pose.
            var attackSpec = Melee.Get(ps.ActiveWeapon, ps.CurrentAttack, ps.ComboIndex);
            // Gauntlet strong combo: crouch and wind back, then spring out of the crouch.
            if (ps.CurrentAttack == AttackKind.StrongCombo && ps.ActiveWeapon == WeaponType.Gauntlet)
            {
                // Gauntlet strong combo: Startup crouches to 0.24 while twisting back 0.45 rad.
                // Active then moves the crouch from 0.24 to -0.14, which lifts bodyY above
                // standing height (0.75 + 0.14 = 0.89) as the twist unwinds.
                switch (ps.AttackPhase)
                {
                    case AttackPhase.Startup:
                    {
                        float t = EaseInOutCubic(Math.Min(1f, ps.AttackTime / attackSpec.Windup));
                        crouchOffset = 0.24f * t;
                        renderYaw += -0.45f * t;
                        break;
                    }
                    case AttackPhase.Active:
                    {
                        float t = EaseOutCubic(Math.Min(1f, ps.AttackTime / attackSpec.Active));
                        crouchOffset = MathHelper.Lerp(0.24f, -0.14f, t);
                        renderYaw += -0.45f * (1f - t);
                        break;
                    }
                    default:
                    {
                        // Recovery eases the -0.14 lift back to zero without any yaw offset.
                        float t = EaseInOutCubic(Math.Min(1f, ps.AttackTime / attackSpec.Recovery));
                        crouchOffset = -0.14f * (1f - t);
                        break;
                    }
                }
            }
            else if (ps.CurrentAttack == AttackKind.Dash && !Melee.Kit(ps.ActiveWeapon).DashIsLunge)
            {
                // Spinning dash: Startup winds back 1.2 rad into a 0.2 crouch before the spin.
                switch (ps.AttackPhase)
                {
                    case AttackPhase.Startup:
                    {
                        float t = EaseInOutCubic(Math.Min(1f, ps.AttackTime / attackSpec.Windup));
                        renderYaw += -1.2f * t;        // small anticipation wind-back
                        crouchOffset = 0.2f * t;       // crouch into it
                        break;
                    }
                    case AttackPhase.Active:
                    {
                        float t = Math.Min(1f, ps.AttackTime / attackSpec.Active);
                        // At t = 1 the offset is -1.2 + 8π + 1.2 = 8π, four full turns that land
                        // exactly on the facing yaw, so Recovery only has to release the crouch.
                        // Active is linear in time, which keeps the spin rate even.
                        renderYaw += -1.2f + (MathF.PI * 2f * 4f + 1.2f) * t; // fast multi-turn spin
                        crouchOffset = 0.22f;
                        break;
                    }
                    default:
                    {
                        float t = EaseInOutCubic(Math.Min(1f, ps.AttackTime / attackSpec.Recovery));
                        crouchOffset = 0.22f * (1f - t);
                        break;
                    }
                }
            }
            // Lunge dash: crouch + body lean.
            else if (ps.CurrentAttack == AttackKind.Dash)
            {
                // Lunge dash: there is no yaw change; leanBack is added into body pitch further
                // down. Timing is linear here, not eased.
                switch (ps.AttackPhase)
                {
                    case AttackPhase.Startup:
                        crouchOffset = 0.14f * MathF.Min(1f, ps.AttackTime / attackSpec.Windup);
                        leanBack = 0.12f;
                        break;
                    case AttackPhase.Active:
                        crouchOffset = 0.1f;
                        leanBack = 0.32f;
                        break;
                    default:
                    {
                        float t = MathF.Min(1f, ps.AttackTime / attackSpec.Recovery);
                        crouchOffset = 0.1f * (1f - t);
                        leanBack = 0.32f * (1f - t);
                        break;
                    }
                }
            }
            else if (ps.CurrentAttack == AttackKind.StrongCombo)
            {
                switch (ps.AttackPhase)
                {
                    case AttackPhase.Startup:
                    {
                        float t = EaseInOutCubic(MathF.Min(1f, ps.AttackTime / attackSpec.Windup));
                        renderYaw += -1.4f * t;            // wind back on startup
                        crouchOffset = 0.22f * t;          // crouch
                        break;
                    }
                    case AttackPhase.Active:
                    {
                        float t = EaseOutCubic(MathF.Min(1f, ps.AttackTime / attackSpec.Active));
                        int spins = Melee.Kit(ps.ActiveWeapon).StrongSpins;
                        // At t = 1 the offset reaches 2π·spins + π/2, meaning StrongSpins full
                        // turns plus a quarter turn past facing; Recovery then eases that π/2 back
                        // to zero. With spins = 2, Active sweeps from -1.4 to about 14.14 rad.
                        renderYaw += -1.4f + ((MathF.PI * 2f) * spins + 1.4f + MathF.PI / 2f) * t;
                        crouchOffset = 0.24f;
                        break;
                    }
                    default:
                    {
                        float t = EaseInOutCubic(MathF.Min(1f, ps.AttackTime / attackSpec.Recovery));
                        renderYaw += (MathF.PI / 2f) * (1f - t);
                        crouchOffset = 0.24f * (1f - t);
                        break;
                    }
                }
            }
            else // NormalCombo
            {
                // Even combo steps swing one way and odd steps mirror. For example, ComboIndex 1
                // winds up to +1.25 rad and follows through to -1.5 rad. Step 3 follows through
                // farther, to 1.8 rad in magnitude.
                float comboDir = ps.ComboIndex % 2 == 0 ? 1f : -1f;
                float followThrough = ps.ComboIndex == 3 ? 1.8f : 1.5f;
                switch (ps.AttackPhase)
                {
                    case AttackPhase.Startup:
                    {
                        float t = EaseOutCubic(MathF.Min(1f, ps.AttackTime / attackSpec.Windup));
                        renderYaw += -1.25f * comboDir * t;  // wind up BEHIND along the swing's travel direction
                        if (ps.ComboIndex == 2) { crouchOffset = 0.1f * t; }
                        if (ps.ComboIndex == 3) { crouchOffset = 0.16f * t; }
                        break;
                    }
                    case AttackPhase.Active:
                    {
                        float t = EaseOutCubic(MathF.Min(1f, ps.AttackTime / attackSpec.Active));
                        renderYaw += MathHelper.Lerp(-1.25f, followThrough, t) * comboDir; // same travel direction as the windup
                        // The lunge follows sin(tπ): zero at both ends of Active and 0.24 at its
                        // midpoint.
                        lungeForward = 0.24f * MathF.Sin(t * MathF.PI);
                        if (ps.ComboIndex == 2) { crouchOffset = MathHelper.Lerp(0.1f, 0.22f, t); }
                        if (ps.ComboIndex == 3)
                        {
                            // Step 3 moves from a 0.16 crouch to a 0.14 lift by the end of Active,
                            // and Recovery returns it to zero.
                            crouchOffset = MathHelper.Lerp(0.16f, -0.14f, t);
                        }
                        break;
                    }
                    default:
                    {
                        float t = EaseInOutCubic(MathF.Min(1f, ps.AttackTime / attackSpec.Recovery));
                        renderYaw += MathHelper.Lerp(followThrough, 0f, t) * comboDir;
                        if (ps.ComboIndex == 2) { crouchOffset = 0.22f * (1f - t); }
                        if (ps.ComboIndex == 3) { crouchOffset = -0.14f * (1f - t); }
                        break;
                    }
                }
            }
        }

        // Body basis uses renderYaw (yaw + swing), not the base facing yaw.
        vis.fwd = new Vector3(MathF.Sin(renderYaw), 0f, MathF.Cos(renderYaw));
        // Basis convention: yaw 0 gives fwd (0,0,1) and right (-1,0,0). Every limb target below is
        // built from these two vectors, so swings and spins carry the hands and feet along with
        // the body.
        vis.right = new Vector3(-MathF.Cos(renderYaw), 0f, MathF.Sin(renderYaw));

        // Movement state change → wall grip / wall kick burst
        if (vis.PrevState != ps.State)
        {
            // Entering WallRun spawns a small grip puff 0.34 along the negative wall normal,
            // toward the surface. Going from WallRun straight to Airborne counts as a wall kick,
            // which spawns a larger two-colour burst. PrevState changes only on a transition, so
            // each transition fires once.
            var wn = new Vector3(ps.WallNormal.X, 0f, ps.WallNormal.Z);
            if (ps.State == MovementState.WallRun)
            {
                var grip = renderPos + new Vector3(0f, 0.7f, 0f) - wn * 0.34f;
                SpawnBurst(grip, wn + new Vector3(0f, 0.4f, 0f), 6, new Color(200, 200, 210), 0.8f, 1.1f, 0.06f, 0.3f);
            }
            else if (vis.PrevState == MovementState.WallRun && ps.State == MovementState.Airborne)
            {
                var grip = renderPos + new Vector3(0f, 0.45f, 0f) - wn * 0.34f;
                SpawnBurst(grip, wn + new Vector3(0f, 0.8f, 0f), 14, new Color(140, 220, 255), 3.2f, 1.6f, 0.1f, 0.5f);
                SpawnBurst(grip, wn, 8, Color.White, 1.5f, 2.2f, 0.07f, 0.35f);
            }
            vis.PrevState = ps.State;
        }

        // Hit recoil: drag back along the hit direction and shiver while the condition lasts.
        float recoilPulse = 0f;
        var recoilDir = new Vector3(ps.LastHitDir.X, 0f, ps.LastHitDir.Z);
        // Recoil applies only to the Slowed condition; the duration guard avoids dividing by zero.
        // recoilPulse falls linearly from 1 to 0 over the condition. For example, ConditionTime
        // 0.1 of 0.4 gives 0.75, which drags the body 0.105 along the hit direction.
        if (ps.Condition == ConditionType.Slowed && ps.ConditionDuration > 0.01f)
        {
            recoilPulse = 1f - Math.Clamp(ps.ConditionTime / ps.ConditionDuration, 0f, 1f);
            renderPos += recoilDir * (0.14f * recoilPulse); // recoil-drag
            // The shiver is a sideways wobble at 55 rad/s with amplitude 0.025, scaled by the same
            // pulse.
            renderPos += vis.right * (MathF.Sin(time * 55f) * 0.025f * recoilPulse); // shiver
        }

        // Stunned = stiff frozen pose (no sway, no swing arms)
        if (ps.Condition == ConditionType.Stunned)
        {
            // Stunned draws a fixed, unsmoothed pose with one hand, one foot, and zero pitch and
            // roll. It then jumps to skillTint, which skips the face, trail history, limb
            // smoothing, weapon and the PrevAttackPhase update for this frame; only the Invincible
            // tint, Cloak and HP bar still run.
            DrawBody(dyn, renderPos + new Vector3(0f, 0.22f, 0f), renderYaw, bodyColor, 0f, 0f);
            DrawHand(dyn, renderPos + new Vector3(0f, 0.1f, 0f) + vis.fwd * 0.45f, renderYaw, new Color(255, 200, 120));
            DrawFoot(dyn, renderPos + new Vector3(0f, 0.08f, 0f) - vis.fwd * 0.45f, renderYaw, new Color(150, 160, 190));
            goto skillTint; // the Invincible tint and the Cloak below still apply
        }

        // Animation state
        var horizontalVelocity = new Vector3(ps.Velocity.X, 0f, ps.Velocity.Z);
        float speed = horizontalVelocity.Length();
        // WalkPhase advances in proportion to horizontal speed, so the stride cycle quickens as
        // the character runs faster.
        vis.WalkPhase += speed * dt * 2.1f;
        bool onGround = ps.State == MovementState.Grounded;
        // targetSwing is 0 in the air or below speed 0.5, otherwise speed / RunSpeed capped at 1.
        // SwingAmp closes min(1, 10·dt) of the gap each frame, for example 16% at dt = 0.016, and
        // it snaps straight to the target once dt reaches 0.1.
        float targetSwing = onGround && speed > 0.5f ? Math.Min(1f, speed / SimConfig.RunSpeed) : 0f;
        vis.SwingAmp += (targetSwing - vis.SwingAmp) * Math.Min(1f, dt * 10f);
        bool wallRunning = ps.State == MovementState.WallRun;
        // airborne also covers wall running, so later branches that test wallRunning must come
        // before those testing airborne, as the limb chain does.
        bool airborne = ps.State == MovementState.Airborne || wallRunning;
        bool dodging = ps.State == MovementState.Dodge;
        bool againstWall = wallRunning || (airborne && ps.TouchingWall);

        // Pitch and roll are rebuilt from zero every frame; only the channels passed through Damp
        // carry over between frames.
        vis.acroPitch = 0f;
        vis.acroRoll = 0f;
        if (dodging)
        {
            float dodgeProgress = Math.Clamp(ps.StateTime / SimConfig.DodgeDuration, 0f, 1f);
            // The roll side follows the dodge direction relative to right. The full 2π over
            // DodgeDuration finishes the roll upright.
            float sign = Vector3.Dot(new Vector3(ps.DodgeDirX, 0f, ps.DodgeDirZ), vis.right) >= 0f ? 1f : -1f;
            vis.acroRoll = -sign * dodgeProgress * MathF.PI * 2f;
        }
        else if (ps.State == MovementState.Airborne)
        {
            if (ps.CurrentAttack == AttackKind.Aerial && ps.AttackPhase == AttackPhase.Startup)
            {
                vis.acroPitch = 0.45f;
            }
            else if (ps.AirborneFromJump && !ps.JumpStartedFromSprint && ps.AttackPhase == AttackPhase.Idle)
            {
                // Standing-jump front flip: 2π over 0.55 s of airtime, then held at 2π, which
                // looks upright. For example, StateTime 0.275 gives π, so the character is upside
                // down halfway through.
                vis.acroPitch = Math.Min(ps.StateTime * (MathF.PI * 2f) / 0.55f, MathF.PI * 2f);
            }
            else if (ps.JumpStartedFromSprint)
            {
                vis.acroPitch = 0.35f;
            }
        }
        else if (onGround && speed > 0.5f)
        {
            // Ground running leans forward up to 0.2 rad at sprint speed and sways roll by ±0.05
            // with the stride.
            vis.acroPitch = Math.Min(1f, speed / SimConfig.SprintSpeed) * 0.2f;
            vis.acroRoll = MathF.Sin(vis.WalkPhase) * 0.05f * vis.SwingAmp;
        }

        // Spring-dampen the animation channels (anti-robotic)
        vis.SCrouch = Damp(vis.SCrouch, crouchOffset, 18f, dt);
        // The smoothed values replace the raw offsets, so bodyY, the lunge and the pitch below all
        // use the damped versions. The S fields keep their state in vis between frames.
        crouchOffset = vis.SCrouch;
        vis.SLunge = Damp(vis.SLunge, lungeForward, 20f, dt);
        lungeForward = vis.SLunge;
        vis.SLean = Damp(vis.SLean, leanBack, 14f, dt);
        leanBack = vis.SLean;
        vis.acroPitch += leanBack; // leanBack adds into the same body pitch
        // Both lean and recoil are folded into acroPitch before the body, face and ghosts are
        // drawn. At the start of Slowed, a pulse of 1 tilts the body back by 0.32 rad.
        vis.acroPitch -= 0.32f * recoilPulse; // recoil tilts the body back

        // FlashBlind: staggered sway — visual only.
        if (ps.Condition == ConditionType.FlashBlind)
        {
            // FlashBlind adds a slow ±0.12 rad roll on top of the stride roll.
            vis.acroRoll += MathF.Sin(time * 3.5f) * 0.12f;
        }

        // On the ground, bob combines a stride hop of up to 0.06 with a 0.015 idle breath at 2
        // rad/s; in the air it is zero.
        float bob = onGround
            ? MathF.Abs(MathF.Sin(vis.WalkPhase)) * 0.06f * vis.SwingAmp + MathF.Sin(time * 2f) * 0.015f
            : 0f;
        // For example, a 0.22 crouch while standing still puts the body centre at about 0.53, plus
        // the small bob.
        float bodyY = 0.75f + bob - crouchOffset;
        if (ps.Condition == ConditionType.BlastStumbled)
        {
            // BlastStumbled overrides bob and crouch entirely. The body starts at 0.4 and rises
            // linearly to 0.75 after 0.7 s of the condition; 0.35 s gives 0.575.
            bodyY = 0.4f + 0.35f * Math.Min(1f, ps.ConditionTime / 0.7f);
        }
        var towardSurface = wallRunning
            ? new Vector3(-ps.WallNormal.X, 0f, -ps.WallNormal.Z) * 0.13f
            : Vector3.Zero;
        // bc is the body centre that all upper-limb targets use. Wall running shifts it 0.13
        // toward the wall, and lungeForward pushes it along fwd.
        var bc = renderPos + new Vector3(0f, bodyY, 0f) + towardSurface + vis.fwd * lungeForward;
        vis.bodyC = bc;

        // Dash motion-trail history (ring buffer)
        if (!vis.TrailInit)
        {
            // On first use every slot is filled with the current position, so ghost lookups never
            // read unset positions.
            for (int i = 0; i < vis.Trail.Length; i++) { vis.Trail[i] = renderPos; }
            vis.TrailInit = true;
        }
        // TrailIdx counts writes; after this line, slot (TrailIdx - 1) % Length holds the newest
        // position.
        vis.Trail[(vis.TrailIdx++) % vis.Trail.Length] = renderPos;

        // After-motion trail during lunge dashes: older poses ghost along the trail path at a darker tint.
        if (ps.CurrentAttack == AttackKind.Dash && ps.AttackPhase == AttackPhase.Active && Melee.Kit(ps.ActiveWeapon).DashIsLunge)
        {
            var dark = new Color(24, 26, 32);
            ReadOnlySpan<int> ages = stackalloc int[] { 4, 7 };
            foreach (int age in ages)
            {
                // Example with a trail of 8 and TrailIdx 10: the newest slot is 9 % 8 = 1, and age
                // 4 reads (10 - 1 - 4 + 16) % 8 = 5, the position written four frames earlier.
                // Adding twice the length keeps the dividend non-negative while TrailIdx is small,
                // which matters because C# % keeps the dividend's sign.
                var trailPos = vis.Trail[(vis.TrailIdx - 1 - age + vis.Trail.Length * 2) % vis.Trail.Length];
                // The nearer ghost (age 4) blends more gold (0.42) than the older one (0.22). Both
                // reuse this frame's bodyY, yaw, pitch and roll.
                var ghostTint = Color.Lerp(dark, new Color(255, 210, 100), age == 4 ? 0.42f : 0.22f);
                DrawBody(dyn, trailPos + new Vector3(0f, bodyY, 0f), renderYaw, ghostTint, vis.acroPitch, vis.acroRoll);
            }
        }
        // Ghosts are appended before the main body.
        DrawBody(dyn, bc, renderYaw, bodyColor, vis.acroPitch, vis.acroRoll);

        // Face, after body recoil/acroPitch
        DrawFace(dyn, bc, renderYaw, vis.acroPitch, vis.acroRoll);

        // armSwing ranges over ±0.34 scaled by SwingAmp. The left hand moves forward together with
        // the right foot, giving opposite-limb walking.
        float armSwing = MathF.Sin(vis.WalkPhase) * 0.34f * vis.SwingAmp;
        var skinCol = new Color(255, 200, 120);
        var footCol = new Color(150, 160, 190);
        const float footR = 0.1f;

        // Every branch below assigns all four targets, which definite assignment requires before
        // the later overrides, damping and drawing read them.
        Vector3 targetHandL, targetHandR, targetFootL, targetFootR;
        if (dodging)
        {
            // Dodge: both arms spread 0.62 out to the sides, and the feet tuck together at ground
            // height.
            targetHandL = bc - vis.right * 0.62f;
            targetHandR = bc + vis.right * 0.62f;
            targetFootL = renderPos + new Vector3(0f, footR, 0f) - vis.right * 0.1f;
            targetFootR = renderPos + new Vector3(0f, footR, 0f) + vis.right * 0.1f;
        }
        else if (wallRunning)
        {
            // Wall run: the feet press 0.30 into the wall at staggered heights, while the hands
            // hang back off the surface and raised.
            var into = new Vector3(-ps.WallNormal.X, 0f, -ps.WallNormal.Z); // toward surface
            targetFootL = bc + into * 0.30f - vis.right * 0.13f + new Vector3(0f, -0.26f, 0f);
            targetFootR = bc + into * 0.30f + vis.right * 0.13f + new Vector3(0f, -0.38f, 0f);
            targetHandL = bc - into * 0.12f - vis.right * 0.38f + new Vector3(0f, 0.22f, 0f);
            targetHandR = bc - into * 0.12f + vis.right * 0.38f + new Vector3(0f, 0.22f, 0f);
        }
        else if (airborne)
        {
            bool flipping = ps.State == MovementState.Airborne && ps.AirborneFromJump && !ps.JumpStartedFromSprint;
            if (flipping)
            {
                // During the standing-jump flip the limbs tuck close to bc so the spin reads as a
                // compact ball.
                targetFootL = bc + new Vector3(0f, -0.40f, 0f) - vis.right * 0.06f;
                targetFootR = bc + new Vector3(0f, -0.40f, 0f) + vis.right * 0.06f;
                targetHandL = bc + new Vector3(0f, -0.05f, 0f) - vis.right * 0.34f + vis.fwd * 0.1f;
                targetHandR = bc + new Vector3(0f, -0.05f, 0f) + vis.right * 0.34f + vis.fwd * 0.1f;
            }
            else
            {
                // kick moves the two feet in opposite directions by ±0.04 at 9 rad/s.
                float kick = MathF.Sin(time * 9f) * 0.04f;
                targetFootL = renderPos + new Vector3(0f, footR + 0.12f + kick, 0f) - vis.right * 0.15f - vis.fwd * 0.06f;
                targetFootR = renderPos + new Vector3(0f, footR + 0.08f - kick, 0f) + vis.right * 0.15f - vis.fwd * 0.06f;
                targetHandL = bc + new Vector3(0f, 0.18f, 0f) - vis.right * 0.45f - vis.fwd * 0.08f;
                targetHandR = bc + new Vector3(0f, 0.18f, 0f) + vis.right * 0.45f - vis.fwd * 0.08f;

                // againstWall also covers plain airborne frames that touch a wall, so the hands
                // reach 0.22 toward it.
                if (againstWall) // hands reach toward the touched wall
                {
                    var into = new Vector3(-ps.WallNormal.X, 0f, -ps.WallNormal.Z);
                    targetHandL += into * 0.22f;
                    targetHandR += into * 0.22f;
                }
            }
        }
        else
        {
            // Each foot lifts only on its own half of the stride, the left on the negative half of
            // the sine and the right on the positive half, by up to 0.15 at full SwingAmp.
            targetFootL = renderPos + new Vector3(0f, footR + MathF.Max(0f, -MathF.Sin(vis.WalkPhase)) * 0.15f * vis.SwingAmp, 0f) - vis.right * 0.15f - vis.fwd * armSwing;
            targetFootR = renderPos + new Vector3(0f, footR + MathF.Max(0f, MathF.Sin(vis.WalkPhase)) * 0.15f * vis.SwingAmp, 0f) + vis.right * 0.15f + vis.fwd * armSwing;
            targetHandL = bc + new Vector3(0f, -0.12f + MathF.Abs(armSwing) * 0.35f, 0f) - vis.right * 0.42f + vis.fwd * armSwing;
            // Above speed 1.5 the right hand tucks back beside the body instead of swinging; the
            // ranged and attack code below may still overwrite it.
            targetHandR = (speed > 1.5f)
                ? bc - vis.fwd * 0.34f + vis.right * 0.32f + new Vector3(0f, -0.06f, 0f)
                : bc + new Vector3(0f, -0.12f + MathF.Abs(armSwing) * 0.35f, 0f) + vis.right * 0.42f - vis.fwd * armSwing;
        }

        // Weapon-type-aware shooting pose (arms free only outside dodge/wallrun and conditions)
        var w = ps.ActiveWeapon;
        // Any weapon for which Melee.IsMelee is false takes the ranged branch.
        bool isRanged = !Melee.IsMelee(w);
        bool isRevolver = w == WeaponType.Revolver;
        bool isTwoHanded = w == WeaponType.Shotgun || w == WeaponType.RailGun;
        var muzzle = vis.fwd;

        if (isRanged)
        {
            float reloadDuration = Ranged.ReloadTime(w);
            bool reloading = ps.ReloadTimer > 0f;
            // A shot within the last 25 sim ticks keeps the weapon raised, even while running.
            bool justFired = _world.Tick - ps.LastShotTick < 25;
            // When the arms are not free, the movement-based hand targets above stand, and the
            // muzzle stays along fwd.
            bool armsFree = !dodging && !wallRunning && ps.Condition == ConditionType.None;

            if (armsFree && reloading) // tucked reload pose
            {
                // reloadFrac runs from 0 to 1 as ReloadTimer counts down, and spinAngle makes four
                // full turns over it. For example, 0.125 gives π, so the muzzle points backward at
                // that moment.
                float reloadFrac = 1f - ps.ReloadTimer / reloadDuration;
                // Spin the gun through the reload.
                float spinAngle = reloadFrac * MathF.PI * 2f * 4f;
                muzzle = Vector3.Normalize(vis.fwd * MathF.Cos(spinAngle) + Vector3.Up * MathF.Sin(spinAngle));
                targetHandR = bc - vis.fwd * 0.28f + vis.right * 0.36f - new Vector3(0f, 0.06f, 0f);
                // Revolver: both hands tucked; otherwise the off-hand sits lower.
                targetHandL = isRevolver
                    ? bc - vis.fwd * 0.28f - vis.right * 0.36f - new Vector3(0f, 0.06f, 0f)
                    : bc - vis.fwd * 0.18f - vis.right * 0.3f - new Vector3(0f, 0.1f, 0f);
                // Eject casings once when crossing 30% of the reload.
                if (vis.PrevReloadFrac < 0.30f && reloadFrac >= 0.30f)
                {
                    // The revolver also ejects from the left hand.
                    SpawnBurst(targetHandR - new Vector3(0f, 0.15f, 0f), -Vector3.Up, 1, new Color(70, 74, 95), 1.4f, 0.5f, 0.05f, 0.45f);
                    if (isRevolver)
                    {
                        SpawnBurst(targetHandL - new Vector3(0f, 0.15f, 0f), -Vector3.Up, 1, new Color(70, 74, 95), 1.4f, 0.5f, 0.05f, 0.45f);
                    }
                }
                // Recording the fraction each frame turns the 30% test into a one-time edge. The
                // running and firing stances reset it to 0, so the next reload ejects again.
                vis.PrevReloadFrac = reloadFrac;
            }
            else if (armsFree && onGround && speed > 1.5f && !justFired) // running: weapon lowered
            {
                targetHandR = bc - vis.fwd * 0.28f + vis.right * 0.32f - new Vector3(0f, 0.08f, 0f);
                targetHandL = bc - vis.fwd * 0.28f - vis.right * 0.32f - new Vector3(0f, 0.1f, 0f);
                // When lowered, the muzzle points backward and downward.
                muzzle = Vector3.Normalize(-vis.fwd - Vector3.Up * 0.5f);
                vis.PrevReloadFrac = 0f;
            }
            else if (armsFree) // on-target firing stance
            {
                if (isRevolver) // both hands forward, one gun each
                {
                    targetHandR = bc + vis.fwd * 0.36f + vis.right * 0.25f - new Vector3(0f, 0.04f, 0f);
                    targetHandL = bc + vis.fwd * 0.36f - vis.right * 0.25f - new Vector3(0f, 0.04f, 0f);
                }
                else if (isTwoHanded) // stock close to shoulder, off-hand forward on the barrel
                {
                    // Two-handed weapons put the off-hand 0.52 forward on the barrel, while the
                    // main hand stays near the shoulder.
                    targetHandR = bc + vis.fwd * 0.3f + vis.right * 0.12f - new Vector3(0f, 0.04f, 0f);
                    targetHandL = bc + vis.fwd * 0.52f - vis.right * 0.01f - new Vector3(0f, 0.07f, 0f);
                }
                else
                {
                    targetHandR = bc + vis.fwd * 0.36f + vis.right * 0.08f - new Vector3(0f, 0.04f, 0f);
                    targetHandL = bc + vis.fwd * 0.28f - vis.right * 0.02f - new Vector3(0f, 0.14f, 0f);
                }
                // Rail gun charge glow at the muzzle
                if (w == WeaponType.RailGun && ps.RailCharging && ps.RailCharge > 0.1f)
                {
                    // The glow sits 1.0 ahead of the right hand. Its colour whitens and its size
                    // grows with RailCharge, and it shows only above 0.1.
                    var chargePos = vis.bd(targetHandR) + vis.fwd * 1.0f;
                    SpawnBurst(chargePos, vis.fwd * 0.2f, 1, Color.Lerp(new Color(80, 190, 255), Color.White, ps.RailCharge), 0.4f, 0.35f * ps.RailCharge, 0.04f + 0.05f * ps.RailCharge, 0.12f);
                }
                muzzle = vis.fwd;
                vis.PrevReloadFrac = 0f;
            }

            // Muzzle flash + impact spark on a NEW shot (sim state edge).
            if (ps.LastShotTick != vis.LastSeenShotTick && ps.LastShotTick >= 0)
            {
                // Shot edge: each new non-negative LastShotTick is handled once. The tracer runs
                // between the sim's shot origin and hit point, not the drawn hand; rail shots get
                // a wider, longer-lived beam.
                vis.LastSeenShotTick = ps.LastShotTick;

                var shotFrom = new Vector3(ps.LastShotFrom.X, ps.LastShotFrom.Y, ps.LastShotFrom.Z);
                var shotHit = new Vector3(ps.LastShotHit.X, ps.LastShotHit.Y, ps.LastShotHit.Z);

                bool isRail = w == WeaponType.RailGun;
                _tracers.Add(new Tracer { From = shotFrom, To = shotHit, Life = isRail ? 0.38f : 0.1f, MaxLife = isRail ? 0.38f : 0.1f, Width = isRail ? 0.055f : 0.018f, Core = isRail ? new Color(130, 225, 255) : new Color(255, 235, 160), Beam = isRail });

                // Dual revolvers alternate the firing hand.
                var shotHand = isRevolver && ps.ShotIndex % 2 == 1 ? targetHandL : targetHandR;

                // shotHand is still an unsmoothed target at this point; for the revolver, odd
                // ShotIndex fires from the left. Heavy weapons spawn 7 larger flash particles 0.5
                // ahead of the hand, others 2 particles at 0.32.
                bool heavyMuzzle = w == WeaponType.Rifle || w == WeaponType.Shotgun || isRail;
                SpawnBurst(vis.bd(shotHand) + vis.fwd * (heavyMuzzle ? 0.5f : 0.32f), vis.fwd, heavyMuzzle ? 7 : 2, new Color(255, 240, 160), 1.8f, 1.1f, heavyMuzzle ? 0.085f : 0.05f, 0.14f);

                var shotDir = shotHit - shotFrom;
                // Normalizing only above a length of about 0.03 avoids a NaN direction when the
                // origin and hit coincide; in that case the bursts get a zero or short direction
                // instead.
                if (shotDir.LengthSquared() > 1e-3f) { shotDir = Vector3.Normalize(shotDir); }
                // Rail shot: expanding blue ring at impact (+ heavier kick)
                if (isRail)
                {
                    // 12-dir ring perpendicular to shotDir.
                    var perpX = Vector3.Cross(shotDir, Vector3.Up);
                    // The cross product with Up vanishes for a vertical shot, so UnitX is used as
                    // the first perpendicular instead. perpY = perpX × shotDir completes the
                    // basis, and 12 particles at 30° steps form a ring facing the shot.
                    if (perpX.LengthSquared() < 0.01f) { perpX = Vector3.UnitX; }
                    perpX = Vector3.Normalize(perpX);
                    var perpY = Vector3.Normalize(Vector3.Cross(perpX, shotDir));
                    for (int r = 0; r < 12; r++)
                    {
                        float ang = r / 12f * MathF.PI * 2f;
                        var ringDir = perpX * MathF.Cos(ang) + perpY * MathF.Sin(ang);
                        SpawnBurst(shotHit, ringDir, 1, new Color(130, 225, 255), 3.5f, 0.6f, 0.06f, 0.30f);
                    }
                    SpawnBurst(shotHit, -shotDir, 6, Color.White, 2f, 1.6f, 0.05f, 0.22f);
                    AddShake(0.09f);
                }
                else
                {
                    SpawnBurst(shotHit, -shotDir + Vector3.Up * 0.6f, 6, new Color(255, 200, 90), 2.8f, 1.9f, 0.05f, 0.28f);
                    SpawnBurst(shotHit, -shotDir, 2, Color.White, 1.5f, 1.1f, 0.04f, 0.14f);
                }
            }
        }

        // These overrides apply only while not attacking. Hit recoil throws the hands outward and
        // upward with the pulse and drifts them along the hit direction; otherwise FlashBlind
        // drops both hands to -0.28 with a small opposite shake.
        if (recoilPulse > 0f && ps.AttackPhase == AttackPhase.Idle)
        {
            targetHandL = bc - vis.right * (0.46f + 0.1f * recoilPulse) + new Vector3(0f, 0.2f * recoilPulse, 0f) + recoilDir * (0.1f * recoilPulse);
            targetHandR = bc + vis.right * (0.46f + 0.1f * recoilPulse) + new Vector3(0f, 0.26f * recoilPulse, 0f) + recoilDir * (0.1f * recoilPulse);
        }
        else if (ps.Condition == ConditionType.FlashBlind)
        {
            float shake = MathF.Sin(time * 3.5f) * 0.05f;
            targetHandL = bc - vis.right * 0.4f + new Vector3(shake, -0.28f, 0f);
            targetHandR = bc + vis.right * 0.4f + new Vector3(-shake, -0.28f, 0f);
        }

        if (ps.AttackPhase != AttackPhase.Idle)
        {
            // spec repeats the attackSpec lookup but for every non-Idle attack, Aerial included.
            var spec = Melee.Get(ps.ActiveWeapon, ps.CurrentAttack, ps.ComboIndex);
            bool isDash = ps.CurrentAttack == AttackKind.Dash;
            // Odd normal combo steps are left-handed. Step 3 is odd and also bothHands, so the
            // Startup and Active chains test bothHands first, and Recovery moves both hands.
            bool leftHandSwing = ps.CurrentAttack == AttackKind.NormalCombo && ps.ComboIndex % 2 == 1;
            bool bothHands = (isDash) ||
                            (ps.CurrentAttack == AttackKind.NormalCombo && ps.ComboIndex == 3) ||
                            (ps.CurrentAttack == AttackKind.StrongCombo);
            bool isAerial = ps.CurrentAttack == AttackKind.Aerial;
            bool isUppercut = ps.CurrentAttack == AttackKind.StrongCombo && ps.ActiveWeapon == WeaponType.Gauntlet;

            // Startup pulls the swinging hand or hands behind bc, and Active pushes them forward.
            // The order of the if chains decides the winner when flags overlap.
            switch (ps.AttackPhase)
            {
                case AttackPhase.Startup:
                    if (isAerial)
                    {
                        targetHandL = bc + new Vector3(0f, -0.3f, 0f) - vis.right * 0.09f + vis.fwd * 0.12f;
                        targetHandR = bc + new Vector3(0f, -0.3f, 0f) + vis.right * 0.09f + vis.fwd * 0.12f;
                        // Aerial startup keeps the hands low and together, and spawns one blue
                        // particle above the head every frame of the phase.
                        SpawnBurst(renderPos + new Vector3(0f, 1.2f, 0f), Vector3.Up, 1, new Color(140, 220, 255), 0.8f, 0.4f, 0.05f, 0.22f);
                    }
                    else if (isUppercut) // hands settle together in front
                    {
                        targetHandL = bc + vis.fwd * 0.05f - new Vector3(0f, 0.32f, 0f);
                        targetHandR = bc - vis.fwd * 0.25f + vis.right * 0.3f;
                    }
                    else if (bothHands)
                    {
                        targetHandL = bc - vis.fwd * 0.28f - vis.right * 0.3f;
                        targetHandR = bc - vis.fwd * 0.28f + vis.right * 0.3f;
                    }
                    else if (leftHandSwing)
                    {
                        targetHandL = bc - vis.fwd * 0.3f - vis.right * 0.35f;
                    }
                    else
                    {
                        targetHandR = bc - vis.fwd * 0.3f + vis.right * 0.35f;
                    }
                    break;
                case AttackPhase.Active:
                    // The spinning-dash ribbon uses renderYaw, so it turns with the body; its
                    // radius is 0.9 of spec.Range.
                    if (isDash && !Melee.Kit(ps.ActiveWeapon).DashIsLunge) // spinning dash: spin ribbon
                    {
                        targetHandL = bc + vis.fwd * 0.34f - vis.right * 0.08f;
                        targetHandR = bc + vis.fwd * 0.42f + vis.right * 0.08f;
                        DrawSpinRibbon(dyn, bc, renderYaw, 2.6f, spec.Range * 0.9f);
                        var spinTip = bc + vis.fwd * (spec.Range * 0.8f);
                        SpawnBurst(vis.bd(spinTip), vis.fwd, 2, new Color(170, 220, 255), 1.4f, 0.8f, 0.06f, 0.22f);
                    }
                    else if (ps.CurrentAttack == AttackKind.StrongCombo && ps.ActiveWeapon == WeaponType.Hammer) // hammer strong combo: pulsing brace, flare at the peak
                    {
                        // bracePulse keeps only the positive half of a 32 rad/s sine, so the right
                        // hand punches out to 0.7 along fwd about five times per second. The flare
                        // appears only near the peak, above 0.85.
                        float bracePulse = MathF.Max(0f, MathF.Sin(time * 32f));
                        targetHandR = bc + vis.fwd * (0.3f + bracePulse * 0.4f) + vis.right * 0.06f;
                        targetHandL = bc + vis.fwd * 0.15f - vis.right * 0.22f - new Vector3(0f, 0.1f, 0f);
                        if (bracePulse > 0.85f) // flare at the brace peak
                        {
                            SpawnBurst(vis.bd(targetHandR) + vis.fwd * 0.45f, vis.fwd, 1, new Color(180, 255, 220), 2.2f, 0.5f, 0.05f, 0.12f);
                        }
                    }
                    else if (isDash) // lunge dash: hands forward, embers circling the body
                    {
                        targetHandL = bc + vis.fwd * 0.58f - vis.right * 0.1f;
                        targetHandR = bc + vis.fwd * 0.62f + vis.right * 0.1f;
                        // Four embers sit 90° apart and orbit at radius 0.45 in the right–up plane
                        // at 11 rad/s, each drifting backward.
                        for (int em = 0; em < 4; em++)
                        {
                            float embArc = time * 11f + em * MathF.PI / 2f;
                            var embPos = renderPos + new Vector3(0f, 0.62f, 0f)
                                + vis.right * (MathF.Cos(embArc) * 0.45f) + Vector3.Up * (MathF.Sin(embArc) * 0.45f);
                            SpawnBurst(embPos, -vis.fwd, 1, new Color(255, 215, 80), 3.8f, 0.25f, 0.055f, 0.28f);
                        }
                    }
                    else if (bothHands)
                    {
                        targetHandL = bc + vis.fwd * 0.62f - vis.right * 0.12f;
                        targetHandR = bc + vis.fwd * 0.68f + vis.right * 0.12f;
                    }
                    else if (leftHandSwing)
                    {
                        targetHandL = bc + vis.fwd * 0.72f - vis.right * 0.06f;
                    }
                    else
                    {
                        targetHandR = bc + vis.fwd * 0.72f + vis.right * 0.06f;
                    }

                    if (isAerial)
                    {
                        // PrevAttackPhase still holds last frame's phase here, because it is
                        // updated only after this switch. The slam ring therefore fires on the
                        // first Active frame only.
                        if (vis.PrevAttackPhase != AttackPhase.Active)
                        {
                            // Impact ring on the Startup-to-Active phase edge
                            var slamOrigin = new Vector3(renderPos.X, renderPos.Y + 0.15f, renderPos.Z);
                            // Sixteen directions at 22.5° steps, each tilted slightly upward by
                            // 0.12.
                            for (int burstIndex = 0; burstIndex < 16; burstIndex++)
                            {
                                float burstAngle = burstIndex / 16f * MathF.PI * 2f;
                                var burstDir = new Vector3(MathF.Sin(burstAngle), 0.12f, MathF.Cos(burstAngle));
                                SpawnBurst(slamOrigin, burstDir, 1, new Color(255, 210, 90), 4.5f, 0.4f, 0.09f, 0.45f);
                            }
                            SpawnBurst(slamOrigin, Vector3.Up, 8, Color.White, 2.2f, 1.8f, 0.06f, 0.3f);
                            AddShake(0.13f); // camera shake on the Aerial slam startup→active edge
                        }
                        // slamProgress grows linearly over Active. The spear crack reaches
                        // spec.Range times that progress, and the three puffs sit at 40%, 70% and
                        // 100% of the current reach.
                        var slamProgress = Math.Min(1f, ps.AttackTime / spec.Active);
                        if (ps.ActiveWeapon == WeaponType.Spear) // forward slam + 3 dust puffs + ground crack
                        {
                            float slamReach = spec.Range * slamProgress;
                            for (int puff = 0; puff < 3; puff++) // dust bursts along the slam path
                            {
                                var puffPos = renderPos + vis.fwd * (slamReach * (0.4f + 0.3f * puff)) + new Vector3(0f, 0.12f, 0f);
                                SpawnBurst(puffPos, Vector3.Up, 2, new Color(255, 210, 90), 2.6f, 0.6f, 0.08f, 0.35f);
                            }
                            DrawForwardCrack(dyn, renderPos, yaw, slamReach);
                        }
                        else // expanding impact disc
                        {
                            DrawImpactDisc(dyn, renderPos, spec.Range * slamProgress);
                        }
                    }
                    else if (isUppercut) // uppercut: lead hand rises while the other trails back
                    {
                        // The left hand eases from low in front (-0.32) up to +0.6, and the arc
                        // and cloud rise on the same eased progress.
                        float uppercutProgress = EaseOutCubic(Math.Min(1f, ps.AttackTime / spec.Active));
                        targetHandL = Vector3.Lerp(bc + vis.fwd * 0.1f - new Vector3(0f, 0.32f, 0f), bc + vis.fwd * 0.34f + new Vector3(0f, 0.6f, 0f), uppercutProgress);
                        targetHandR = bc - vis.fwd * 0.15f + vis.right * 0.3f;
                        DrawUppercutArc(dyn, bc, yaw, uppercutProgress, spec.Range * 0.9f);
                        var cloudPos = renderPos + vis.fwd * 0.45f + new Vector3(0f, 0.3f + uppercutProgress * 0.8f, 0f);
                        SpawnBurst(cloudPos, Vector3.Up, 4, new Color(90, 180, 255), 3.5f, 0.7f, 0.07f, 0.35f);
                        SpawnBurst(cloudPos, Vector3.Up, 2, Color.White, 2.2f, 0.5f, 0.05f, 0.25f);
                    }
                    else if (ps.CurrentAttack == AttackKind.StrongCombo) // strong combo spin ribbon
                    {
                        targetHandL = bc + vis.fwd * 0.4f - vis.right * 0.06f;
                        targetHandR = bc + vis.fwd * 0.48f + vis.right * 0.06f;
                        DrawSpinRibbon(dyn, bc, renderYaw, 2.6f, spec.Range * 0.9f);
                        var tipPos = bc + vis.fwd * (spec.Range * 0.85f);
                        SpawnBurst(vis.bd(tipPos), vis.fwd, 2, new Color(140, 215, 255), 1.4f, 0.8f, 0.06f, 0.25f);
                    }
                    else if (ps.CurrentAttack == AttackKind.NormalCombo)
                    {
                        var swingSign = ps.ComboIndex % 2 == 0 ? 1f : -1f;
                        var swingProgress = Math.Min(1f, ps.AttackTime / spec.Active);
                        // These pairs set the vertical shape of each combo step's sweep: step 2
                        // starts high and ends low, step 3 rises, and other steps dip slightly.
                        // swingSign mirrors odd steps the same way comboDir does.
                        var (innerY, outerY) = ps.ComboIndex switch
                        {
                            2 => (0.62f, -0.08f),
                            3 => (-0.06f, 0.45f),
                            _ => (0.32f, 0.02f),
                        };
                        DrawSlashSweep(dyn, bc, yaw, in spec, swingProgress, swingSign, innerY, outerY);
                    }
                    break;
                case AttackPhase.Recovery:
                {
                    // Hands lerp from 0.45 forward back to their neutral side positions. Odd steps
                    // move only the left hand, even steps only the right, while step 3, dashes and
                    // strong combos move both; Aerial, having neither flag, moves the right.
                    var t = Math.Min(1f, ps.AttackTime / spec.Recovery);
                    var neutralHand = bc + new Vector3(0f, -0.12f, 0f);
                    if (leftHandSwing || bothHands)
                    {
                        targetHandL = Vector3.Lerp(bc + vis.fwd * 0.45f, neutralHand - vis.right * 0.42f, t);
                    }
                    if (!leftHandSwing || bothHands)
                    {
                        targetHandR = Vector3.Lerp(bc + vis.fwd * 0.45f, neutralHand + vis.right * 0.42f, t);
                    }
                    break;
                }
            }
        }

        // This update must follow the attack switch so the aerial edge test above reads last
        // frame's phase.
        vis.PrevAttackPhase = ps.AttackPhase;

        // One-shot seed of the smoothed limb positions.
        if (!vis.PoseInit) { vis.SHandL = targetHandL; vis.SHandR = targetHandR; vis.SFootL = targetFootL; vis.SFootR = targetFootR; vis.PoseInit = true; }
        // Damp rate per attack phase: 48 Active, 30 Startup, 22 Recovery and 16 otherwise, with
        // feet 6 higher. The smoothed positions replace the targets, so guns and blades below sit
        // on the smoothed hands.
        float poseK = ps.AttackPhase switch { AttackPhase.Active => 48f, AttackPhase.Startup => 30f, AttackPhase.Recovery => 22f, _ => 16f };
        vis.SHandL = Damp(vis.SHandL, targetHandL, poseK, dt); targetHandL = vis.SHandL;
        vis.SHandR = Damp(vis.SHandR, targetHandR, poseK, dt); targetHandR = vis.SHandR;
        vis.SFootL = Damp(vis.SFootL, targetFootL, poseK + 6f, dt); targetFootL = vis.SFootL;
        vis.SFootR = Damp(vis.SFootR, targetFootR, poseK + 6f, dt); targetFootR = vis.SFootR;

        var handL = vis.bd(targetHandL);
        var handR = vis.bd(targetHandR);
        DrawHand(dyn, handL, renderYaw, skinCol);
        DrawHand(dyn, handR, renderYaw, skinCol);
        DrawFoot(dyn, vis.bd(targetFootL), renderYaw, footCol);
        DrawFoot(dyn, vis.bd(targetFootR), renderYaw, footCol);

        // Ranged weapon visuals drawn at the held weapon-hand pose
        if (isRanged)
        {
            switch (w)
            {
                case WeaponType.Revolver:
                    DrawGun(dyn, targetHandR, muzzle, renderYaw, vis.bd, time); // main hand
                    DrawGun(dyn, targetHandL, muzzle, renderYaw, vis.bd, time); // off-hand
                    break;
                case WeaponType.RifleBurst:
                    DrawHandGun(dyn, targetHandR, muzzle, renderYaw, vis.bd, time);
                    break;
                case WeaponType.Rifle:
                    DrawRevolver(dyn, targetHandR, muzzle, renderYaw, vis.bd, time);
                    break;
                case WeaponType.Shotgun:
                    DrawShotgun(dyn, targetHandR, muzzle, renderYaw, vis.bd, time);
                    break;
                case WeaponType.RailGun:
                    DrawRailGun(dyn, targetHandR, muzzle, renderYaw, vis.bd, time, ps.RailCharge);
                    break;
            }
        }
        else // Melee weapon visuals
        {
            // The blade goes in the left hand only during odd normal combo steps; otherwise it is
            // in the right.
            var bladeHand = ps.AttackPhase != AttackPhase.Idle && ps.CurrentAttack == AttackKind.NormalCombo && ps.ComboIndex % 2 == 1 ? targetHandL : targetHandR;
            bool isAerial = ps.CurrentAttack == AttackKind.Aerial;
            bool bladeDown = isAerial && (ps.AttackPhase == AttackPhase.Startup || ps.AttackPhase == AttackPhase.Active);
            // Blade target: pointing down for the aerial strike and up during Startup. It points
            // along fwd while Active, back-and-down when moving faster than 1.5 outside those
            // phases, and up otherwise.
            var targetBlade = bladeDown ? -Vector3.Up
                : ps.AttackPhase == AttackPhase.Startup ? Vector3.Up
                : ps.AttackPhase == AttackPhase.Active ? vis.fwd
                : horizontalVelocity.Length() > 1.5f ? Vector3.Normalize(-vis.fwd - Vector3.Up * 0.6f) : Vector3.Up;
            float slashK = ps.AttackPhase != AttackPhase.Idle ? 55f : 12f;
            // Seeding a near-zero direction avoids normalizing a zero vector on first use.
            // Renormalizing after Damp keeps the direction unit length; it uses rate 55 during
            // attacks and 12 at rest.
            if (vis.SBladeDir.LengthSquared() < 0.01f) { vis.SBladeDir = targetBlade; }
            vis.SBladeDir = Vector3.Normalize(Damp(vis.SBladeDir, targetBlade, slashK, dt));

            // Guard pose: forward-raised off-hand while the guard is held
            if (ps.GuardActive)
            {
                // This is assigned after the hands were damped and drawn, so the raised guard
                // position feeds the gauntlet and energy shield directly, without smoothing.
                targetHandL = bc + vis.fwd * 0.45f - vis.right * 0.02f + new Vector3(0f, 0.06f, 0f);
            }

            switch (w)
            {
                case WeaponType.Gauntlet:
                    DrawSmallBlade(dyn, bladeHand, vis.SBladeDir, renderYaw, vis.bd, time, 0.75f);
                    DrawGauntlet(dyn, targetHandL, vis.fwd, renderYaw, vis.bd, time);
                    if (ps.GuardActive)
                    {
                        DrawEnergyShield(dyn, targetHandL + vis.fwd * 0.22f, vis.fwd, vis.right, renderYaw, vis.bd, time);
                    }
                    break;
                case WeaponType.Spear:
                    DrawBat(dyn, bladeHand, vis.SBladeDir, renderYaw, vis.bd, time);
                    break;
                case WeaponType.Hammer:
                    DrawDagger(dyn, bladeHand, vis.SBladeDir, renderYaw, vis.bd, time);
                    break;
                default:
                    DrawBlade(dyn, bladeHand, vis.SBladeDir, renderYaw, vis.bd, time);
                    break;
            }

            // spark at the blade tip while the strike is active
            if (ps.AttackPhase == AttackPhase.Active && ps.CurrentAttack != AttackKind.Dash)
            {
                // The tip spark follows targetBlade rather than the smoothed SBladeDir, so it
                // marks where the blade is heading.
                var tip = bladeHand + targetBlade * 0.72f;
                SpawnBurst(vis.bd(tip), targetBlade, 1, new Color(180, 230, 255), 0.6f, 0.4f, 0.05f, 0.18f);
            }
        }
        // Stunned frames jump here, skipping the pose and weapon code.
        skillTint:
        // Invincible: all-black tint over every vertex of this character (skipped during hit flash).
        if (ps.SkillActive && ps.EquippedSkill == SkillType.Invincible && vis.HitFlash <= 0f)
        {
            var blackT = new Color(10, 10, 14);
            // Keeps positions but replaces the colour of every vertex appended since dynStart,
            // including ghosts, face and weapons. Because HitFlash was already decayed this frame,
            // the tint returns as soon as the flash ends.
            for (int bt = dynStart; bt < dyn.Count; bt++) { dyn[bt] = new VertexPositionColor(dyn[bt].Position, blackT); }
        }
        // Cloak: move opaque body verts into the translucent batch with low alpha.
        bool isCloaked = ps.SkillActive && ps.EquippedSkill == SkillType.Cloak;
        if (isCloaked)
        {
            // "Moving" means horizontal speed above √0.6, about 0.77. The local player's own
            // character stays at 0.35 alpha, so it remains visible to them.
            bool moving = (ps.Velocity.X * ps.Velocity.X + ps.Velocity.Z * ps.Velocity.Z) > 0.6f;
            float cloakAlpha = ps.Id == _player.Id ? 0.35f : moving ? 0.2f : 0.05f;
            for (int c = dynStart; c < dyn.Count; c++)
            {
                // Color times a float scales all four channels, so both colour and alpha drop
                // together. The moved vertices are then removed from dyn, so each exists only in
                // _dynAlpha.
                _dynAlpha.Add(new VertexPositionColor(dyn[c].Position, dyn[c].Color * cloakAlpha));
            }
            dyn.RemoveRange(dynStart, dyn.Count - dynStart);
        }
        // The HP bar is appended after the Invincible and Cloak passes, so neither affects it, and
        // it is added only when the character is not cloaked.
        if (!isCloaked) { AddHpBar(dyn, ps, renderPos, camRight, camUp); }
    }
}
