// Stand-in of the game's own assembly (not the real game): knowledge, tech, perks, talents, quests and achievements.
using System;
using System.Collections.Generic;
using System.Linq;
using LazyBearTechnology;

public class AchievementsSystem
{
    public class AchievementData
    {
        public string id;
        public int countProgress;
        public bool isCompleted;
        public bool isPlatformProgressCalled;
        public bool isPlatformUnlockCalled;
        public AchievementData(string id) { this.id = id; }
    }

    public List<AchievementData> achievementDatas = new List<AchievementData>();
    public static AchievementsSystem Instance => MainGame.Instance?.GameSave?.achievementsSystem;

    private AchievementData Get(string id)
    {
        var data = achievementDatas.FirstOrDefault(a => a.id == id);
        if (data == null) achievementDatas.Add(data = new AchievementData(id));
        return data;
    }
    public bool IsCompleted(string achievementId) => achievementDatas.Any(a => a.id == achievementId && a.isCompleted);
    public void Unlock(string achievementId) => Get(achievementId).isCompleted = true;
    public void TriggerCountable(string trigger, int countProgress) => Get(trigger).countProgress += countProgress;
}

[Serializable]
public class TechDef
{
    public string id;
    public TechState techState;
    public bool enoughResources = true;
    public List<LazyExpression> expressionsAfterUnlock = new List<LazyExpression>();
    public TechState TechState => techState;
    public bool EnoughResources => enoughResources;
    public bool Unlock(bool free)
    {
        if (techState == TechState.Unlocked) return false;
        techState = TechState.Unlocked;
        var knowledge = MainGame.Instance?.GameSave?.knowledgeSystem;
        if (knowledge != null && !knowledge.unlockedTechs.Contains(id)) knowledge.unlockedTechs.Add(id);
        return true;
    }
}

[Serializable]
public class KnowledgeSystem
{
    public List<string> unlockedCrafts = new List<string>();
    public List<string> oneTimeCompletedCrafts = new List<string>();
    public List<string> unlockedBuildings = new List<string>();
    public List<string> unlockedTownBuildings = new List<string>();
    public List<string> lockedTownBuildings = new List<string>();
    public List<string> unlockedAlchemyFormulas = new List<string>();
    public List<string> unlockedPhrases = new List<string>();
    public List<string> blackListPhrases = new List<string>();
    public List<string> revealedTechs = new List<string>();
    public List<string> unlockedTechs = new List<string>();
    public List<string> discoveredAlchemyMixes = new List<string>();
    public List<ItemType> unlockedOrgans = new List<ItemType>();
    public List<TechTreeTab> unlockedTechTabs = new List<TechTreeTab>();
    public List<CharacterWindowData.CharPage> unlockedCharTabs = new List<CharacterWindowData.CharPage>();
    public List<string> calls = new List<string>();
    public List<string> knownMapZones = new List<string>();
    public List<string> visitedWorldZones = new List<string>();

    private static void AddOnce(List<string> list, string id) { if (id != null && !list.Contains(id)) list.Add(id); }

    public bool IsTechUnlocked(string techId) => unlockedTechs.Contains(techId);
    public bool IsOneTimeCraftCompleted(CraftDefBase craftDef) => craftDef != null && oneTimeCompletedCrafts.Contains(craftDef.id);
    public void RevealTech(string techId) => AddOnce(revealedTechs, techId);
    public void UnlockCraft(string craftId) => AddOnce(unlockedCrafts, craftId);
    public void CompleteOneTimeCraft(CraftDefBase craftDef) => AddOnce(oneTimeCompletedCrafts, craftDef?.id);
    public void UnlockBuilding(string buildingId) => AddOnce(unlockedBuildings, buildingId);
    public void UnlockTownBuilding(string buildingId)
    {
        AddOnce(unlockedTownBuildings, buildingId);
        lockedTownBuildings.Remove(buildingId);
    }
    public void UnlockAlchemyFormula(string id) => AddOnce(unlockedAlchemyFormulas, id);
    public void DiscoverAlchemyMix(AlchemyMixDef mix) => AddOnce(discoveredAlchemyMixes, mix?.id);
    public void UnlockOrgan(ItemType organ) { if (!unlockedOrgans.Contains(organ)) unlockedOrgans.Add(organ); }
    public void UnlockTechTab(TechTreeTab tab) { if (!unlockedTechTabs.Contains(tab)) unlockedTechTabs.Add(tab); }
    public void LockTechTab(TechTreeTab tab) => unlockedTechTabs.Remove(tab);
    public void UnlockCharTab(CharacterWindowData.CharPage page) { if (!unlockedCharTabs.Contains(page)) unlockedCharTabs.Add(page); }
    public void LockCharTab(CharacterWindowData.CharPage page) => unlockedCharTabs.Remove(page);

