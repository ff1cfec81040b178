// Stand-in for Lethal Company's items (GrabbableObject, Item, Battery, ScanNodeProperties, ItemCharger, ItemDropship): written for this mod's stand-in host, not the game's code.
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public bool canBeGrabbedBeforeGameStart;
    public float weight = 1f;
    public bool itemSpawnsOnGround = true;
    public bool isScrap;
    public int creditsWorth;
    public int highestSalePercentage;
    public int minValue;
    public int maxValue;
    public bool requiresBattery;
    public float batteryUsage;
    public bool holdButtonUse;
    public Sprite itemIcon;
    public string grabAnim;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public Vector3 restingRotation;
    public float verticalOffset;
    public bool allowDroppingAheadOfPlayer;
    public bool saveItemVariable;
    public string[] toolTips = new string[0];
}

[Serializable]
public class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float newEnergy)
    {
        empty = isEmpty;
        charge = newEnergy;
    }
}

public class ScanNodeProperties : MonoBehaviour
{
    public int maxRange;
    public int minRange;
    public bool requiresLineOfSight;
    public string headerText;
    public string subText;
    public int nodeType;
    public int creatureScanID;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public MeshRenderer mainObjectRenderer;
    public Rigidbody propBody;
    public Collider[] propColliders = new Collider[0];
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public bool isHeld;
    public bool isPocketed;
    public bool isHeldByEnemy;
    public bool deactivated;
    public bool isInShipRoom;
    public bool isInElevator;
    public bool isInFactory;
    public Battery insertedBattery;
    public string customGrabTooltip;
    public float useCooldown;
    public float currentUseCooldown;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public bool hasHitGround;
    public float fallTime;
    public bool reachedFloorTarget;

    /// <summary>
    /// This Start is empty, so propColliders stays as assigned (empty by default) and EnablePhysics
    /// then toggles nothing; the game's Start collects the item's child colliders itself.
    /// </summary>
    public virtual void Start()
    {
    }

    // A loose item falls straight down to the floor under it.
    public virtual void Update()
    {
        if (currentUseCooldown > 0f) currentUseCooldown -= Time.deltaTime;
        if (isHeld || isPocketed || isHeldByEnemy || hasHitGround) return;
        if (fallTime <= 0f)
        {
            startFallingPosition = transform.position;
            targetFloorPosition = startFallingPosition;
            if (Physics.Raycast(startFallingPosition + Vector3.up * 0.1f, Vector3.down, out RaycastHit floor, 80f, 2305, QueryTriggerInteraction.Ignore))
            {
                targetFloorPosition = floor.point + Vector3.up * itemProperties.verticalOffset;
            }
        }
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 4f);
        transform.position = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        hasHitGround = reachedFloorTarget = fallTime >= 1f;
    }

    // Held or pocketed, the item stays at its holder's hand.
    public virtual void LateUpdate()
    {
        if (parentObject != null && (isHeld || isPocketed))
        {
            transform.SetPositionAndRotation(parentObject.TransformPoint(itemProperties.positionOffset), parentObject.rotation * Quaternion.Euler(itemProperties.rotationOffset));
        }
    }

    // Left mouse on the held item: nothing while cooling down or with a flat battery.
    public void UseItemOnClient(bool buttonDown = true)
    {
        if (currentUseCooldown > 0f || (itemProperties.requiresBattery && (insertedBattery == null || insertedBattery.empty))) return;
        currentUseCooldown = useCooldown;
        ItemActivate(true, buttonDown);
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true)
    {
    }

    public void EnablePhysics(bool enable)
    {
        foreach (Collider c in propColliders)
        {
            if (c != null) c.enabled = enable;
        }
    }

    public virtual void EnableItemMeshes(bool enable)
    {
        foreach (MeshRenderer r in GetComponentsInChildren<MeshRenderer>())
        {
            r.enabled = enable;
        }
    }

    public virtual void SetControlTipsForItem()
    {
        HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, true, itemProperties);
    }

    public virtual int GetItemDataToSave()
    {
        return 0;
    }

    public virtual void LoadItemSaveData(int saveData)
    {
    }
}

// The ship's charging station: interacting with it fills the held battery item.
public class ItemCharger : MonoBehaviour
{
    public void Start()
    {
        GetComponent<InteractTrigger>().onInteract.AddListener(player => ChargeItem());
    }

    public void ChargeItem()
    {
        GrabbableObject held = StartOfRound.Instance.localPlayerController.currentlyHeldObjectServer;
        if (held == null || !held.itemProperties.requiresBattery) return;
        // The battery fills at once in this stub; the game plays the charger's animation and fills
        // the battery after a short delay.
        held.insertedBattery = new Battery(false, 1f);
        Console.WriteLine("[Charger] Charged the " + held.itemProperties.itemName + ".");
    }
}

public class ItemDropship : NetworkBehaviour
{
    public bool shipLanded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LandShipOnServer()
    {
        // In this stub the method only raises the flag and logs; the game's version also starts
        // the landing and the delivery of ordered items.
        shipLanded = true;
        Console.WriteLine("[Dropship] Landed at " + transform.position + ".");
    }
}
