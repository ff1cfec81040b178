// Stand-in for Lethal Company's ship furniture and weather (ShipBuildModeManager, PlaceableShipObject, AutoParentToShip, ManualCameraRenderer, TimeOfDay, WeatherEffect): written for this mod's stand-in host, not the game's code.
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

public class PlaceableShipObject : MonoBehaviour
{
    public int unlockableID = -1;
    public AudioClip placeObjectSFX;
    public AutoParentToShip parentObject;
    public MeshFilter mainMesh;
    public Transform mainTransform;
    public Collider placeObjectCollider;
    public bool AllowPlacementOnWalls;
    public bool AllowPlacementOnCounters;
    public bool overrideWallOffset;
    public float wallOffset;
    public float yOffset;
}

// Keeps its object at its offset from the ship.
public class AutoParentToShip : MonoBehaviour
{
    public int unlockableID = -1;
    public bool overrideOffset;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;

    public void Awake()
    {
        if (overrideOffset) return;
        Transform ship = StartOfRound.Instance.elevatorTransform;
        positionOffset = ship.InverseTransformPoint(transform.position);
        rotationOffset = (Quaternion.Inverse(ship.rotation) * transform.rotation).eulerAngles;
    }

    public void LateUpdate()
    {
        MoveToOffset();
    }

    public void MoveToOffset()
    {
        Transform ship = StartOfRound.Instance.elevatorTransform;
        transform.SetPositionAndRotation(ship.TransformPoint(positionOffset), ship.rotation * Quaternion.Euler(rotationOffset));
    }
}

// Build mode: the ghost stands where the player aims (set by MoveGhost) each frame until it is placed.
public class ShipBuildModeManager : MonoBehaviour
{
    public static ShipBuildModeManager Instance;
    public bool InBuildMode;
    public Transform ghostObject;
    private PlaceableShipObject placingObject;
    private Vector3 _aimPosition;
    private Vector3 _aimRotation;

    public void Awake()
    {
        Instance = this;
        ghostObject = new GameObject("PlacementGhost").transform;
        ghostObject.SetParent(transform, false);
    }

    public void EnterBuildMode(PlaceableShipObject placeable)
    {
        placingObject = placeable;
        InBuildMode = true;
        MoveGhost(placeable.mainTransform.position, placeable.mainTransform.eulerAngles);
        Console.WriteLine("[Build] Build mode: " + placeable.mainTransform.name);
    }

    public void MoveGhost(Vector3 position, Vector3 eulerAngles)
    {
        _aimPosition = position;
        _aimRotation = eulerAngles;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!InBuildMode || placingObject == null) return;
        ghostObject.SetPositionAndRotation(_aimPosition, Quaternion.Euler(_aimRotation));
    }

    // Places the object where the ghost stands and leaves build mode.
    public void PlaceGhost()
    {
        Console.WriteLine("[Build] Placed " + placingObject.mainTransform.name + " at " + ghostObject.position + ", rotation " + ghostObject.eulerAngles + ".");
        PlaceShipObject(ghostObject.position, ghostObject.eulerAngles, placingObject);
        CancelBuildMode();
    }

    public void CancelBuildMode()
    {
        InBuildMode = false;
        placingObject = null;
    }

    // The unlockable keeps the placed pose (and is marked moved); the object goes there, held by its AutoParentToShip.
    public void PlaceShipObject(Vector3 placementPosition, Vector3 placementRotation, PlaceableShipObject placeableObject, bool placementSFX = true)
    {
        // The placementSFX argument is ignored in this stub; in the game, a true value plays the
        // object's placeObjectSFX.
        UnlockableItem u = StartOfRound.Instance.unlockablesList.unlockables[placeableObject.unlockableID];
        u.placedPosition = placementPosition;
        u.placedRotation = placementRotation;
        u.hasBeenMoved = true;
        Transform ship = StartOfRound.Instance.elevatorTransform;
        AutoParentToShip parent = placeableObject.parentObject;
        parent.positionOffset = ship.InverseTransformPoint(placementPosition);
        parent.rotationOffset = (Quaternion.Inverse(ship.rotation) * Quaternion.Euler(placementRotation)).eulerAngles;
        parent.MoveToOffset();
    }
}

// A ship monitor: its camera is on while the conditions hold for the local player.
public class ManualCameraRenderer : MonoBehaviour
{
    public Camera cam;
    public Camera mapCamera;
    public MeshRenderer mesh;
    public MeshRenderer mesh2;
    public Material onScreenMat;
    public int materialIndex;
    public bool currentCameraDisabled;

    public void Update()
    {
        if (cam != null) cam.enabled = MeetsCameraEnabledConditions(StartOfRound.Instance.localPlayerController);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MeetsCameraEnabledConditions(PlayerControllerB player)
    {
        return !currentCameraDisabled && player.isInHangarShipRoom && (mesh == null || mesh.isVisible);
    }
}

/// <summary>
/// This stub defines only None and Rainy; the game's enum also has DustClouds, Stormy, Foggy,
/// Flooded and Eclipsed.
/// </summary>
public enum LevelWeatherType { None = -1, Rainy = 1 }

[Serializable]
public class WeatherEffect
{
    public string name;
    public GameObject effectObject;
    public bool lerpPosition = true;
    public bool effectEnabled;
}

// Outdoor weather effects follow the local player.
public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;
    public WeatherEffect[] effects = new WeatherEffect[0];
    public LocalVolumetricFog foggyWeather;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;

    public void Awake()
    {
        Instance = this;
    }

    public void Update()
    {
        PlayerControllerB player = StartOfRound.Instance.localPlayerController;
        foreach (WeatherEffect effect in effects)
        {
            if (effect.effectEnabled && effect.lerpPosition && effect.effectObject != null && player != null)
            {
                effect.effectObject.transform.position = player.transform.position;
            }
        }
    }
}
