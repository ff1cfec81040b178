using GameNetcodeStuff;
using UnityEngine;

namespace PortalGauntlet;

// The gauntlet as it is worn: a copy of the model on the holder's right hand while the item is
// held, with a charge gauge on the bracer and its own glow material following the charge.
public class WornGauntlet
{
    private const string HandBone = "hand.R";

    private GameObject _root;
    private Transform _hand;
    private Transform _gauge;
    private Material _glow;

    public bool Visible => _root != null && _root.activeSelf;

    public void Update(PlayerControllerB holder, bool held, float charge)
    {
        // When the item is not held, or there is no holder, the worn copy is removed.
        if (!held || holder == null)
        {
            Clear();
            return;
        }
        Transform hand = FindBone(holder.transform, HandBone);
        // A rig without the bone is reported by throwing, not skipped silently.
        if (hand == null)
            throw new System.InvalidOperationException("No " + HandBone + " bone on " + holder.playerUsername);
        // A different hand bone means a new holder, so the model is rebuilt there.
        if (_root == null || _hand != hand)
        {
            Clear();
            Build(hand);
        }

        // Read every frame so a changed config entry shows at once.
        _root.transform.localPosition = Plugin.WornPosition.Value;
        _root.transform.localRotation = Quaternion.Euler(Plugin.WornRotation.Value);
        _root.transform.localScale = Vector3.one * Plugin.WornScale.Value;

        charge = Mathf.Clamp01(charge);
        // The gauge's bottom edge stays at -0.215. At charge 0 it is 0.002 tall, so it never
        // vanishes; at charge 1 it is 0.1 tall and centred at -0.165.
        _gauge.localPosition = new Vector3(0f, -0.215f + 0.05f * charge, -0.0445f);
        _gauge.localScale = new Vector3(0.012f, Mathf.Max(0.002f, 0.1f * charge), 0.003f);
        Color color = Color.Lerp(new Color(1f, 0.08f, 0.05f), new Color(1f, 0.38f, 0.05f), charge);
        // The glow intensity runs from 0.4 when empty to 4.5 when full.
        PortalVisuals.SetGlow(_glow, color, Mathf.Lerp(0.4f, 4.5f, charge));
    }

    private void Build(Transform hand)
    {
        _hand = hand;
        _root = new GameObject("WornPortalGauntlet");
        _root.transform.SetParent(hand, false);
        PortalVisuals.BuildGauntletModel(_root.transform, true);
        _gauge = PortalVisuals.GauntletPiece(_root.transform, "ChargeGauge", PortalVisuals.Finish.Glow).transform;

        // The glow parts share one material with every other gauntlet: this one gets its own.
        Material shared = _gauge.GetComponent<Renderer>().sharedMaterial;
        // Clear destroys this copy, never the shared material.
        _glow = new Material(shared);
        foreach (Renderer renderer in _root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer.sharedMaterial == shared)
                renderer.sharedMaterial = _glow;
        }
    }

    public void Clear()
    {
        if (_root != null)
            Object.Destroy(_root);
        if (_glow != null)
            Object.Destroy(_glow);
        // Destroy is deferred, so the fields are cleared at once; Visible then reads false
        // straight away.
        _root = null;
        _glow = null;
        _gauge = null;
        _hand = null;
    }

    /// <summary>
    /// Depth-first search. The first transform whose name matches exactly is returned.
    /// </summary>
    private static Transform FindBone(Transform root, string name)
    {
        if (root.name == name)
            return root;
        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindBone(root.GetChild(i), name);
            if (found != null)
                return found;
        }
        return null;
    }
}
