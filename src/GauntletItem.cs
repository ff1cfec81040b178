using UnityEngine;

namespace PortalGauntlet;

public class GauntletItem : GrabbableObject
{
    /// <summary>
    /// -1 means "not set yet". Start fills it from the config only while it is still negative, and
    /// CheckShipCharger leaves the battery alone until then.
    /// </summary>
    public int charges = -1;
    public ScanNodeProperties ScanNode;

    private readonly WornGauntlet _worn = new WornGauntlet();
    private Renderer[] _ownRenderers;
    private bool _meshesWanted = true;
    private bool _wornFailed;

    // The template instance is left untouched.
    public override void Start()
    {
        base.Start();
        if (gameObject == PortalContent.GauntletTemplate)
            return;
        if (charges < 0)
            charges = Plugin.MaxCharges.Value;
        useCooldown = 1.1f;
        SyncBattery();
        RefreshPresentation();
    }

    public override int GetItemDataToSave()
    {
        // Store charges + 1 so an existing gauntlet with zero charges still
        // writes one byte. Zero means "no data" to the game's save path.
        return Mathf.Clamp(charges, 0, Plugin.MaxCharges.Value) + 1;
    }

    public override void LoadItemSaveData(int saveData)
    {
        // Zero or less carries no data, so the charges already on the item are kept.
        if (saveData <= 0)
            return;
        // This undoes the +1 from GetItemDataToSave, so a saved 4 loads as 3 charges. The clamp
        // covers a configured maximum that is lower than the saved count.
        charges = Mathf.Clamp(saveData - 1, 0, Plugin.MaxCharges.Value);
        SyncBattery();
        RefreshPresentation();
    }

    public override void ItemActivate(bool used, bool buttonDown)
    {
        if (!buttonDown || !IsOwner || playerHeldBy == null)
            return;
        // The template copy never works.
        if (gameObject == PortalContent.GauntletTemplate)
            return;

        // Closing is checked before charges, so an empty gauntlet can still shut an open rift.
        if (RiftLink.Links.Count > 0) // either side may close the rift
        {
            PortalNet.RequestCloseServerRpc();
            return;
        }

        if (charges <= 0)
        {
            Fizzle();
            return;
        }

        var start = StartOfRound.Instance;
        if (start == null || !start.shipHasLanded || start.shipIsLeaving)
        {
            Tip("Portal Gauntlet", "The ship has to be landed before the rift will hold.");
            return;
        }
        if (RiftFrame.Active == null)
        {
            Tip("Portal Gauntlet", "Place the Rift Frame on a ship wall first. It comes with the Portal Gauntlet upgrade.");
            return;
        }
        if (playerHeldBy.isInHangarShipRoom)
        {
            Tip("Portal Gauntlet", "Step outside the ship and paint the rift on a wall. It always comes home to the frame.");
            return;
        }

        if (!PortalAim.TryGetWall(playerHeldBy, out var surface, out var normal, out var insideFactory))
        {
            Fizzle();
            return;
        }

        // IndexOf gives -1 when the holder is not in allPlayerScripts.
        int userIndex = System.Array.IndexOf(start.allPlayerScripts, playerHeldBy);
        PortalNet.RequestOpenServerRpc(surface, normal, insideFactory, userIndex, NetworkObjectId);
    }

    public override void SetControlTipsForItem()
    {
        if (itemProperties != null)
        {
            // The tips are written before the base call, which shows itemProperties.toolTips.
            itemProperties.toolTips = new[]
            {
                RiftLink.Links.Count > 0 ? "Close rift : [LMB]" : "Open rift : [LMB]",
                "Charges: " + charges + "/" + Plugin.MaxCharges.Value,
            };
        }
        base.SetControlTipsForItem();
    }

    // The item's own renderers stay hidden while the worn overlay is showing.
    public override void EnableItemMeshes(bool enable)
    {
        base.EnableItemMeshes(enable);
        // The requested state is remembered so LateUpdate can restore it once the overlay hides.
        _meshesWanted = enable;
        SetOwnRenderers(enable && !_worn.Visible);
    }