    public void UnlockVendorForOrders(string id) => calls.Add("UnlockVendorForOrders:" + id);
    public void UnlockTalentBranch(string id) => calls.Add("UnlockTalentBranch:" + id);
    public void AddPhraseToBlackList(string id) => AddOnce(blackListPhrases, id);
    public void RemovePhraseFromBlackList(string id) => blackListPhrases.Remove(id);
    public void UnlockPhrase(string id) => AddOnce(unlockedPhrases, id);
    public void RemoveTech(string id) { unlockedTechs.Remove(id); revealedTechs.Remove(id); }
    public void HideTech(string id) => revealedTechs.Remove(id);
    public void UnlockMapFightIcon(string id) => calls.Add("UnlockMapFightIcon:" + id);
    public void LockMapFightIcon(string id) => calls.Add("LockMapFightIcon:" + id);
    public void UnlockMapDayIcon(string id) => calls.Add("UnlockMapDayIcon:" + id);
    public void LockMapDayIcon(string id) => calls.Add("LockMapDayIcon:" + id);
    public void RemoveUnlockedCraft(string id) => unlockedCrafts.Remove(id);
    public void LockTownBuilding(string id) { AddOnce(lockedTownBuildings, id); unlockedTownBuildings.Remove(id); }
    public void BlackListCraft(string id) => calls.Add("BlackListCraft:" + id);
    public void RemoveCraftFromBlackList(string id) => calls.Add("RemoveCraftFromBlackList:" + id);
    public void LockBuilding(string id) => unlockedBuildings.Remove(id);
    public void RevealTalentLevelUp(string id) => calls.Add("RevealTalentLevelUp:" + id);
    public void RevealInspiration(string id) => calls.Add("RevealInspiration:" + id);
}

[Serializable]
public class PerkDef
{
    public string id;
    public PerkType perkType;
    public float duration;
    public bool IsFertilizerPerk;
    public GameRes setGameResOnAdd = new GameRes();
    public GameRes addGameResOnAdd = new GameRes();
    public List<LazyExpression> onAddExpressions = new List<LazyExpression>();
    public float craftMasteryBonus, craftStartTicks, craftTotalProgressTicksBonus, energyAdd, insanityAdd;
}

[Serializable]
public class PerkData
{
    public string id;
    public float currentDuration;
    public PerkData() { }
    public PerkData(string id) { this.id = id; }
    public PerkDef Definition => GameBalance.Me?.GetDataOrNull<PerkDef>(id);
}

[Serializable]
public class PerkSystemData
{
    public List<PerkData> activePerks = new List<PerkData>();
    public event Action OnUpdated;
    public bool HasPerk(string id) => activePerks.Any(p => p?.id == id);
    public void AddPerk(string id)
    {
        activePerks.Add(new PerkData(id) { currentDuration = GameBalance.Me?.GetDataOrNull<PerkDef>(id)?.duration ?? 0f });
        NotifyUpdated();
    }
    public void RemovePerk(PerkData perk, bool canOverride)
    {
        activePerks.Remove(perk);
        NotifyUpdated();
    }
    public void RemovePerk(string id, bool canOverride)
    {
        activePerks.RemoveAll(p => p?.id == id);
        NotifyUpdated();
    }
    public void NotifyUpdated() => OnUpdated?.Invoke();
}

[Serializable] public class TalentDef { public string id; }

[Serializable]
public class TalentLevelUpDef
{
    public enum State { Locked, Available, Purchased }
    public string id;
    public string talentId;
    public string linkedPerk;
    public bool availableAtStart;
    public bool isZombiePerk;
    public int talentValueAdd;
    public int talentExpPointsPrice;
    public List<LazyExpression> expressionsOnBuy = new List<LazyExpression>();
}

[Serializable]
public class TalentData
{
    public string id;
    public int curExp;
    public int curTalentLevel;
    public int curTalentValue;
    public int talentExpPoints;
    public bool isInspirationActionIndicatorBlocked;
    public List<string> studiedLevelUps = new List<string>();
    public List<InspirationProgressData> inspirationsProgression = new List<InspirationProgressData>();
}

