/*
 * Changes how the game's revolvers eject cartridges by hooking two Revolver methods. The
 * constructor binds the config entries, attaches the hooks and starts a coroutine that checks the
 * two optional settings once a second, attaching or detaching their hooks. The EjectChambers hook
 * takes over ejection for revolvers without a magazine and treats fired and unfired rounds
 * differently: a backward jerk pulls unfired rounds out and fired ones only by chance, while the
 * ejector rod pushes out everything but may fail on fired rounds. The optional
 * UpdateCylinderRelease hooks add gravity ejection and change the jerk force threshold. Two flags
 * record which optional hooks are attached, so that the poller and Unhook act on the real hook
 * state rather than only on the config.
 */
using BepInEx;
using BepInEx.Configuration;
using FistVR;
using MonoMod.Cil;
using System;
using System.Collections;
using UnityEngine;

namespace Sellelia
{
    [BepInPlugin("h3vr.sellelia.sticky_cylinder_cartridges", "StickyCylinderCartridges Script", "1.0.1")]
    public class StickyCylinderCartridges : BaseUnityPlugin
    {
        /// <summary>
        /// When false, fired and unfired rounds take the same path in both ejection methods.
        /// </summary>
        private ConfigEntry<bool> tweaksEnabled;
        /// <summary>
        /// Both are probabilities in 0..1, compared with Random.Range(0f, 1f) once per cartridge.
        /// </summary>
        private ConfigEntry<float> jerkOutChance, rodFailChance;
        private ConfigEntry<bool> easierJerkOut;
        private ConfigEntry<bool> gravityEjection;
        private ConfigEntry<float> gravityEjectionAngle;
        private ConfigEntry<float> jerkOutForceRequired;
        /// <summary>
        /// True while the matching optional hook is attached. Hook sets them and OptionsUpdater
        /// keeps them in step with the config.
        /// </summary>
        private bool isEasierJerkOutEnabled = false, isGravityEjectionEnabled = false;

        private StickyCylinderCartridges()
        {
            // Entries are bound before Hook runs, because Hook and every hook handler read their
            // values.
            tweaksEnabled = Config.Bind("StickyCylinderCartridges", 
                                        "Differentiation between Fired/Unfired", 
                                        true);

            // With the default 0, fired rounds never come out on a jerk while differentiation is
            // on.
            jerkOutChance = Config.Bind("StickyCylinderCartridges",
                                        "Jerk Out Chance",
                                        0f,
                                        new ConfigDescription("Chance for the vanilla wiggle eject to happen per cartridge per jerking motion.",
                                                              new AcceptableValueRange<float>(0f, 1f)));
            // With the default 0, the rod ejects fired rounds every time.
            rodFailChance = Config.Bind("StickyCylinderCartridges", 
                                        "Ejection Rod Failure Chance",
                                        0f,
                                        new ConfigDescription("Chance for the ejector rod to fail ejecting a cartridge.",
                                                              new AcceptableValueRange<float>(0f, 1f)));
            gravityEjection = Config.Bind("StickyCylinderCartridges",
                                        "Enable Gravity Ejection",
                                        true, "Enables Gravity based Ejection.");
            // Measured in degrees between the gun's forward axis and world up, with no range
            // limit.
            gravityEjectionAngle = Config.Bind("StickyCylinderCartridges",
                                        "Gravity Ejection Angle",
                                        25f, "Angle at which cartridges get ejected due to gravity.");

            easierJerkOut = Config.Bind("StickyCylinderCartridges",
                                        "Enable Easier Jerk Out",
                                        false, "Activates the Easier Jerk force setting as an accessibility option.");
            // Entered as a positive number and negated wherever it is used, so the default 2
            // matches the game's own -2 threshold.
            jerkOutForceRequired = Config.Bind("StickyCylinderCartridges",
                                        "Required Jerk Out Force",
                                        2f, "Force required to jerk out a cartridge when Easier Jerk out is enabled.");
            Hook();

            // Config changes made at runtime take effect through this poller, which may run up to
            // a second after the change.
            StartCoroutine(OptionsUpdater());

            Logger.LogDebug("StickyCylinderCartridges loaded with settings: \n    " +
                "Differentiation between Fired/Unfired: " + tweaksEnabled.Value.ToString() + "\n    " +

                "Jerk Out Chance: " + (jerkOutChance.Value * 100f).ToString() + "%\n    " +
                "Ejection Rod Failure Chance: " + (rodFailChance.Value * 100f).ToString() + "%\n    " +
                
                "Gravity Based Ejection: " + gravityEjection.Value.ToString());
        }