    // Last thing the game does each frame, after the hand pose is applied.
    public override void LateUpdate()
    {
        base.LateUpdate();
        if (gameObject == PortalContent.GauntletTemplate)
            return;
        CheckShipCharger();
        // Once _wornFailed is set it stays set for this instance, so the overlay is never tried
        // again.
        bool held = !_wornFailed && playerHeldBy != null && (isHeld || isPocketed) && !playerHeldBy.isPlayerDead;
        // Read before Update so a change from shown to hidden can be caught below.
        bool wasVisible = _worn.Visible;
        try
        {
            // Max(1, ...) keeps a configured maximum of zero from dividing by zero.
            _worn.Update(held ? playerHeldBy : null, held, (float)charges / Mathf.Max(1, Plugin.MaxCharges.Value));
        }
        catch (System.Exception e)
        {
            // The worn artwork is cosmetic; a missing bone or a model that will
            // not bake must never leave the player without a tool.
            Plugin.Log.LogWarning("Worn gauntlet failed, showing the normal item instead: " + e);
            _wornFailed = true;
            _worn.Clear();
        }
        if (_worn.Visible)
            SetOwnRenderers(false);
        else if (wasVisible)
            SetOwnRenderers(_meshesWanted); // back to a rest or a throw
    }

    public override void OnDestroy()
    {
        _worn.Clear();
        base.OnDestroy();
    }

    // Inserting a battery into the ship's recharge station fills the charges.
    private float ExpectedCharge =>
        (float)charges / Mathf.Max(1, Plugin.MaxCharges.Value);

    private void SyncBattery()
    {
        // For example, 2 of 4 charges gives 0.5. The battery is never marked empty, even at zero
        // charges.
        float charge = Mathf.Clamp01(ExpectedCharge);
        if (insertedBattery == null)
            insertedBattery = new Battery(false, charge);
        insertedBattery.charge = charge;
        insertedBattery.empty = false;
    }

    /// <summary>
    /// Worked example: with a maximum of 4 and 2 charges the expected level is 0.5. A battery above
    /// 0.55 refills to 4, and any other drift over 0.001 is overwritten.
    /// </summary>
    private void CheckShipCharger()
    {
        // This keeps the -1 marker from ever reaching the battery.
        if (charges < 0)
            return;
        if (insertedBattery == null)
        {
            SyncBattery();
            return;
        }
        // A battery that climbs above our charge level means the station ran
        // a recharge; any other drift is written back to the charge level.
        if (charges < Plugin.MaxCharges.Value && insertedBattery.charge > ExpectedCharge + 0.05f)
            SetCharges(Plugin.MaxCharges.Value);
        else if (insertedBattery.empty || Mathf.Abs(insertedBattery.charge - ExpectedCharge) > 0.001f)
            SyncBattery();
    }

    private void SetOwnRenderers(bool enable)
    {
        // Cached on first use, including inactive children, so renderers added later are not
        // picked up.
        if (_ownRenderers == null)
            _ownRenderers = GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < _ownRenderers.Length; i++)
            if (_ownRenderers[i] != null && _ownRenderers[i].enabled != enable)
                _ownRenderers[i].enabled = enable;
    }

    public void SetCharges(int value)
    {
        int before = charges;
        charges = Mathf.Clamp(value, 0, Plugin.MaxCharges.Value);
        // The before >= 0 check keeps the first assignment from the -1 marker silent.
        if (before >= 0 && charges > before)
            PortalAudio.PlayAt(PortalAudio.Recharge, transform.position, 0.7f, 14f);
        SyncBattery();
        RefreshPresentation();
        RefreshHeldTips();
    }

    // Repaints the control tips when the local player holds a gauntlet in hand.
    public static void RefreshHeldTips()
    {
        var player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        if (player == null)
            return;
        // The server-side held field is tried first and the local one is the fallback.
        var held = player.currentlyHeldObjectServer as GauntletItem;
        if (held == null)
            held = player.currentlyHeldObject as GauntletItem;
        if (held != null && held.playerHeldBy == player && held.isHeld && !held.isPocketed)
            held.SetControlTipsForItem();
    }

    // Grab prompt and scan node text.
    private void RefreshPresentation()
    {
        int max = Plugin.MaxCharges.Value;
        int shown = Mathf.Clamp(charges, 0, max);
        customGrabTooltip = "Grab Portal Gauntlet : [E]\nCharges: " + shown + "/" + max;
        if (ScanNode != null)
            ScanNode.subText = "Charges: " + shown + "/" + max;
    }

    private void Fizzle()
    {
        Vector3 at = playerHeldBy != null
            ? playerHeldBy.transform.position + Vector3.up * 1.2f
            : transform.position;
        PortalAudio.PlayAt(PortalAudio.Fizzle, at, 0.55f, 10f);
    }

    public static void Tip(string header, string body, bool warning = false)
    {
        if (HUDManager.Instance != null)
            HUDManager.Instance.DisplayTip(header, body, warning, false, "PortalGauntlet." + header);
    }
}
