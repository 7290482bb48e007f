// 骑马与砍杀2：霸主（Mount & Blade II: Bannerlord）的替身：TaleWorlds.CampaignSystem 各子命名空间中 mod 调用的部分
// （菜单、对话句、动作、角色成长、名册、定居点、部队与部队界面）。
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem.GameMenus
{
    public class MenuCallbackArgs
    {
        public GameMenuOption.LeaveType optionLeaveType;
    }

    public class GameMenu
    {
        public delegate void OnInitDelegate(MenuCallbackArgs args);

        public GameMenu(string stringId) => StringId = stringId;

        public string StringId { get; }
        public string Text { get; set; }
        public OnInitDelegate OnInit { get; set; }
        public List<GameMenuOption> Options { get; } = new();

        public static void SwitchToMenu(string menuId)
        {
            var menu = Campaign.Current.Menus[menuId];
            Campaign.Current.CurrentMenu = menu;
            menu.OnInit?.Invoke(new MenuCallbackArgs());
        }
    }

    public class GameMenuOption
    {
        public enum LeaveType
        {
            Default, Submenu, Conversation, Leave
        }

        public delegate bool OnConditionDelegate(MenuCallbackArgs args);

        public delegate void OnConsequenceDelegate(MenuCallbackArgs args);

        /// <summary>
        /// isLeave is accepted but not stored, so options in this stub carry no leave flag, unlike
        /// the game's GameMenuOption, which keeps it.
        /// </summary>
        public GameMenuOption(string id, string text, OnConditionDelegate condition, OnConsequenceDelegate consequence, bool isLeave)
        {
            Id = id;
            Text = text;
            Condition = condition;
            Consequence = consequence;
        }

        public string Id { get; }
        public string Text { get; }
        public OnConditionDelegate Condition { get; }
        public OnConsequenceDelegate Consequence { get; }
    }
}

namespace TaleWorlds.CampaignSystem.Conversation
{
    public class ConversationSentence
    {
        public delegate bool OnConditionDelegate();

        public delegate void OnConsequenceDelegate();

        public delegate bool OnClickableConditionDelegate(out TextObject explanation);

        public delegate object OnPersuasionOptionDelegate();

        public ConversationSentence(string id, string inputToken, string outputToken, string text, bool isPlayer,
            OnConditionDelegate condition, OnConsequenceDelegate consequence, int priority)
        {
            Id = id;
            InputToken = inputToken;
            OutputToken = outputToken;
            Text = text;
            IsPlayer = isPlayer;
            Condition = condition;
            Consequence = consequence;
            Priority = priority;
        }

        public string Id { get; }
        public string InputToken { get; }
        public string OutputToken { get; }
        public string Text { get; }
        public bool IsPlayer { get; }
        public OnConditionDelegate Condition { get; }
        public OnConsequenceDelegate Consequence { get; }
        public int Priority { get; }
    }
}

namespace TaleWorlds.CampaignSystem.Actions
{
    public static class ChangeRelationAction
    {
        public static void ApplyPlayerRelation(Hero gainedRelationWith, int relation, bool affectRelatives = true, bool showQuickNotification = true) =>
            Campaign.Current.SetRelation(Hero.MainHero, gainedRelationWith, Hero.MainHero.GetRelation(gainedRelationWith) + relation);
    }

    public static class GiveGoldAction
    {
        public static void ApplyBetweenCharacters(Hero giverHero, Hero recipientHero, int amount, bool disableNotification = false)
        {
            if (giverHero != null) giverHero.Gold -= amount;
            if (recipientHero != null) recipientHero.Gold += amount;
        }
    }

    public static class ChangeOwnerOfSettlementAction
    {
        /// <summary>
        /// Only the owner clan changes in this stub; the game also sets the owning hero and raises
        /// a settlement-owner-changed event.
        /// </summary>
        public static void ApplyByDefault(Hero hero, Settlement settlement) => settlement.OwnerClan = hero.Clan;
    }

    public static class KillCharacterAction
    {
        /// <summary>
        /// This stub only marks the victim dead and ignores the killer and notification flag; the
        /// game also removes the hero from its party and raises a hero-killed event.
        /// </summary>
        public static void ApplyByMurder(Hero victim, Hero killer = null, bool showNotification = true) => victim.IsAlive = false;
    }