        void OnDestroy()
        {
            Unhook();
        }

        /// <summary>
        /// Each optional hook is removed if either its config value or its flag says it may be
        /// attached. The flag covers a setting that was switched off before the poller detached its
        /// hook.
        /// </summary>
        void Unhook()
        {
            // Unhook gravity based ejection
            if (gravityEjection.Value || isGravityEjectionEnabled)
            {
                On.FistVR.Revolver.UpdateCylinderRelease -= Revolver_UpdateCylinderRelease_On;
            }
            // Unhook easy jerk out option
            if (easierJerkOut.Value || isEasierJerkOutEnabled)
            {
                IL.FistVR.Revolver.UpdateCylinderRelease -= Revolver_UpdateCylinderRelease_IL;
            }

            // Unhook jerking out rounds
            On.FistVR.Revolver.EjectChambers -= Revolver_EjectChambers;
        }
        void Hook()
        {
            // Hook gravity based ejection
            if (gravityEjection.Value)
            {
                On.FistVR.Revolver.UpdateCylinderRelease += Revolver_UpdateCylinderRelease_On;
                isGravityEjectionEnabled = true;
            }
            // Hook Easier Jerk Out
            if (easierJerkOut.Value)
            {
                IL.FistVR.Revolver.UpdateCylinderRelease += Revolver_UpdateCylinderRelease_IL;
                isEasierJerkOutEnabled = true;
            }

            // Alter Jerk Out Chance and handling of fired rounds.
            On.FistVR.Revolver.EjectChambers += Revolver_EjectChambers;
        }

        /// <summary>
        /// Runs the original first, so gravity ejection works on the state that method has just
        /// updated. Both arm flags being false means the cylinder is open, and the arm must also be
        /// rotated past 75 degrees about its local z axis. Vector3.Angle of the two negated vectors
        /// equals the angle between forward and up, so the muzzle must point up. Example with the
        /// default 25: a muzzle 20 degrees off vertical ejects and one 30 degrees off does not.
        /// </summary>
        private void Revolver_UpdateCylinderRelease_On(On.FistVR.Revolver.orig_UpdateCylinderRelease orig, Revolver self)
        {
            orig.Invoke(self);
            // Adds a requirement that the cylinder should still be open. Then does gravity ejection.
            if (!self.IsCylinderArmZ && !self.IsCylinderArmY &&
                Mathf.Abs(self.CylinderArm.localEulerAngles.z) > 75f &&
                Vector3.Angle(-Vector3.up, -self.transform.forward) < gravityEjectionAngle.Value)
            {
                GravityEjection(self);
            }
        }

        // Patches the required jerk out force to the configured value.
        private void Revolver_UpdateCylinderRelease_IL(ILContext il)
        {
            // The cursor moves to the first float constant -2 in the method body and replaces it
            // with the negated configured force. Example: a setting of 1.5 makes the constant
            // -1.5, so a gentler backward jerk is enough. The operand is fixed when the patch is
            // applied, so a later change to the force only reaches this method after the hook is
            // attached again.
            ILCursor c = new ILCursor(il);
            c.GotoNext(MoveType.Before, i => i.MatchLdcR4(-2f));
            c.Next.Operand = -jerkOutForceRequired.Value;
        }

