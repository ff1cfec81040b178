// Stand-in for Lethal Company's player and HUD (PlayerControllerB, HUDManager, InteractTrigger): written for this mod's stand-in host, not the game's code.
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public Camera gameplayCamera;
        public AudioSource currentVoiceChatAudioSource;
        // The right hand's item holder; the body's bones are under thisPlayerBody.
        public Transform thisPlayerBody;
        public Transform localItemHolder;
        public Transform serverItemHolder;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObject;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isHoldingObject;
        public bool isHoldingInteract;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public float fallValue;
        public float fallValueUncapped;
        public bool takingFallDamage;
        public bool isFallingFromJump;
        public Vector3 externalForces;
        public float grabDistance = 3f;

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
        }

        // E near items: the nearest loose one within reach of the eyes is picked up.
        public GrabbableObject BeginGrabObject()
        {
            // The item is chosen by its distance from the camera within grabDistance, whichever
            // way the player faces; the game's BeginGrabObject instead casts a ray along the
            // camera's view and grabs what it hits.
            GrabbableObject nearest = null;
            float best = grabDistance;
            foreach (GrabbableObject g in FindObjectsOfType<GrabbableObject>())
            {
                float d = Vector3.Distance(g.transform.position, gameplayCamera.transform.position);
                if (g.grabbable && !g.isHeld && !g.isHeldByEnemy && !g.deactivated && d <= best)
                {
                    nearest = g;
                    best = d;
                }
            }
            if (nearest != null)
            {
                HUDManager.Instance.ShowCursorTip(nearest.customGrabTooltip ?? "Grab " + nearest.itemProperties.itemName + " : [E]");
                GrabObject(nearest);
            }
            return nearest;
        }

        // Into the current slot when it is free, else the first free one; what was held is pocketed.
        public bool GrabObject(GrabbableObject item)
        {
            int slot = ItemSlots[currentItemSlot] == null ? currentItemSlot : Array.IndexOf(ItemSlots, null);
            if (slot < 0) return false;
            if (currentlyHeldObjectServer != null)
            {
                currentlyHeldObjectServer.isPocketed = true;
                currentlyHeldObjectServer.EnableItemMeshes(false);
            }
            ItemSlots[slot] = item;
            currentItemSlot = slot;
            item.playerHeldBy = this;
            item.isHeld = true;
            item.isPocketed = false;
            item.hasHitGround = false;
            item.parentObject = localItemHolder;
            item.transform.SetParent(null, true);
            item.EnablePhysics(false);
            item.EnableItemMeshes(true);
            if (item.NetworkObject != null && item.NetworkObject.IsSpawned) item.NetworkObject.ChangeOwnership(OwnerClientId);
            currentlyHeldObject = currentlyHeldObjectServer = item;
            isHoldingObject = true;
            if (this == StartOfRound.Instance.localPlayerController) item.SetControlTipsForItem();
            return true;
        }

        // Dropped in front of the feet; it falls to the floor and takes the place flags of where it lies.
        public void DiscardHeldObject()
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null) return;
            ItemSlots[currentItemSlot] = null;
            item.playerHeldBy = null;
            item.isHeld = item.isPocketed = false;
            item.parentObject = null;
            item.transform.position = transform.position + transform.forward * 0.5f + Vector3.up;
            item.fallTime = 0f;
            item.isInShipRoom = isInHangarShipRoom;
            item.isInElevator = isInElevator;
            item.isInFactory = isInsideFactory;
            if (isInElevator) item.transform.SetParent(StartOfRound.Instance.elevatorTransform, true);
            item.EnablePhysics(true);
            item.EnableItemMeshes(true);
            currentlyHeldObject = currentlyHeldObjectServer = null;
            isHoldingObject = false;
            if (this == StartOfRound.Instance.localPlayerController) HUDManager.Instance.ClearControlTips();
        }

        // E on what the eyes point at: its InteractTrigger, when the collider hit carries one.
        public void Interact()
        {
            Transform eyes = gameplayCamera.transform;
            if (!Physics.Raycast(new Ray(eyes.position, eyes.forward), out RaycastHit hit, grabDistance, -1, QueryTriggerInteraction.Ignore)) return;
            InteractTrigger trigger = hit.collider.GetComponent<InteractTrigger>();
            if (trigger != null) trigger.Interact(this);
        }
    }
}

[Serializable]
public class InteractEvent : UnityEvent<GameNetcodeStuff.PlayerControllerB>
{
}

public class InteractTrigger : MonoBehaviour
{
    public string hoverTip;
    public bool interactable = true;
    public bool oneHandedItemAllowed = true;
    public bool twoHandedItemAllowed;
    public bool holdInteraction;
    public float timeToHold;
    public InteractEvent onInteract = new InteractEvent();

    public void Interact(GameNetcodeStuff.PlayerControllerB player)
    {
        if (!interactable) return;
        HUDManager.Instance.ShowCursorTip(hoverTip);
        onInteract.Invoke(player);
    }
}

// The HUD: tips, control tips and the cursor tip are printed as they would show.
public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public string[] controlTips = new string[0];

    public void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// The tip is printed on every call because useSave and prefsKey are ignored here; in the game,
    /// useSave makes a tip stored under that key show only once.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        Console.WriteLine((isWarning ? "[Warning tip] " : "[Tip] ") + headerText + ": " + bodyText.Replace("\n", " / "));
    }

    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        controlTips = allLines ?? new string[0];
        Console.WriteLine("[Control tips] " + string.Join(" | ", controlTips));
    }

    public void ClearControlTips()
    {
        controlTips = new string[0];
        Console.WriteLine("[Control tips] -");
    }

    public void ShowCursorTip(string text)
    {
        Console.WriteLine("[Cursor tip] " + text.Replace("\n", " / "));
    }
}
