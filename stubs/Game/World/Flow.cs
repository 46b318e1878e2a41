// Stand-in of the game's own assembly (not the real game): story-script (FlowCanvas) nodes that work on world objects.
using System;
using System.Collections.Generic;
using FlowCanvas;
using UnityEngine;

public class GKCustomFlowNodeWithWgoData : FlowCanvas.Nodes.FlowControlNode
{
    public WgoData wgoData;
    protected WgoData GetWgoData() => wgoData;
}

namespace GK2.FlowCanvasNodes
{
    public class Flow_SetWGOPosition : GKCustomFlowNodeWithWgoData
    {
        public bool fxBefore;
        public bool fxAfter;
        public Vector3 position;
        private void Teleport()
        {
            WgoData target = GetWgoData();
            if (target != null) target.Position = position;
        }
    }

    public class Flow_AddItem : FlowCanvas.Nodes.FlowControlNode
    {
        public enum ItemGiveType { GiveToPlayer, TakeFromPlayer }
        public ItemGiveType giveType;
        public bool addToPlayer = true;
        public bool instanceAsInput;
        private ValueInput<Item> item;
        private ValueInput<string> itemId;
        private ValueInput<int> itemCount;
        // A story script's "give the player an item" step.
        internal static void Give(string id, int count) =>
            new Flow_AddItem { itemId = new ValueInput<string>(id), itemCount = new ValueInput<int>(count) }.ChangeGameRes();

        private void ChangeGameRes()
        {
            Item given = instanceAsInput ? item?.value : new Item(itemId?.value, itemCount?.value ?? 1);
            if (given == null || !addToPlayer || MainGame.PlayerData == null) return;
            if (giveType == ItemGiveType.GiveToPlayer) MainGame.PlayerData.inventory?.AddItemToInventory(given);
            else MainGame.PlayerData.inventory?.RemoveItemById(given.id, given.Count);
        }
    }
}
