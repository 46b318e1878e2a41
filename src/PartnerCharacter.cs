/*
 * A serializable record of everything saved for one partner character.
 */
using System;
using System.Collections.Generic;

namespace GK2Coop
{
    [Serializable]
    public class PartnerCharacter
    {
        /// <summary>
        /// Every new instance starts at version 1.
        /// </summary>
        public int version = 1;
        public string name;
        public Inventory inventory;
        public Inventory toolBeltInventory;
        public List<Item> overheadItems;
        public LazyBearTechnology.GameRes res;
        public EnergySystem energySystem;
        public StaminaSystem staminaSystem;
        public HPComponent hpComponent;
        public string[] pinnedItems;
        public PlayerCustomizationData customization;
        /// <summary>
        /// When hasPosition is false, posX, posY and posZ hold no saved position.
        /// </summary>
        public bool hasPosition;
        public float posX, posY, posZ;
        public string sceneId;
        public string lightPreset;
        /// <summary>
        /// Talents are stored as one string.
        /// </summary>
        public string talents;
        public List<PinnedRecipeData> pinnedRecipes;
    }
}
