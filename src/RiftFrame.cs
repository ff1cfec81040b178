using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Events;

namespace PortalGauntlet;

// The ship furniture that recharges the gauntlet. Using it asks the server for a recharge. It
// stays with the ship through the game's AutoParentToShip. Orange parts pulse with rift activity,
// cyan parts breathe brighter with each owned tier.
public class RiftFrame : MonoBehaviour
{
    public Transform Anchor;

    private readonly List<Material> _orangeMats = new List<Material>();
    private readonly List<Material> _cyanMats = new List<Material>();
    private bool _interactArmed = true;
    private bool _toldPlayer;

    // The three tier strips: dim until owned, then lit with a gentle pulse, and flaring briefly
    // when a new tier is claimed.
    private readonly Material[] _tierMats = new Material[3];
    private float _nextTierCheck;
    private int _shownTier = -1;
    private float _tierLitAt = -10f;

    /// <summary>
    /// Returns the first active frame found, skipping the template. When there are several, which
    /// one comes back is not defined.
    /// </summary>
    public static RiftFrame Active
    {
        get
        {
            foreach (var f in FindObjectsOfType<RiftFrame>())
            {
                if (f == null || f.gameObject == PortalContent.FrameTemplate) continue;
                if (!f.gameObject.activeInHierarchy) continue;
                return f;
            }
            return null;
        }
    }

    private void Awake()
    {
        // The template, and a frame that wakes before the round exists, are left alone.
        if (gameObject == PortalContent.FrameTemplate || StartOfRound.Instance == null) return;
        var idx = StartOfRound.Instance.unlockablesList.unlockables.FindIndex(
            u => u != null && u.unlockableName == Plugin.KitName);
        var ps = GetComponentInChildren<PlaceableShipObject>(true);
        var auto = GetComponent<AutoParentToShip>();
        // Both IDs point at the kit's unlockable; if it is not in the list, they keep what they
        // had.
        if (idx >= 0 && ps != null) ps.unlockableID = idx;
        if (auto == null) return;
        if (idx >= 0) auto.unlockableID = idx;
        AdoptCurrentPose();
    }

    // Records where the frame sits now, relative to the elevator, as AutoParentToShip's offsets,
    // so the ship keeps it wherever it was last put.
    private void AdoptCurrentPose()
    {
        var auto = GetComponent<AutoParentToShip>();
        var e = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        // A frame lower than y -400 keeps its previous offsets.
        if (auto == null || e == null || transform.position.y < -400f) return;
        auto.positionOffset = e.InverseTransformPoint(transform.position);
        auto.rotationOffset = (Quaternion.Inverse(e.rotation) * transform.rotation).eulerAngles;
    }

    // InteractTrigger's onInteract is per instance, so the listener goes on when the frame is
    // enabled in the level, and off when it is disabled.
    private void OnEnable()
    {
        // The template never takes interactions.
        if (gameObject == PortalContent.FrameTemplate) return;
        var trigger = GetComponent<InteractTrigger>();
        if (trigger != null) trigger.onInteract.AddListener(OnInteract);
    }

    private void OnDisable()
    {
        var trigger = GetComponent<InteractTrigger>();
        if (trigger != null) trigger.onInteract.RemoveListener(OnInteract);
    }

    private void Start()
    {
        if (gameObject == PortalContent.FrameTemplate) return;
        AdoptCurrentPose();
        Plugin.Log.LogInfo("Rift frame ready at " + transform.position);
        // The placement tip shows once per instance, and only until the unlockable reports a
        // placement.
        if (!_toldPlayer && !HasBeenPlaced())
        {
            _toldPlayer = true;
            GauntletItem.Tip("Rift Frame",
                "Enter ship build mode and place the frame on an interior wall. Rifts you open will door back to it.",
                false);
        }
        // The strips start dark, and each is shared by every renderer of the same tier.
        for (var t = 0; t < _tierMats.Length; t++) _tierMats[t] = PortalVisuals.Glow(new Color(0.2f, 0.9f, 1f), 0f);
        foreach (var r in GetComponentsInChildren<Renderer>(true))
        {
            var name = r.gameObject.name;
            int tier;
            // A renderer named Tier plus a digit from 1 to 3 takes that strip, so Tier2 gets the
            // second. Other digits match neither group and are skipped.
            if (name.StartsWith("Tier") && name.Length >= 5 && int.TryParse(name.Substring(4, 1), out tier)
                && tier >= 1 && tier <= _tierMats.Length)
            {
                r.sharedMaterial = _tierMats[tier - 1];
                continue;
            }
            var group = name.StartsWith("Orange") ? _orangeMats : name.StartsWith("Cyan") || name == "Core" ? _cyanMats : null;
            if (group == null || r.sharedMaterial == null) continue;
            // Instanced so the pulse does not lift every object sharing the material.
            var own = new Material(r.sharedMaterial);
            r.sharedMaterial = own;
            group.Add(own);
        }
    }

    private void OnDestroy()
    {
        // Materials made here are not freed with the object, so they are destroyed by hand.
        foreach (var m in _orangeMats) Destroy(m);
        foreach (var m in _cyanMats) Destroy(m);
        foreach (var m in _tierMats) if (m != null) Destroy(m);
    }