[Serializable]
public class TalentSystemData
{
    public List<TalentData> talentData = new List<TalentData>();

    public TalentData GetTalentBranch(string talentId) => talentData.FirstOrDefault(t => t?.id == talentId);
    public bool CanPurchaseLevel(string talentLevelId, out TalentData branch)
    {
        var def = GameBalance.Me?.GetDataOrNull<TalentLevelUpDef>(talentLevelId);
        branch = def == null ? null : GetTalentBranch(def.talentId);
        return branch != null && !branch.studiedLevelUps.Contains(talentLevelId) && branch.talentExpPoints >= def.talentExpPointsPrice;
    }
    public bool PurchaseLevel(string talentLevelId, bool free)
    {
        if (!CanPurchaseLevel(talentLevelId, out TalentData branch) && !(free && branch != null)) return false;
        var def = GameBalance.Me.GetDataOrNull<TalentLevelUpDef>(talentLevelId);
        if (!free) branch.talentExpPoints -= def.talentExpPointsPrice;
        branch.studiedLevelUps.Add(talentLevelId);
        branch.curTalentValue += def.talentValueAdd;
        return true;
    }
    public bool AddTalentValue(string talentId, int value)
    {
        TalentData branch = GetTalentBranch(talentId);
        if (branch == null) return false;
        branch.curTalentValue += value;
        return true;
    }
    public void AddToInspiration(string inspirationId, int counterToAdd)
    {
        foreach (TalentData t in talentData)
            foreach (InspirationProgressData p in t.inspirationsProgression.Where(p => p?.id == inspirationId))
                p.currentValue += counterToAdd;
    }
    public void PurchaseInspiration(string inspirationId)
    {
        foreach (TalentData t in talentData)
            foreach (InspirationProgressData p in t.inspirationsProgression.Where(p => p?.id == inspirationId))
                p.level++;
    }
}

[Serializable]
public class QuestCheck
{
    public bool hasTrigger;
    public string triggerId;
    public GlobalEventsSystem.Event.Type triggerType;
}

[Serializable]
public class QuestData
{
    public string id;
    public QuestStatus status;
    public bool isHidden;
    public bool isUnknown;
    public QuestCheck finishCheck = new QuestCheck();
    public List<LazyExpression> startExpressions = new List<LazyExpression>();   // the definition's scripts run when it starts
    public QuestData Definition => GameBalance.Me?.GetDataOrNull<QuestData>(id);
    public void Start()
    {
        status = QuestStatus.IN_PROGRESS;
        foreach (var script in Definition?.startExpressions ?? new List<LazyExpression>()) script?.Evaluate();
    }
    public void FailedStart() => status = QuestStatus.NONE;
    public void Await() => status = QuestStatus.WAITING;
    public void Complete() => status = QuestStatus.DONE;
    public void Cancel() => status = QuestStatus.Canceled;
    public void ResetToAvailable() => status = QuestStatus.NOT_STARTED;
}

[Serializable]
public class QuestCollection
{
    public List<QuestData> quests = new List<QuestData>();
    public Dictionary<string, QuestData> questsCache = new Dictionary<string, QuestData>();
}

[Serializable]
public class QuestSystemData
{
    public QuestCollection questCollection = new QuestCollection();
    public Action<QuestData> OnQuestStarted;
    public Action<QuestData> OnQuestCompleted;
    public Action<QuestData> OnQuestCanceled;

    private QuestData Find(string id)
    {
        var quest = questCollection.quests.FirstOrDefault(q => q?.id == id);
        if (quest == null)
        {
            questCollection.quests.Add(quest = new QuestData { id = id });
            questCollection.questsCache[id] = quest;
        }
        return quest;
    }
    public void StartQuest(string questId) { var q = Find(questId); q.Start(); OnQuestStarted?.Invoke(q); }
    public void OnStartFailed(string questId) => Find(questId).FailedStart();
    public void AwaitQuest(string questId) => Find(questId).Await();
    public void CompleteQuest(string questId) { var q = Find(questId); q.Complete(); OnQuestCompleted?.Invoke(q); }
    public void CancelQuest(string questId) { var q = Find(questId); q.Cancel(); OnQuestCanceled?.Invoke(q); }
    public void ResetQuestToAvailable(string questId) => Find(questId).ResetToAvailable();
}