        /// <summary>
        /// Ejection has three outcomes: the speedloader comes out as a whole, rounds are jerked
        /// out, or the rod pushes rounds out.
        /// </summary>
        private void Revolver_EjectChambers(On.FistVR.Revolver.orig_EjectChambers orig, Revolver self)
        {
            // Revolvers with a magazine keep the game's own ejection; for all others this hook
            // replaces ejection completely.
            if (self.Magazine != null)
            {
                orig(self);
                return;
            }
            // If true, then the jerk out conditions are satisfied.
            bool doJerkOut = false;
            // Velocity Z axis in forward direction.
            float velForward = self.transform.InverseTransformDirection(self.m_hand.Input.VelLinearWorld).z;
            // Flipping the sign for AngInvert revolvers keeps a negative value meaning a backward
            // jerk whichever way the cylinder faces.
            if (self.AngInvert)
            {
                velForward = -velForward;
            }
            // The threshold is the one the patched UpdateCylinderRelease uses: the configured force
            // while the easier jerk out hook is attached, else the vanilla -2.
            if(velForward < (isEasierJerkOutEnabled ? -jerkOutForceRequired.Value : -2f))
            {
                doJerkOut = true;
            }
            
            // Was a cartridge out? This is for launching speedloaders.
            bool ejected = false;

            // If revolver has and uses a speedloader.
            if (self.UsesSpeedLoadedEjection && self.Cylinder.HasSpeedLoadedIn)
            {
                // Check if any chamber has a round first
                for (int i = 0; i < self.Chambers.Length; i++)
                {
                    // Any single full chamber is enough. If every chamber is empty, neither branch
                    // below runs and the speedloader stays in the cylinder.
                    if (self.Chambers[i].IsFull)
                    {
                        ejected = true;
                    }
                }
                // If at least one has a round, eject the speedloader
                if(ejected)
                {
                    // Cylinder.Eject returns the id of the loaded speedloader, which is then
                    // looked up in IM.OD to spawn a loose copy 1.6 cartridge lengths behind the
                    // cylinder.
                    string loadedSpeedLoader = self.Cylinder.Eject();
                    GameObject speedloaderObject = Instantiate(IM.OD[loadedSpeedLoader].GetGameObject(),
                                                               self.Cylinder.transform.position - self.Cylinder.transform.forward * self.Cylinder.CartridgeLength * 1.6f,
                                                               self.Cylinder.transform.rotation);
                    self.PlayAudioEvent(FirearmAudioEventType.MagazineOut);
                    // Given a push of 0.5 backward along the cylinder axis.
                    speedloaderObject.GetComponent<Rigidbody>().velocity = -self.Cylinder.transform.forward * 0.5f;
                    Speedloader speedloader = speedloaderObject.GetComponent<Speedloader>();
                    // Chamber states are copied by index, so the spawned speedloader needs at
                    // least as many chambers as the cylinder. Each cylinder chamber is then
                    // emptied so the rounds now exist only in the speedloader.
                    for (int i = 0; i < self.Chambers.Length; i++)
                    {
                        speedloader.Chambers[i].IsLoaded = self.Chambers[i].IsFull;
                        speedloader.Chambers[i].IsSpent = self.Chambers[i].IsSpent;
                        speedloader.Chambers[i].UpdateViz();
                        self.Chambers[i].SetRound(null, false);
                    }
                    // Returns early so the cylinder's Eject and the sound at the end of the
                    // loose-round path are not repeated.
                    return;
                }
            }
            else
            {
                for (int i = 0; i < self.Chambers.Length; i++)
                {
                    if (doJerkOut)
                    {
                        // Unfired rounds always slide out. Fired rounds too if differentiation is disabled.
                        if (self.Chambers[i].IsFull && (!self.Chambers[i].IsSpent || !tweaksEnabled.Value))
                        {
                            ejected = true;
                            // Each round is placed one cartridge length out of its chamber, along
                            // +forward for AngInvert revolvers and -forward otherwise, with a
                            // random spin.
                            if (self.AngInvert)
                            {
                                self.Chambers[i].EjectRound(self.Chambers[i].transform.position + self.Chambers[i].transform.forward * self.Cylinder.CartridgeLength, self.Chambers[i].transform.forward, UnityEngine.Random.onUnitSphere, true);
                            }
                            else
                            {
                                self.Chambers[i].EjectRound(self.Chambers[i].transform.position + -self.Chambers[i].transform.forward * self.Cylinder.CartridgeLength, -self.Chambers[i].transform.forward, UnityEngine.Random.onUnitSphere, true);
                            }
                        }

                        // Fired rounds stick, roll to jerk them out.
                        else if(self.Chambers[i].IsFull && (self.Chambers[i].IsSpent || !tweaksEnabled.Value) && UnityEngine.Random.Range(0f,1f) < jerkOutChance.Value)
                        {
                            ejected = true;
                            if (self.AngInvert)
                            {
                                self.Chambers[i].EjectRound(self.Chambers[i].transform.position + self.Chambers[i].transform.forward * self.Cylinder.CartridgeLength, self.Chambers[i].transform.forward, UnityEngine.Random.onUnitSphere, true);
                            }
                            else
                            {
                                self.Chambers[i].EjectRound(self.Chambers[i].transform.position + -self.Chambers[i].transform.forward * self.Cylinder.CartridgeLength, -self.Chambers[i].transform.forward, UnityEngine.Random.onUnitSphere, true);
                            }
                        }
                    }
                    else
                    {
                        // Fired rounds (or all rounds if differentiation is disabled) are pushed out by the ejector rod.
                        if (self.Chambers[i].IsFull && (self.Chambers[i].IsSpent || !tweaksEnabled.Value))
                        {   // If rod fails... Do not eject.
                            // A roll below 1 - failChance lets the rod push the round out.
                            // Example: with a failure chance of 0.25, a roll of 0.8 is not below
                            // 0.75, so that round stays in its chamber.
                            if (!(UnityEngine.Random.Range(0f, 1f) < 1f - rodFailChance.Value))
                            {
                                continue;
                            }
                            else
                            {
                                ejected = true;
                                if (self.AngInvert)
                                {
                                    self.Chambers[i].EjectRound(self.Chambers[i].transform.position + self.Chambers[i].transform.forward * self.Cylinder.CartridgeLength, self.Chambers[i].transform.forward, UnityEngine.Random.onUnitSphere, true);
                                }
                                else
                                {
                                    self.Chambers[i].EjectRound(self.Chambers[i].transform.position + -self.Chambers[i].transform.forward * self.Cylinder.CartridgeLength, -self.Chambers[i].transform.forward, UnityEngine.Random.onUnitSphere, true);
                                }
                            }
                        }

                        // Unfired rounds always eject.
                        else if (self.Chambers[i].IsFull && (!self.Chambers[i].IsSpent || !tweaksEnabled.Value))
                        {
                            ejected = true;
                            if (self.AngInvert)
                            {
                                self.Chambers[i].EjectRound(self.Chambers[i].transform.position + self.Chambers[i].transform.forward * self.Cylinder.CartridgeLength, self.Chambers[i].transform.forward, UnityEngine.Random.onUnitSphere, true);
                            }
                            else
                            {
                                self.Chambers[i].EjectRound(self.Chambers[i].transform.position + -self.Chambers[i].transform.forward * self.Cylinder.CartridgeLength, -self.Chambers[i].transform.forward, UnityEngine.Random.onUnitSphere, true);
                            }
                        }
                    }
                }

                // Cylinder.Eject and the sound happen only when at least one loose round left the
                // cylinder. A rod failure on every round leaves the cylinder silent.
                if (ejected)
                {
                    self.Cylinder.Eject();
                    self.PlayAudioEvent(FirearmAudioEventType.MagazineOut);
                }
            }
        }

