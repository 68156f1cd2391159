// Stand-in for the game's characters (not the game's code): the local player with walking, hover and the
// hammer's placement (status, build checks, placing a networked piece).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    public Transform m_eye;
    public float m_walkSpeed = 5f;
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;

    public ItemDrop.ItemData GetRightItem() { return m_rightItem; }
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, NoRayHit, PrivateZone, NoResources }

    public static Player m_localPlayer;

    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public GameObject m_hovering;
    public Piece m_hoveringPiece;
    private long m_playerID;
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private int m_selectedPiece;
    private Piece m_placementPiece;
    private Vector3 m_placementPoint;

    private void Awake() { m_playerID = new System.Random().NextInt64(1L, long.MaxValue); }

    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    public long GetPlayerID() { return m_playerID; }

    public string GetPlayerName() { return Game.instance != null ? Game.instance.m_playerName : m_name; }

    public bool IsRecipeKnown(string name) { return name != null && m_knownRecipes.Contains(name); }

    public void AddKnownPiece(Piece piece) { if (piece != null) m_knownRecipes.Add(piece.m_name); }

    private void Update()
    {
        if (this != m_localPlayer) return;
        float dt = Time.deltaTime;
        UpdateMovement(dt);
        UpdateHover();
        UpdatePlacement(true, dt);
    }

    private void UpdateMovement(float dt)
    {
        float x = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f);
        float z = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f);
        if (x == 0f && z == 0f) return;
        Vector3 move = transform.rotation * new Vector3(x, 0f, z);
        Vector3 pos = transform.position + move.normalized * m_walkSpeed * dt;
        if (Heightmap.GetHeight(pos, out float ground)) pos.y = ground;
        transform.position = pos;
    }

    private bool CenterRay(out RaycastHit hit)
    {
        Camera cam = GameCamera.instance != null && GameCamera.instance.m_camera != null ? GameCamera.instance.m_camera : Camera.main;
        hit = default(RaycastHit);
        if (cam == null) return false;
        // The first hit that is not the player's own body.
        foreach (RaycastHit h in Physics.RaycastAll(cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)), 50f, LayerMask.GetMask("piece", "Default", "static_solid", "terrain"), QueryTriggerInteraction.Ignore))
            if (!h.collider.transform.IsChildOf(transform)) { hit = h; return true; }
        return false;
    }

    private void UpdateHover()
    {
        if (CenterRay(out RaycastHit hit))
        {
            m_hoveringPiece = hit.collider.GetComponentInParent<Piece>();
            m_hovering = m_hoveringPiece != null ? m_hoveringPiece.gameObject : hit.collider.gameObject;
        }
        else { m_hovering = null; m_hoveringPiece = null; }
    }

    public bool InPlaceMode() { return m_rightItem != null && m_rightItem.m_shared.m_buildPieces != null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode()) { m_placementPiece = null; return; }
        if (takeInput)
        {
            float scroll = ZInput.GetMouseScrollWheel();
            // In this stub the scroll wheel steps through the held tool's piece list. In the game
            // the wheel turns the placement ghost, and the piece is picked from the build menu.
            if (scroll != 0f) { m_selectedPiece += scroll > 0f ? 1 : -1; m_placementPiece = null; }
        }
        UpdatePlacementGhost(false);
        if (takeInput && ZInput.GetButtonDown("Attack") && m_placementStatus == PlacementStatus.Valid) PlacePiece(m_placementPiece);
    }

    // Picks the selected piece of the held tool's table.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPlacementGhost()
    {
        m_placementPiece = null;
        List<GameObject> pieces = InPlaceMode() ? m_rightItem.m_shared.m_buildPieces.m_pieces : null;
        if (pieces == null || pieces.Count == 0) return;
        m_selectedPiece = ((m_selectedPiece % pieces.Count) + pieces.Count) % pieces.Count;
        m_placementPiece = pieces[m_selectedPiece] != null ? pieces[m_selectedPiece].GetComponent<Piece>() : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementPiece == null) SetupPlacementGhost();
        if (m_placementPiece == null) { m_placementStatus = PlacementStatus.Invalid; return; }
        if (!CenterRay(out RaycastHit hit)) { m_placementStatus = PlacementStatus.NoRayHit; return; }
        m_placementPoint = hit.point;
        if (!CheckCanBuild(m_placementPiece, m_placementPoint)) m_placementStatus = PlacementStatus.PrivateZone;
        else if (!HaveRequirements(m_placementPiece)) m_placementStatus = PlacementStatus.NoResources;
        else m_placementStatus = PlacementStatus.Valid;
    }

    private void PlacePiece(Piece piece)
    {
        if (piece == null || ZNetScene.instance == null) return;
        // The stub takes the ghost's rotation from the player's facing, rounded to a quarter turn.
        // It spends no materials when the piece is placed, while the game takes the piece's
        // resources from the inventory.
        Quaternion rot = Quaternion.Euler(0f, Mathf.Round(transform.eulerAngles.y / 90f) * 90f, 0f);
        GameObject go = ZNetScene.instance.Instantiate(piece.gameObject, m_placementPoint, rot);
        Piece placed = go.GetComponent<Piece>();
        placed.SetPlaced();
        placed.SetCreator(GetPlayerID());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCanBuild(Piece piece, Vector3 point) { return piece != null && PrivateArea.CheckAccess(point); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCanRemovePiece(Piece piece)
    {
        return piece != null && piece.m_canBeRemoved && piece.IsPlacedByPlayer() && PrivateArea.CheckAccess(piece.transform.position);
    }

    // Known recipe, and the crafting station it names within range.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece)
    {
        // The stub checks only the known recipe and the station. The game also needs the piece's
        // resources in the inventory before it allows placement.
        if (piece == null || !IsRecipeKnown(piece.m_name)) return false;
        return piece.m_craftingStation == null || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position);
    }
}