    public static class ChangeKingdomAction
    {
        /// <summary>
        /// Only the clan's kingdom field is set here; the game also updates the clan's wars and
        /// raises a kingdom-change event.
        /// </summary>
        public static void ApplyByJoinToKingdom(Clan clan, Kingdom newKingdom, bool showNotification = true) => clan.Kingdom = newKingdom;
    }

    public static class MarriageAction
    {
        /// <summary>
        /// This stub only links the two spouses; the game also moves one hero into the other's clan
        /// and sends a notification.
        /// </summary>
        public static void Apply(Hero firstHero, Hero secondHero, bool showNotification = true)
        {
            firstHero.Spouse = secondHero;
            secondHero.Spouse = firstHero;
        }
    }
}

namespace TaleWorlds.CampaignSystem.CharacterDevelopment
{
    public class TraitObject : MBObjectBase
    {
        public TextObject Name { get; set; }
    }

    public class PerkObject : MBObjectBase
    {
        public static MBReadOnlyList<PerkObject> All => Campaign.Objects.GetObjectTypeList<PerkObject>();

        public TextObject Name { get; set; }
    }

    public class HeroDeveloper
    {
        private readonly Dictionary<SkillObject, float> _skillXp = new();
        public int UnspentAttributePoints { get; set; }
        public int UnspentFocusPoints { get; set; }
        public HashSet<PerkObject> Perks { get; } = new();

        public void AddPerk(PerkObject perk) => Perks.Add(perk);

        /// <summary>
        /// Raw XP is added unscaled and the skill value never rises, unlike the game, which scales
        /// XP by a learning factor and levels the skill up.
        /// </summary>
        public void AddSkillXp(SkillObject skill, float rawXp) => _skillXp[skill] = GetSkillXp(skill) + rawXp;

        public float GetSkillXp(SkillObject skill) => _skillXp.TryGetValue(skill, out var xp) ? xp : 0f;
    }
}

namespace TaleWorlds.CampaignSystem.Roster
{
    public class ItemRoster : IEnumerable<ItemRosterElement>
    {
        private readonly List<ItemRosterElement> _items = new();

        public int AddToCounts(ItemObject item, int number)
        {
            int index = _items.FindIndex(e => e.EquipmentElement.Item == item);
            if (index < 0)
            {
                if (number <= 0) return -1;
                _items.Add(new ItemRosterElement(item, number));
                return _items.Count - 1;
            }
            var element = _items[index];
            element.Amount += number;
            if (element.Amount <= 0) _items.RemoveAt(index);
            else _items[index] = element;
            return index;
        }

        public IEnumerator<ItemRosterElement> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TroopRosterElement
    {
        public CharacterObject Character { get; init; }
        public int Number { get; set; }
    }

    public class TroopRoster
    {
        private readonly List<TroopRosterElement> _troops = new();

        public static TroopRoster CreateDummyTroopRoster() => new();

        public int Count => _troops.Count;
        public int TotalManCount => _troops.Sum(t => t.Number);
        public IReadOnlyList<TroopRosterElement> Troops => _troops;

        public CharacterObject GetCharacterAtIndex(int index) => _troops[index].Character;

        public int GetTroopCount(CharacterObject troop) => _troops.FirstOrDefault(t => t.Character == troop)?.Number ?? 0;

        public int GetElementNumber(CharacterObject troop) => GetTroopCount(troop);

        public void AddToCounts(CharacterObject character, int count)
        {
            var element = _troops.FirstOrDefault(t => t.Character == character);
            if (element == null)
            {
                if (count <= 0) return;
                _troops.Add(element = new TroopRosterElement { Character = character });
            }
            element.Number += count;
            if (element.Number <= 0) _troops.Remove(element);
        }
    }

    public class FlattenedTroopRoster
    {
    }
}

namespace TaleWorlds.CampaignSystem.Settlements
{
    public class Settlement : MBObjectBase
    {
        public static MBReadOnlyList<Settlement> All => Campaign.Objects.GetObjectTypeList<Settlement>();

        public static Settlement Find(string idString) => All.FirstOrDefault(s => s.StringId == idString);

