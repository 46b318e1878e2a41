// Stand-in of the game's own assembly (not the real game): trading with a vendor. In a world, V talks to the vendor's
// NPC within 3 m ("npc_" + the vendor's id; its ScriptInteractionHandler); when the talk runs here, it ends at the
// trade: the shop window (UIVendorWindow, filled by Trading) opens. A new game's butcher stands 8 m west and 8 m south
// of the start.
using System.Linq;
using LazyBearTechnology;
using UnityEngine;

public class ShopControls : MonoBehaviour
{
    public const string Butcher = "npc_vendor_butcher";
    private UIVendorWindow shop;

    private void Awake()
    {
        var go = new GameObject("UIVendorWindow");
        go.transform.SetParent(transform, false);
        shop = go.AddComponent<UIVendorWindow>();
        shop.Init();
        go.SetActive(false);
        if (GameBalance.Me != null) GameBalance.Me.data[Butcher] = new WGODef { id = Butcher };
    }

    private void Update()
    {
        var player = MainGame.PlayerController;
        if (player == null || MainGame.Instance.gameState != MainGame.GameState.InGame || !LazyInput.IsInputActive() || !Input.GetKeyDown(KeyCode.V)) return;
        var npc = FightWorld.Nearest(player.transform.position, 3f, w => w.id == Butcher);
        var vendor = MainGame.Instance.GameSave?.vendorSystem?.vendors.FirstOrDefault(v => npc != null && "npc_" + v.id == npc.id);
        if (vendor == null) return;
        var talk = new ScriptInteractionHandler { AssignedWgo = FightWorld.View(npc) };
        var before = talk.interactions;
        talk.Interact(player);
        if (talk.interactions == before || shop.IsShown) return;
        var data = new UIVendorWindowData();
        new Trading().FillVendorWindowData(data, vendor.id, null);
        shop.Open(data);
    }

    internal static void FillWorld(WorldData world, string sceneId) =>
        world?.AddWgoData(Butcher, new Vector3(-8f, 0f, -8f), sceneId, "", out _, true);
}
