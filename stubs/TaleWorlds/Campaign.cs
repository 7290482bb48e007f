// 骑马与砍杀2：霸主（Mount & Blade II: Bannerlord）的替身：TaleWorlds.CampaignSystem 中 mod 调用的部分（战役、英雄、家族、王国、时间）。
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem
{
    public class Campaign : GameType
    {
        private readonly Dictionary<(Hero, Hero), int> _relations = new();
        private readonly HashSet<(IFaction, IFaction)> _wars = new();

        public static Campaign Current { get; set; }

        // 战役开始以来的小时数（从第 0 年算起）
        public static float CurrentTime => (float)Current.Hours;

        public double Hours { get; set; }
        public Hero MainHero { get; set; }
        public Hero OneToOneConversationHero { get; set; }
        public Dictionary<string, GameMenu> Menus { get; } = new();
        public GameMenu CurrentMenu { get; set; }
        public MbEvent<CampaignGameStarter> SessionLaunchedEvent { get; } = new();
        public GameModels Models { get; } = new();
        public SaveHandler SaveHandler { get; } = new();

        public IEnumerable<IFaction> Factions => Kingdom.All.Cast<IFaction>().Concat(Clan.All);

        public int GetRelation(Hero a, Hero b) => _relations.TryGetValue(Key(a, b), out var value) ? value : 0;

        public void SetRelation(Hero a, Hero b, int value) => _relations[Key(a, b)] = Math.Clamp(value, -100, 100);

        public void DeclareWar(IFaction a, IFaction b)
        {
            _wars.Add((a, b));
            _wars.Add((b, a));
        }

        public bool IsAtWar(IFaction a, IFaction b) => _wars.Contains((a, b));

        private static (Hero, Hero) Key(Hero a, Hero b) => string.CompareOrdinal(a.StringId, b.StringId) <= 0 ? (a, b) : (b, a);

        internal static MBObjectManager Objects => Game.Current.ObjectManager;
    }

    public class GameModels
    {
        public MapDistanceModel MapDistanceModel { get; } = new();
    }

    public class MapDistanceModel
    {
        public float GetDistance(MobileParty fromParty, Settlement toSettlement) => fromParty.Position2D.Distance(toSettlement.GatePosition);
    }

    public class SaveHandler
    {
        // 替身不存档
        public void SignalAutoSave() { }
    }

    public interface IDataStore
    {
    }

    public abstract class CampaignBehaviorBase
    {
        public abstract void RegisterEvents();

        public abstract void SyncData(IDataStore dataStore);
    }

    public class MbEvent<T>
    {
        private readonly List<Action<T>> _listeners = new();

        /// <summary>
        /// The owner argument is ignored in this stub, which keeps only the action; the game
        /// records the owner with each listener.
        /// </summary>
        public void AddNonSerializedListener(object owner, Action<T> action) => _listeners.Add(action);

        public void Invoke(T arg)
        {
            foreach (var listener in _listeners.ToList()) listener(arg);
        }
    }

    public static class CampaignEvents
    {
        public static MbEvent<CampaignGameStarter> OnSessionLaunchedEvent => Campaign.Current.SessionLaunchedEvent;
    }

    public class CampaignGameStarter : IGameStarter
    {
        public List<CampaignBehaviorBase> Behaviors { get; } = new();
        public List<ConversationSentence> Sentences { get; } = new();

        public void AddBehavior(CampaignBehaviorBase campaignBehavior) => Behaviors.Add(campaignBehavior);

        public void AddGameMenu(string menuId, string menuText, GameMenu.OnInitDelegate initDelegate)
        {
            var menu = GetMenu(menuId);
            menu.Text = menuText;
            menu.OnInit = initDelegate;
        }

        public void AddGameMenuOption(string menuId, string optionId, string optionText, GameMenuOption.OnConditionDelegate condition,
            GameMenuOption.OnConsequenceDelegate consequence, bool isLeave = false, int index = -1)
        {
            var options = GetMenu(menuId).Options;
            var option = new GameMenuOption(optionId, optionText, condition, consequence, isLeave);
            options.Insert(index < 0 || index > options.Count ? options.Count : index, option);
        }

        /// <summary>
        /// This stub ignores the clickable-condition and persuasion delegates, so a player line is
        /// never greyed out or tied to persuasion, unlike in the game.
        /// </summary>
        public ConversationSentence AddPlayerLine(string id, string inputToken, string outputToken, string text,
            ConversationSentence.OnConditionDelegate conditionDelegate, ConversationSentence.OnConsequenceDelegate consequenceDelegate,
            int priority = 100, ConversationSentence.OnClickableConditionDelegate clickableConditionDelegate = null,
            ConversationSentence.OnPersuasionOptionDelegate persuasionOptionDelegate = null) =>
            AddSentence(new ConversationSentence(id, inputToken, outputToken, text, true, conditionDelegate, consequenceDelegate, priority));

        /// <summary>
        /// The clickable-condition delegate is ignored here as well.
        /// </summary>
        public ConversationSentence AddDialogLine(string id, string inputToken, string outputToken, string text,
            ConversationSentence.OnConditionDelegate conditionDelegate, ConversationSentence.OnConsequenceDelegate consequenceDelegate,
            int priority = 100, ConversationSentence.OnClickableConditionDelegate clickableConditionDelegate = null) =>
            AddSentence(new ConversationSentence(id, inputToken, outputToken, text, false, conditionDelegate, consequenceDelegate, priority));

        private ConversationSentence AddSentence(ConversationSentence sentence)
        {
            Sentences.Add(sentence);
            return sentence;
        }

        private static GameMenu GetMenu(string menuId)
        {
            var menus = Campaign.Current.Menus;
            if (!menus.TryGetValue(menuId, out var menu)) menus[menuId] = menu = new GameMenu(menuId);
            return menu;
        }
    }

    public enum Occupation
    {
        NotAssigned, Wanderer, Lord, Merchant, Artisan
    }

    public interface IFaction
    {
        string StringId { get; }
        TextObject Name { get; }
        bool IsKingdomFaction { get; }
        bool IsMinorFaction { get; }
        Hero Leader { get; }
    }

    public class CultureObject : MBObjectBase
    {
        public TextObject Name { get; set; }
    }

    public class CharacterObject : BasicCharacterObject
    {
        public static MBReadOnlyList<CharacterObject> All => Campaign.Objects.GetObjectTypeList<CharacterObject>();

        public Hero HeroObject { get; set; }
        public bool IsHero => HeroObject != null;
        public bool IsSoldier { get; set; }
        public CultureObject Culture { get; set; }
        public int Level { get; set; }
    }

    public class Hero : MBObjectBase
    {
        private readonly Dictionary<TraitObject, int> _traits = new();
        private readonly Dictionary<SkillObject, int> _skills = new();

        public Hero(string stringId, TextObject name)
        {
            StringId = stringId;
            Name = name;
            CharacterObject = new CharacterObject { StringId = stringId, Name = name, HeroObject = this };
            HeroDeveloper = new HeroDeveloper();
        }

        public static Hero MainHero => Campaign.Current.MainHero;
        public static Hero OneToOneConversationHero => Campaign.Current.OneToOneConversationHero;
        public static MBReadOnlyList<Hero> AllAliveHeroes => new(Campaign.Objects.GetObjectTypeList<Hero>().Where(h => h.IsAlive));
        public static MBReadOnlyList<Hero> DeadOrDisabledHeroes => new(Campaign.Objects.GetObjectTypeList<Hero>().Where(h => !h.IsAlive));

        public TextObject Name { get; set; }
        public CharacterObject CharacterObject { get; }
        public HeroDeveloper HeroDeveloper { get; }
        public bool IsFemale { get; set; }
        public float Age { get; set; }
        public bool IsAlive { get; set; } = true;
        public Hero Spouse { get; set; }
        public MBList<Hero> Children { get; } = new();
        public Hero Father { get; set; }
        public Hero Mother { get; set; }
        public bool IsPregnant { get; set; }
        public int Gold { get; set; }
        public Occupation Occupation { get; set; }
        public Clan Clan { get; set; }
        public Clan CompanionOf { get; set; }
        public Settlement GovernorOf { get; set; }
        public Settlement CurrentSettlement { get; set; }
        public MobileParty PartyBelongedTo { get; set; }
        public PartyBase PartyBelongedToAsPrisoner { get; set; }
        public bool IsPrisoner { get; set; }
        public int HitPoints { get; set; } = 100;
        public int MaxHitPoints { get; set; } = 100;

        public bool IsWanderer => Occupation == Occupation.Wanderer;
        public bool IsLord => Occupation == Occupation.Lord;
        public bool IsChild => Age < 18f;
        public bool IsHumanPlayerCharacter => this == MainHero;

        public int GetRelation(Hero otherHero) => Campaign.Current.GetRelation(this, otherHero);

        public int GetTraitLevel(TraitObject trait) => _traits.TryGetValue(trait, out var level) ? level : 0;

        public void SetTraitLevel(TraitObject trait, int value) => _traits[trait] = value;

        public int GetSkillValue(SkillObject skill) => _skills.TryGetValue(skill, out var value) ? value : 0;

        public void SetSkillValue(SkillObject skill, int value) => _skills[skill] = value;

        public void AddSkillXp(SkillObject skill, float xpAmount) => HeroDeveloper.AddSkillXp(skill, xpAmount);
    }

    public class Clan : MBObjectBase, IFaction
    {
        public static Clan PlayerClan => Hero.MainHero?.Clan;
        public static MBReadOnlyList<Clan> All => Campaign.Objects.GetObjectTypeList<Clan>();

        public static Clan FindFirst(Predicate<Clan> predicate) => All.FirstOrDefault(c => predicate(c));

        public TextObject Name { get; set; }
        public Kingdom Kingdom { get; set; }
        public Hero Leader { get; private set; }
        public float Renown { get; set; }
        public float Influence { get; set; }
        public int Tier { get; set; }
        public bool IsEliminated { get; set; }
        public bool IsMinorFaction { get; set; }
        public bool IsKingdomFaction => false;
        public Banner Banner { get; } = new();

        public IFaction MapFaction => (IFaction)Kingdom ?? this;
        public MBReadOnlyList<Hero> Heroes => new(Hero.AllAliveHeroes.Where(h => h.Clan == this));

        public void SetLeader(Hero leader) => Leader = leader;

        public void AddRenown(float value, bool shouldNotify = true) => Renown += value;

        public bool IsAtWarWith(IFaction other) => Campaign.Current.IsAtWar(MapFaction, other is Clan clan ? clan.MapFaction : other);
    }

    public class Kingdom : MBObjectBase, IFaction
    {
        public static MBReadOnlyList<Kingdom> All => Campaign.Objects.GetObjectTypeList<Kingdom>();

        public TextObject Name { get; set; }
        public Clan RulingClan { get; set; }
        public Hero Leader => RulingClan?.Leader;
        public bool IsKingdomFaction => true;
        public bool IsMinorFaction => false;

        public MBReadOnlyList<Hero> Lords =>
            new(Campaign.Objects.GetObjectTypeList<Hero>().Where(h => h.IsLord && h.Clan?.Kingdom == this));
    }

    public readonly struct CampaignTime
    {
        public const int DaysInYear = 84;
        public const int DaysInSeason = 21;

        private readonly double _hours;

        public CampaignTime(double hours) => _hours = hours;

        public enum Seasons
        {
            Spring, Summer, Autumn, Winter
        }

        public static CampaignTime Now => new(Campaign.Current.Hours);

        private long Days => (long)(_hours / 24);
        public int GetYear => (int)(Days / DaysInYear);

        // 一年中的第几天，从 1 开始
        public int GetDayOfYear => (int)(Days % DaysInYear) + 1;
        public Seasons GetSeasonOfYear => (Seasons)((GetDayOfYear - 1) / DaysInSeason);
    }
}