        // Allows for ejected rounds to go directly to the hand if the other hand is close.
        void CheckOtherHandGrab(Revolver revolver, FVRFireArmRound round)
        {
            // Only live rounds can be caught. Spent ones just fall.
            if(round.IsSpent)
            {
                return;
            }
            FVRViveHand hand = revolver.m_hand;
            // An empty other hand that is grabbing within 0.15 units of the ejected round takes it
            // directly. The round is first given the player's IFF.
            if (hand.OtherHand.CurrentInteractable == null && hand.OtherHand.Input.IsGrabbing && Vector3.Distance(round.transform.position, hand.OtherHand.Input.Pos) < 0.15f)
            {
                round.SetIFF(GM.CurrentPlayerBody.GetPlayerIFF());
                hand.OtherHand.ForceSetInteractable(round);
                round.BeginInteraction(hand.OtherHand);
            }
            else if (hand.OtherHand.CurrentInteractable is FVRFireArmRound heldRound && heldRound.RoundType == round.RoundType && heldRound.ProxyRounds.Count < heldRound.MaxPalmedAmount && Vector3.Distance(hand.Input.Pos, hand.OtherHand.Input.Pos) < 0.15f)
            {
                heldRound.AddProxy(round.RoundClass, round.ObjectWrapper);
                heldRound.UpdateProxyDisplay();
                Destroy(round.gameObject);
            }
        }

