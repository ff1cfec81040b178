// Stand-in for Lethal Company's round and save (StartOfRound, UnlockableItem, UnlockablesList, AllItemsList, GameNetworkManager): written for this mod's stand-in host, not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

[Serializable]
public class UnlockableItem
{
    public string unlockableName;
    public GameObject prefabObject;
    public int unlockableType;
    public bool alwaysInStock;
    public bool IsPlaceable;
    public bool spawnPrefab;
    public int maxNumber = 1;
    public bool hasBeenUnlockedByPlayer;
    public bool alreadyUnlocked;
    public bool hasBeenMoved;
    public Vector3 placedPosition;
    public Vector3 placedRotation;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public Transform elevatorTransform;
    public Transform middleOfShipNode;
    public Collider shipInnerRoomBounds;
    public UnlockablesList unlockablesList;
    public AllItemsList allItemsList;
    public Dictionary<int, GameObject> SpawnedShipUnlockables = new Dictionary<int, GameObject>();
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public AudioListener audioListener;
    public Volume blackSkyVolume;
    public ManualCameraRenderer securityCameraScreen, insideCameraScreen, mapScreen;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public float shipLeaveSeconds = 5f;
    private float _leftAt;

    /// <summary>
    /// Both lists start empty in this stub, for the host to fill; in the game they are assets set
    /// in the editor.
    /// </summary>
    public void Awake()
    {
        Instance = this;
        unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
    }

    // The ship in orbit, landed, or leaving; back in orbit shipLeaveSeconds after it left. The
    // black sky is on while the local player is inside the facility.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (shipIsLeaving && Time.time >= _leftAt + shipLeaveSeconds)
        {
            shipIsLeaving = false;
            inShipPhase = true;
            Console.WriteLine("[Ship] In orbit.");
        }
        if (blackSkyVolume != null && localPlayerController != null)
        {
            blackSkyVolume.weight = localPlayerController.isInsideFactory ? 1f : 0f;
        }
    }

    // Lands on the moon, whose level loads beside the ship's.
    public void StartGame()
    {
        if (!inShipPhase || shipIsLeaving) return;
        inShipPhase = false;
        shipHasLanded = true;
        // This works only with this host's Time; in Unity, Time.timeSinceLevelLoad is read-only.
        Time.timeSinceLevelLoad = 0f;
        Console.WriteLine("[Ship] Landed on the moon.");
    }

    /// <summary>
    /// Leaving here only sets flags and releases the dropships; the return to orbit follows in
    /// Update after shipLeaveSeconds.
    /// </summary>
    public void ShipLeave()
    {
        if (!shipHasLanded) return;
        shipHasLanded = false;
        shipIsLeaving = true;
        _leftAt = Time.time;
        foreach (ItemDropship dropship in FindObjectsOfType<ItemDropship>()) dropship.shipLanded = false;
        Console.WriteLine("[Ship] Leaving the moon.");
    }

    /// <summary>
    /// Here the purchase applies at once on the one host; in the game this is a server RPC, whose
    /// result is then sent to the clients.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCreditsAmount)
    {
        UnlockableItem u = unlockablesList.unlockables[unlockableID];
        u.hasBeenUnlockedByPlayer = true;
        FindObjectOfType<Terminal>().groupCredits = newGroupCreditsAmount;
        if (u.spawnPrefab) SpawnUnlockable(unlockableID);
    }

    // Puts the unlockable's prefab in the ship, at its placed pose when it was moved.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnUnlockable(int unlockableIndex)
    {
        UnlockableItem u = unlockablesList.unlockables[unlockableIndex];
        if (SpawnedShipUnlockables.ContainsKey(unlockableIndex) || u.prefabObject == null) return;
        GameObject spawned = Instantiate(u.prefabObject, u.hasBeenMoved ? u.placedPosition : elevatorTransform.position,
            Quaternion.Euler(u.hasBeenMoved ? u.placedRotation : elevatorTransform.eulerAngles));
        PlaceableShipObject placeable = spawned.GetComponentInChildren<PlaceableShipObject>(true);
        if (placeable != null) placeable.unlockableID = unlockableIndex;
        spawned.GetComponent<NetworkObject>()?.Spawn();
        SpawnedShipUnlockables.Add(unlockableIndex, spawned);
    }
}