        public TextObject Name { get; set; }
        public bool IsTown { get; set; }
        public bool IsCastle { get; set; }
        public bool IsVillage { get; set; }
        public Clan OwnerClan { get; set; }
        public Vec2 GatePosition { get; set; }
    }
}

namespace TaleWorlds.CampaignSystem.Encounters
{
    public class MapEvent
    {
    }
}

namespace TaleWorlds.CampaignSystem.Party
{
    public class PartyBase
    {
        public PartyBase(MobileParty mobileParty) => MobileParty = mobileParty;

        public static PartyBase MainParty => MobileParty.MainParty?.Party;

        public MobileParty MobileParty { get; }
        public ItemRoster ItemRoster { get; } = new();
        public TroopRoster MemberRoster { get; } = new();
        public Hero LeaderHero => MobileParty?.LeaderHero;

        public void AddMember(CharacterObject element, int numberToAdd) => MemberRoster.AddToCounts(element, numberToAdd);
    }

    public class MobileParty : MBObjectBase
    {
        public MobileParty(string stringId)
        {
            StringId = stringId;
            Party = new PartyBase(this);
        }

        public static MobileParty MainParty => Hero.MainHero?.PartyBelongedTo;
        public static MBReadOnlyList<MobileParty> All => Campaign.Objects.GetObjectTypeList<MobileParty>();

        public PartyBase Party { get; }
        public ItemRoster ItemRoster => Party.ItemRoster;
        public TroopRoster MemberRoster => Party.MemberRoster;
        public Hero LeaderHero { get; set; }
        public bool IsActive { get; private set; } = true;
        public bool IsMainParty => this == MainParty;
        public bool IsVisible { get; set; } = true;
        public float Morale { get; set; } = 50f;
        public MapEvent MapEvent { get; set; }
        public Vec2 Position2D { get; set; }

        /// <summary>
        /// insertAtFront is ignored in this stub, so a new troop is appended like any other add.
        /// </summary>
        public void AddElementToMemberRoster(CharacterObject element, int numberToAdd, bool insertAtFront = false)
        {
            MemberRoster.AddToCounts(element, numberToAdd);
            if (element.IsHero) element.HeroObject.PartyBelongedTo = this;
        }

        // 解散部队：成员英雄离队，部队从世界中移除
        public void RemoveParty()
        {
            IsActive = false;
            foreach (var troop in MemberRoster.Troops.Where(t => t.Character.IsHero && t.Character.HeroObject.PartyBelongedTo == this))
                troop.Character.HeroObject.PartyBelongedTo = null;
            Campaign.Objects.Unregister(this);
        }
    }

    public enum PartyScreenMode
    {
        Normal, TroopsManage
    }

    public delegate bool IsTroopTransferableDelegate(CharacterObject character, PartyScreenLogic.TroopType type, PartyScreenLogic.PartyRosterSide side, PartyBase leftOwnerParty);

    public delegate bool PartyPresentationDoneButtonDelegate(TroopRoster leftMemberRoster, TroopRoster leftPrisonRoster, TroopRoster rightMemberRoster,
        TroopRoster rightPrisonRoster, FlattenedTroopRoster takenPrisonerRoster, FlattenedTroopRoster releasedPrisonerRoster, bool isForced,
        PartyBase leftParty = null, PartyBase rightParty = null);

    public delegate Tuple<bool, TextObject> PartyPresentationDoneButtonConditionDelegate(TroopRoster leftMemberRoster, TroopRoster leftPrisonRoster,
        TroopRoster rightMemberRoster, TroopRoster rightPrisonRoster, int leftLimitNum, int rightLimitNum);

    public delegate bool PartyPresentationCancelButtonActivateDelegate();

    public delegate void PartyPresentationCancelButtonDelegate();

    public delegate void PartyScreenClosedDelegate(PartyBase leftOwnerParty, TroopRoster leftMemberRoster, TroopRoster leftPrisonRoster,
        PartyBase rightOwnerParty, TroopRoster rightMemberRoster, TroopRoster rightPrisonRoster, bool fromCancel);

