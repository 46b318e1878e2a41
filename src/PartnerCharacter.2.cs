/*
 * Holds one character's game-side state as a serializable record: name, inventories, overhead
 * items, resources, energy, stamina and health, pinned items, customization, and an optional
 * position with its scene id.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LazyBearTechnology;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// The partner's game-side state, copied between the two games.
    /// </summary>
    [Serializable]
    public class PartnerCharacter
    {
        /// <summary>
        /// Set to 1 in every new instance.
        /// </summary>
        public int version = 1;

        public string name;
        public Inventory inventory;
        public Inventory toolBeltInventory;
        public List<Item> overheadItems;
        public GameRes res;
        public EnergySystem energySystem;
        public StaminaSystem staminaSystem;
        public HPComponent hpComponent;
        public string[] pinnedItems;
        public PlayerCustomizationData customization;
        // Where the character is.
        public bool hasPosition;
        public float posX;
        public float posY;
        public float posZ;
        public string sceneId;
    }
}