        // Essentially copied from EjectChambers with the condition checking in UpdateCylinderRelease
        void GravityEjection(Revolver self)
        {
            // Follows EjectChambers but with no jerk, rod or chance. Only unfired rounds fall, or
            // all rounds when differentiation is off, so fired rounds stay in the cylinder while
            // it is tipped up.
            bool atLeastOneRound = false;

            // If revolver has and uses a speedloader.
            if (self.UsesSpeedLoadedEjection && self.Cylinder.HasSpeedLoadedIn)
            {
                // Check if any chamber has a round first
                for (int i = 0; i < self.Chambers.Length; i++)
                {
                    if (self.Chambers[i].IsFull)
                    {
                        atLeastOneRound = true;
                    }
                }
                // If at least one has a round, eject the speedloader
                if (atLeastOneRound)
                {
                    string loadedSpeedLoader = self.Cylinder.Eject();
                    GameObject speedloaderObject = Instantiate(IM.OD[loadedSpeedLoader].GetGameObject(),
                                                               self.Cylinder.transform.position - self.Cylinder.transform.forward * self.Cylinder.CartridgeLength * 1.6f,
                                                               self.Cylinder.transform.rotation);
                    self.PlayAudioEvent(FirearmAudioEventType.MagazineOut);
                    // A push of 0.01 instead of 0.5, so the speedloader mostly drops under
                    // gravity.
                    speedloaderObject.GetComponent<Rigidbody>().velocity = -self.Cylinder.transform.forward * 0.01f;
                    Speedloader speedloader = speedloaderObject.GetComponent<Speedloader>();
                    for (int i = 0; i < self.Chambers.Length; i++)
                    {
                        speedloader.Chambers[i].IsLoaded = self.Chambers[i].IsFull;
                        speedloader.Chambers[i].IsSpent = self.Chambers[i].IsSpent;
                        speedloader.Chambers[i].UpdateViz();
                        self.Chambers[i].SetRound(null, false);
                    }
                    return;
                }
            }
            else
            {
                for (int i = 0; i < self.Chambers.Length; i++)
                {
                    // Unfired rounds fall out. Fired rounds only do so if differentiation is disabled.
                    if (self.Chambers[i].IsFull && (!self.Chambers[i].IsSpent || !tweaksEnabled.Value))
                    {
                        atLeastOneRound = true;
                        if (self.AngInvert)
                        {
                            // EjectRound returns the spawned round, which is handed to
                            // CheckOtherHandGrab. Velocity and spin are scaled by 0.01 so rounds
                            // slide out slowly enough to catch.
                            CheckOtherHandGrab(self, self.Chambers[i].EjectRound(self.Chambers[i].transform.position + self.Chambers[i].transform.forward * self.Cylinder.CartridgeLength, self.Chambers[i].transform.forward * 0.01f, UnityEngine.Random.onUnitSphere * 0.01f, true));
                        }
                        else
                        {
                            CheckOtherHandGrab(self, self.Chambers[i].EjectRound(self.Chambers[i].transform.position + -self.Chambers[i].transform.forward * self.Cylinder.CartridgeLength, -self.Chambers[i].transform.forward * 0.01f, UnityEngine.Random.onUnitSphere * 0.01f, true));
                        }
                    }
                }

                // Because UpdateCylinderRelease keeps calling this method, this guard stops Eject
                // and the sound from repeating once only fired rounds or no rounds remain.
                if (atLeastOneRound)
                {
                    self.Cylinder.Eject();
                    self.PlayAudioEvent(FirearmAudioEventType.MagazineOut);
                }
            }
        }

        /// <summary>
        /// Runs forever on the plugin's object. Each pass compares the config value of each
        /// optional hook with its flag and attaches or detaches the hook only on a mismatch, so a
        /// hook is never attached twice.
        /// </summary>
        private IEnumerator OptionsUpdater()
        {
            while(true)
            {
                // Gravity ejection setting changed, update the hook.
                if(gravityEjection.Value != isGravityEjectionEnabled)
                {
                    if(gravityEjection.Value)
                    {
                        On.FistVR.Revolver.UpdateCylinderRelease += Revolver_UpdateCylinderRelease_On;
                    }
                    else
                    {
                        On.FistVR.Revolver.UpdateCylinderRelease -= Revolver_UpdateCylinderRelease_On;
                    }

                    // The flag is updated after the hook change so it keeps describing the real
                    // hook state for Unhook and for the next pass.
                    isGravityEjectionEnabled = gravityEjection.Value;
                }
                // Easier jerk out setting changed, update the hook.
                if(easierJerkOut.Value != isEasierJerkOutEnabled)
                {
                    if (easierJerkOut.Value)
                    {
                        IL.FistVR.Revolver.UpdateCylinderRelease += Revolver_UpdateCylinderRelease_IL;
                    }
                    else
                    {
                        IL.FistVR.Revolver.UpdateCylinderRelease -= Revolver_UpdateCylinderRelease_IL;
                    }
                    
                    isEasierJerkOutEnabled = easierJerkOut.Value;
                }


                // One-second interval between checks.
                yield return new WaitForSeconds(1f);
            }
        }
    }
}