    public class PartyScreenLogicInitializationData
    {
        public PartyBase LeftOwnerParty;
        public PartyBase RightOwnerParty;
        public TroopRoster LeftMemberRoster;
        public TroopRoster LeftPrisonerRoster;
        public TroopRoster RightMemberRoster;
        public TroopRoster RightPrisonerRoster;
        public Hero LeftLeaderHero;
        public Hero RightLeaderHero;
        public int LeftPartyMembersSizeLimit;
        public int LeftPartyPrisonersSizeLimit;
        public int RightPartyMembersSizeLimit;
        public int RightPartyPrisonersSizeLimit;
        public TextObject LeftPartyName;
        public TextObject RightPartyName;
        public TextObject Header;
        public IsTroopTransferableDelegate TroopTransferableDelegate;
        public PartyPresentationDoneButtonDelegate PartyPresentationDoneButtonDelegate;
        public PartyPresentationDoneButtonConditionDelegate PartyPresentationDoneButtonConditionDelegate;
        public PartyPresentationCancelButtonActivateDelegate PartyPresentationCancelButtonActivateDelegate;
        public PartyPresentationCancelButtonDelegate PartyPresentationCancelButtonDelegate;
        public PartyScreenClosedDelegate PartyScreenClosedDelegate;
        public bool IsDismissMode;
        public bool IsTroopUpgradesDisabled;
        public bool TransferHealthiesGetWoundedsFirst;
        public bool ShowProgressBar;
        public PartyScreenLogic.TransferState MemberTransferState;
        public PartyScreenLogic.TransferState PrisonerTransferState;
        public PartyScreenLogic.TransferState AccompanyingTransferState;
    }

    public class PartyScreenLogic
    {
        public enum TransferState
        {
            NotTransferable, Transferable
        }

        public enum TroopType
        {
            Member, Prisoner
        }

        public enum PartyRosterSide
        {
            Left, Right
        }

        public PartyScreenLogicInitializationData Data { get; private set; }

        public void Initialize(PartyScreenLogicInitializationData initializationData) => Data = initializationData;

        // 在两侧名册之间移动部队：须可转移（委托）且不超过右侧人数上限
        public bool TransferTroop(CharacterObject troop, int count, PartyRosterSide fromSide)
        {
            var from = fromSide == PartyRosterSide.Left ? Data.LeftMemberRoster : Data.RightMemberRoster;
            var to = fromSide == PartyRosterSide.Left ? Data.RightMemberRoster : Data.LeftMemberRoster;
            if (count <= 0 || from.GetTroopCount(troop) < count) return false;
            if (Data.MemberTransferState == TransferState.NotTransferable) return false;
            if (Data.TroopTransferableDelegate != null && !Data.TroopTransferableDelegate(troop, TroopType.Member, fromSide, Data.LeftOwnerParty)) return false;
            if (fromSide == PartyRosterSide.Left && Data.RightMemberRoster.TotalManCount + count > Data.RightPartyMembersSizeLimit) return false;
            from.AddToCounts(troop, -count);
            to.AddToCounts(troop, count);
            return true;
        }

        public bool DoneLogic() =>
            Data.PartyPresentationDoneButtonDelegate?.Invoke(Data.LeftMemberRoster, Data.LeftPrisonerRoster, Data.RightMemberRoster,
                Data.RightPrisonerRoster, new FlattenedTroopRoster(), new FlattenedTroopRoster(), false, Data.LeftOwnerParty, Data.RightOwnerParty) ?? true;

        public void Cancel() => Data.PartyPresentationCancelButtonDelegate?.Invoke();
    }

    public class PartyScreenManager
    {
        // 两个字段由 mod 以反射设置
#pragma warning disable CS0169, CS0649
        private PartyScreenLogic _partyScreenLogic;
        private PartyScreenMode _currentMode;
#pragma warning restore CS0169, CS0649

        public static PartyScreenManager Instance { get; } = new();
        public static PartyScreenLogic PartyScreenLogic => Instance._partyScreenLogic;
    }
}

namespace TaleWorlds.CampaignSystem.GameState
{
    public class PartyState : TaleWorlds.Core.GameState
    {
        public PartyScreenLogic PartyScreenLogic { get; private set; }

        public void InitializeLogic(PartyScreenLogic partyScreenLogic) => PartyScreenLogic = partyScreenLogic;
    }
}

namespace TaleWorlds.CampaignSystem.Extensions
{
    public static class Items
    {
        public static MBReadOnlyList<ItemObject> All => Campaign.Objects.GetObjectTypeList<ItemObject>();
    }
}