    // The owned tier is re-checked every 0.5s; owned strips pulse gently, and the newest one
    // flares when a tier is claimed.
    private void AnimateTiers(float t)
    {
        if (Time.time >= _nextTierCheck)
        {
            _nextTierCheck = Time.time + 0.5f;
            var owned = Plugin.OwnedTier();
            // The flare fires only on a rise after the first check, so joining with tiers already
            // owned does not flash.
            if (_shownTier >= 0 && owned > _shownTier) _tierLitAt = Time.time;
            _shownTier = owned;
        }
        var hot = new Color(0.2f, 0.9f, 1f);
        var dim = new Color(0.08f, 0.22f, 0.26f);
        // The flare decays to about 11% a second after a claim. The starting value of -10 keeps it
        // near zero until then.
        var pulse = Mathf.Exp(-(Time.time - _tierLitAt) * 2.2f);
        for (var tier = 0; tier < _tierMats.Length; tier++)
        {
            if (_tierMats[tier] == null) continue;
            // Strip n is lit once more than n tiers are owned. Owning 2 lights strips 0 and 1, and
            // strip 1 flares.
            if (tier >= _shownTier)
            {
                PortalVisuals.SetGlow(_tierMats[tier], dim, 0.04f); // not owned
                continue;
            }
            // This swings between 0.55 and 1.15, offset per strip so the strips ripple rather than
            // pulse together.
            var standby = 0.85f + 0.3f * Mathf.Sin(t * 2.2f - tier * 0.7f);
            var surge = tier == _shownTier - 1 ? pulse * 6f : 0f;
            PortalVisuals.SetGlow(_tierMats[tier], hot, 1.3f * standby + surge);
        }
    }

    // Orange parts flow faster and brighter while a rift is open; cyan parts breathe, brighter
    // with each owned tier.
    private void AnimateGlow()
    {
        var t = Time.time;
        var live = RiftLink.Links.Count > 0;
        var baseI = live ? 1.5f : 0.8f;
        var speed = live ? 1.2f : 0.45f;
        for (var i = 0; i < _orangeMats.Count; i++)
        {
            // Flow is squared, so intensity runs from 0.6 to 1.8 times the base, each part a phase
            // apart.
            var flow = 0.5f + 0.5f * Mathf.Sin(t * speed * Mathf.PI * 2f - i * 2.1f);
            PortalVisuals.SetGlow(_orangeMats[i], new Color(1f, 0.38f, 0.05f), baseI * (0.6f + 1.2f * flow * flow));
        }
        AnimateTiers(t);
        // Each owned tier adds a quarter, so three tiers give 1.75. A shown tier of -1 counts as
        // zero.
        var charge = 1f + 0.25f * Mathf.Max(0, _shownTier);
        var breathe = 0.7f + 0.4f * Mathf.Sin(t * 2.2f);
        for (var i = 0; i < _cyanMats.Count; i++)
            PortalVisuals.SetGlow(_cyanMats[i], new Color(0.2f, 0.9f, 1f),
                baseI * charge * breathe * (0.85f + 0.25f * Mathf.PerlinNoise(t * 5f, i)));
    }

    // Besides the game's trigger, a held interact is tested with a ray of its own along where the
    // local player is looking, 3.5m out.
    private void Update()
    {
        if (gameObject == PortalContent.FrameTemplate) return;
        AnimateGlow();
        var sor = StartOfRound.Instance;
        var player = sor != null ? sor.localPlayerController : null;
        if (player == null) return;
        // One request per hold: releasing interact re-arms it.
        if (!player.isHoldingInteract)
        {
            _interactArmed = true;
            return;
        }
        if (!_interactArmed || player.gameplayCamera == null) return;
        RaycastHit hit;
        // All layers and triggers are hit, but only the nearest hit counts, so anything between
        // the player and the frame blocks it.
        if (!Physics.Raycast(new Ray(player.gameplayCamera.transform.position, player.gameplayCamera.transform.forward),
                out hit, 3.5f, -1, QueryTriggerInteraction.Collide)) return;
        if (hit.collider == null || hit.collider.GetComponentInParent<RiftFrame>() != this) return;
        _interactArmed = false;
        RequestRecharge(player);
    }

    // The game's own InteractTrigger path.
    private void OnInteract(PlayerControllerB player)
    {
        RequestRecharge(player);
    }

    private void RequestRecharge(PlayerControllerB player)
    {
        if (player == null || StartOfRound.Instance == null) return;
        // Nothing is requested in build mode, so placing the frame never recharges.
        if (ShipBuildModeManager.Instance != null && ShipBuildModeManager.Instance.InBuildMode) return;
        // The server receives the player's slot in allPlayerScripts. A player not in the list
        // sends nothing.
        var index = System.Array.IndexOf(StartOfRound.Instance.allPlayerScripts, player);
        if (index < 0) return;
        PortalNet.RequestRechargeServerRpc(index);
    }

    private bool HasBeenPlaced()
    {
        var built = GetComponentInChildren<PlaceableShipObject>(true);
        if (built == null || StartOfRound.Instance == null) return false;
        var idx = built.unlockableID;
        if (idx < 0 || idx >= StartOfRound.Instance.unlockablesList.unlockables.Count) return false;
        var u = StartOfRound.Instance.unlockablesList.unlockables[idx];
        // Placed means moved, or stored more than 0.1 m from the origin.
        return u != null && (u.hasBeenMoved || u.placedPosition.sqrMagnitude > 0.01f);
    }
}
