// Stand-in for the game's assembly (namespace FistVR): a plain revolver, cylinder, chambers, rounds, hands
// and speedloaders, with the members the plugin calls, public fields to build them, and the game's own
// behaviour only where the jobs need it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FistVR
{
    public enum FirearmAudioEventType
    {
        MagazineOut
    }

    public enum FireArmRoundType
    {
        a357,
        a38
    }

    public enum FireArmRoundClass
    {
        FMJ,
        JHP
    }

    public class FVRObject
    {
        public GameObject Prefab;

        public GameObject GetGameObject() => Prefab;
    }

    public static class IM
    {
        public static readonly Dictionary<string, FVRObject> OD = new Dictionary<string, FVRObject>();
    }

    public class FVRPlayerBody
    {
        public int IFF;

        public int GetPlayerIFF() => IFF;
    }

    public static class GM
    {
        public static FVRPlayerBody CurrentPlayerBody = new FVRPlayerBody();
    }

    public class HandInput
    {
        public Vector3 VelLinearWorld;
        public Vector3 Pos;
        public bool IsGrabbing;
    }

    public class FVRViveHand : MonoBehaviour
    {
        public HandInput Input = new HandInput();
        public FVRViveHand OtherHand;
        public FVRInteractiveObject CurrentInteractable;

        public void ForceSetInteractable(FVRInteractiveObject interactable)
        {
            CurrentInteractable = interactable;
        }
    }

    public class FVRInteractiveObject : MonoBehaviour
    {
        public FVRViveHand m_hand;

        public void BeginInteraction(FVRViveHand hand)
        {
            m_hand = hand;
        }
    }

    public class FVRFireArmRound : FVRInteractiveObject
    {
        public bool IsSpent;
        public FireArmRoundType RoundType;
        public FireArmRoundClass RoundClass;
        public FVRObject ObjectWrapper;
        public int MaxPalmedAmount = 5;
        public int IFF;
        public List<FireArmRoundClass> ProxyRounds = new List<FireArmRoundClass>();

        public void SetIFF(int iff)
        {
            IFF = iff;
        }

        public void AddProxy(FireArmRoundClass roundClass, FVRObject objectWrapper)
        {
            ProxyRounds.Add(roundClass);
        }

        public void UpdateProxyDisplay()
        {
        }
    }

    public class FVRFireArmChamber : MonoBehaviour
    {
        public FVRFireArmRound m_round;

        public bool IsFull => m_round != null;

        public bool IsSpent => IsFull && m_round.IsSpent;

        public void SetRound(FVRFireArmRound round, bool animate)
        {
            m_round = round;
        }

        public FVRFireArmRound EjectRound(Vector3 position, Vector3 velocity, Vector3 angularVelocity, bool spawnOut)
        {
            FVRFireArmRound round = m_round;
            round.transform.position = position;
            (round.GetComponent<Rigidbody>() ?? round.gameObject.AddComponent<Rigidbody>()).velocity = velocity;
            m_round = null;
            return round;
        }
    }

    public class SpeedloaderChamber
    {
        public bool IsLoaded;
        public bool IsSpent;

        public void UpdateViz()
        {
        }
    }

    public class Speedloader : MonoBehaviour
    {
        public List<SpeedloaderChamber> Chambers = new List<SpeedloaderChamber>();

        // A new speedloader gets chambers of its own.
        protected internal override Component CloneTo(GameObject owner)
        {
            Speedloader copy = (Speedloader)base.CloneTo(owner);
            copy.Chambers = Chambers.ConvertAll(c => new SpeedloaderChamber { IsLoaded = c.IsLoaded, IsSpent = c.IsSpent });
            return copy;
        }
    }

    public class FVRFireArmMagazine : MonoBehaviour
    {
    }

    public class RevolverCylinder : MonoBehaviour
    {
        public float CartridgeLength = 0.04f;
        // The IM.OD key of the speedloader loaded into the cylinder, or null.
        public string LoadedSpeedLoaderID;

        public bool HasSpeedLoadedIn => LoadedSpeedLoaderID != null;

        public string Eject()
        {
            string id = LoadedSpeedLoaderID;
            LoadedSpeedLoaderID = null;
            return id;
        }
    }

    public class Revolver : FVRInteractiveObject
    {
        public RevolverCylinder Cylinder;
        public FVRFireArmChamber[] Chambers;
        public Transform CylinderArm;
        public bool IsCylinderArmZ, IsCylinderArmY;
        public bool AngInvert;
        public bool UsesSpeedLoadedEjection;
        public FVRFireArmMagazine Magazine;
        // The audio events played, so a run can tell a silent cylinder.
        public List<FirearmAudioEventType> AudioEvents = new List<FirearmAudioEventType>();

        public void PlayAudioEvent(FirearmAudioEventType eventType)
        {
            AudioEvents.Add(eventType);
        }

        // A jerk of the hand toward the cylinder's open end ejects the chambers.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateCylinderRelease()
        {
            float velForward = transform.InverseTransformDirection(m_hand.Input.VelLinearWorld).z;
            if (AngInvert)
            {
                velForward = -velForward;
            }
            if (velForward < -2f)
            {
                EjectChambers();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EjectChambers()
        {
            foreach (FVRFireArmChamber chamber in Chambers)
            {
                if (chamber.IsFull)
                {
                    Vector3 back = AngInvert ? chamber.transform.forward : -chamber.transform.forward;
                    chamber.EjectRound(chamber.transform.position + back * Cylinder.CartridgeLength, back, Random.onUnitSphere, true);
                }
            }
            Cylinder.Eject();
            PlayAudioEvent(FirearmAudioEventType.MagazineOut);
        }
    }
}