// The session: its save file, saving and loading the ship.
public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public string currentSaveFileName = "LCSaveFile1";

    public void Awake()
    {
        Instance = this;
    }

    // Credits, the unlockables bought, the pose of the moved ones, and the items in the ship or
    // carried, with their saved data.
    public void SaveGame()
    {
        StartOfRound round = StartOfRound.Instance;
        string file = currentSaveFileName;
        ES3.Save("GroupCredits", FindObjectOfType<Terminal>().groupCredits, file);
        List<UnlockableItem> all = round.unlockablesList.unlockables;
        ES3.Save("UnlockedShipObjects", Enumerable.Range(0, all.Count).Where(i => all[i].hasBeenUnlockedByPlayer).ToArray(), file);
        foreach (UnlockableItem u in all.Where(u => u.hasBeenUnlockedByPlayer && u.hasBeenMoved))
        {
            ES3.Save("ShipUnlockMoved_" + u.unlockableName, true, file);
            ES3.Save("ShipUnlockPos_" + u.unlockableName, u.placedPosition, file);
            ES3.Save("ShipUnlockRot_" + u.unlockableName, u.placedRotation, file);
        }
        GrabbableObject[] items = FindObjectsOfType<GrabbableObject>()
            .Where(g => round.allItemsList.itemsList.Contains(g.itemProperties) && !g.deactivated && (g.isInShipRoom || g.isInElevator || g.playerHeldBy != null))
            .ToArray();
        ES3.Save("shipGrabbableItemIDs", items.Select(g => round.allItemsList.itemsList.IndexOf(g.itemProperties)).ToArray(), file);
        ES3.Save("shipGrabbableItemPos", items.Select(g => g.transform.position).ToArray(), file);
        ES3.Save("shipItemSaveData", items.Select(g => g.itemProperties.saveItemVariable ? g.GetItemDataToSave() : 0).ToArray(), file);
        Console.WriteLine("[Game] Saved " + file + ": " + items.Length + " item(s).");
    }

    // Into a freshly built level: the ship's unlockables, their spawns, and its items.
    public void LoadGame()
    {
        StartOfRound round = StartOfRound.Instance;
        string file = currentSaveFileName;
        Terminal terminal = FindObjectOfType<Terminal>();
        terminal.groupCredits = ES3.Load("GroupCredits", file, terminal.groupCredits);
        foreach (int i in ES3.Load("UnlockedShipObjects", file, new int[0]))
        {
            UnlockableItem u = round.unlockablesList.unlockables[i];
            u.hasBeenUnlockedByPlayer = true;
            if (ES3.KeyExists("ShipUnlockMoved_" + u.unlockableName, file))
            {
                u.hasBeenMoved = true;
                u.placedPosition = ES3.Load("ShipUnlockPos_" + u.unlockableName, file, Vector3.zero);
                u.placedRotation = ES3.Load("ShipUnlockRot_" + u.unlockableName, file, Vector3.zero);
            }
            if (u.spawnPrefab) round.SpawnUnlockable(i);
        }
        int[] ids = ES3.Load("shipGrabbableItemIDs", file, new int[0]);
        Vector3[] positions = ES3.Load("shipGrabbableItemPos", file, new Vector3[0]);
        int[] data = ES3.Load("shipItemSaveData", file, new int[0]);
        for (int i = 0; i < ids.Length; i++)
        {
            // Back where it was; what lies in the ship's room goes with the ship.
            Item item = round.allItemsList.itemsList[ids[i]];
            bool inShip = round.shipInnerRoomBounds.bounds.Contains(positions[i]);
            GrabbableObject spawned = Instantiate(item.spawnPrefab, positions[i], Quaternion.identity, inShip ? round.elevatorTransform : null).GetComponent<GrabbableObject>();
            spawned.gameObject.SetActive(true);
            spawned.isInShipRoom = spawned.isInElevator = inShip;
            spawned.GetComponent<NetworkObject>()?.Spawn();
            if (item.saveItemVariable) spawned.LoadItemSaveData(data[i]);
        }
        Console.WriteLine("[Game] Loaded " + file + ": " + ids.Length + " item(s).");
    }
}
