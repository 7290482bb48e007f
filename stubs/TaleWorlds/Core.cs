// 骑马与砍杀2：霸主（Mount & Blade II: Bannerlord）的替身：TaleWorlds.Core 中 mod 调用的部分。
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.Core
{
    public interface IGameStarter
    {
    }

    public abstract class GameType
    {
    }

    public class Game
    {
        public Game(GameType gameType, MBObjectManager objectManager)
        {
            GameType = gameType;
            ObjectManager = objectManager;
        }

        public static Game Current { get; set; }
        public GameType GameType { get; }
        public MBObjectManager ObjectManager { get; }
        public GameStateManager GameStateManager { get; } = new();
    }

    public abstract class GameState
    {
    }

    public class GameStateManager
    {
        private readonly Stack<GameState> _states = new();

        public GameState ActiveState => _states.Count > 0 ? _states.Peek() : null;

        /// <summary>
        /// Only constructs the state; PushState and PopState just change the stack and call no
        /// activation or deactivation hooks, which the game's GameStateManager runs on each state
        /// change.
        /// </summary>
        public T CreateState<T>() where T : GameState, new() => new T();

        public void PushState(GameState gameState) => _states.Push(gameState);

        public void PopState() => _states.Pop();
    }

    public class BasicCharacterObject : MBObjectBase
    {
        public TextObject Name { get; set; }
    }

    public class CharacterCode
    {
        /// <summary>
        /// Ignores the character and returns an empty code, unlike the game, which encodes the
        /// character's body and equipment into it.
        /// </summary>
        public static CharacterCode CreateFrom(BasicCharacterObject character) => new();
    }

    public class Banner
    {
    }

    // 图像只供游戏界面渲染，替身不显示图像
    public class ImageIdentifier
    {
        public ImageIdentifier(ItemObject item) { }
        public ImageIdentifier(CharacterCode characterCode) { }
        public ImageIdentifier(Banner banner) { }
    }

    public class WeaponComponentData
    {
    }

    public class ItemObject : MBObjectBase
    {
        public enum ItemTypeEnum
        {
            Invalid, Horse, OneHandedWeapon, TwoHandedWeapon, Polearm, Arrows, Bolts, Shield, Bow, Crossbow, Thrown,
            Goods, HeadArmor, BodyArmor, LegArmor, HandArmor, Pistol, Musket, Bullets, Animal, Book, ChestArmor, Cape, HorseHarness, Banner
        }

        private static readonly ItemTypeEnum[] WeaponTypes =
        {
            ItemTypeEnum.OneHandedWeapon, ItemTypeEnum.TwoHandedWeapon, ItemTypeEnum.Polearm, ItemTypeEnum.Bow, ItemTypeEnum.Crossbow,
            ItemTypeEnum.Thrown, ItemTypeEnum.Shield, ItemTypeEnum.Arrows, ItemTypeEnum.Bolts
        };

        public TextObject Name { get; set; }
        public ItemTypeEnum Type { get; set; }
        public int Value { get; set; }
        public bool IsCraftedByPlayer { get; set; }

        // 武器类物品有一个武器组件
        public MBReadOnlyList<WeaponComponentData> Weapons =>
            WeaponTypes.Contains(Type) ? new MBReadOnlyList<WeaponComponentData> { new WeaponComponentData() } : new MBReadOnlyList<WeaponComponentData>();
    }

    public readonly struct EquipmentElement
    {
        public EquipmentElement(ItemObject item) => Item = item;

        public ItemObject Item { get; }
    }

    public struct ItemRosterElement
    {
        public ItemRosterElement(ItemObject item, int amount)
        {
            EquipmentElement = new EquipmentElement(item);
            Amount = amount;
        }

        public EquipmentElement EquipmentElement { get; }
        public int Amount { get; set; }
    }

    public class SkillObject : MBObjectBase
    {
        public TextObject Name { get; set; }
    }

    public static class DefaultSkills
    {
        private static SkillObject Get(string id) => Game.Current.ObjectManager.GetObject<SkillObject>(id);

        public static SkillObject OneHanded => Get("OneHanded");
        public static SkillObject TwoHanded => Get("TwoHanded");
        public static SkillObject Polearm => Get("Polearm");
        public static SkillObject Bow => Get("Bow");
        public static SkillObject Crossbow => Get("Crossbow");
        public static SkillObject Throwing => Get("Throwing");
        public static SkillObject Riding => Get("Riding");
        public static SkillObject Athletics => Get("Athletics");
        public static SkillObject Crafting => Get("Crafting");
        public static SkillObject Scouting => Get("Scouting");
        public static SkillObject Tactics => Get("Tactics");
        public static SkillObject Roguery => Get("Roguery");
        public static SkillObject Charm => Get("Charm");
        public static SkillObject Leadership => Get("Leadership");
        public static SkillObject Trade => Get("Trade");
        public static SkillObject Steward => Get("Steward");
        public static SkillObject Medicine => Get("Medicine");
        public static SkillObject Engineering => Get("Engineering");
    }

    public class InquiryElement
    {
        /// <summary>
        /// The image argument is dropped here; the game's InquiryElement keeps it for display.
        /// </summary>
        public InquiryElement(object identifier, string title, ImageIdentifier imageIdentifier = null)
        {
            Identifier = identifier;
            Title = title;
        }

        public object Identifier { get; }
        public string Title { get; }
    }

    public class MultiSelectionInquiryData
    {
        /// <summary>
        /// isExitShown, the button texts, the sound path and the search flag are accepted but not
        /// kept, while the game's inquiry data stores them.
        /// </summary>
        public MultiSelectionInquiryData(string titleText, string descriptionText, List<InquiryElement> inquiryElements,
            bool isExitShown, int minSelectableOptionCount, int maxSelectableOptionCount, string affirmativeText,
            string negativeText, Action<List<InquiryElement>> affirmativeAction, Action<List<InquiryElement>> negativeAction,
            string soundEventPath = "", bool isSeachAvailable = false)
        {
            TitleText = titleText;
            DescriptionText = descriptionText;
            InquiryElements = inquiryElements;
            MinSelectableOptionCount = minSelectableOptionCount;
            MaxSelectableOptionCount = maxSelectableOptionCount;
            AffirmativeAction = affirmativeAction;
            NegativeAction = negativeAction;
        }

        public string TitleText { get; }
        public string DescriptionText { get; }
        public List<InquiryElement> InquiryElements { get; }
        public int MinSelectableOptionCount { get; }
        public int MaxSelectableOptionCount { get; }
        public Action<List<InquiryElement>> AffirmativeAction { get; }
        public Action<List<InquiryElement>> NegativeAction { get; }
    }

    public static class MBInformationManager
    {
        public static void ShowMultiSelectionInquiry(MultiSelectionInquiryData data, bool pauseGameActiveState = false, bool prioritize = false) =>
            InformationManager.ShowMultiSelection(data);
    }
}
