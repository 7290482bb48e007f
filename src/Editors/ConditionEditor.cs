/*
 * Edits the list of trigger conditions on one ConversationLine through a loop of in-game inquiry
 * popups. ShowConditionTypeMenu offers every condition type, and ConfigureCondition and
 * PromptForConditionValue route the chosen type to a picker or a text prompt. Each picker stores
 * its result through UpdateCondition and then reopens the type menu, so the loop ends only when
 * the user picks Done or cancels the type menu; that is when the caller's onComplete action runs.
 * PlayerHasTroop takes a separate path: it pushes a party screen whose static done and cancel
 * delegates find the editor again through the static _currentInstance field and the callback kept
 * in _onCompleteCallback. Every value is stored as a string, and compound values are joined with a
 * colon, such as a troop id and a count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DialogueEditor.Conditions;
using DialogueEditor.Helpers;
using DialogueEditor.XmlModel;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace DialogueEditor.Editors
{
    /// <summary>
    /// Holds no state of its own besides the edited line; the two static fields carry context
    /// across the party screen, whose done, cancel and transfer delegates here are static methods
    /// or lambdas without access to an instance.
    /// </summary>
    public class ConditionEditor
    {
        /// <summary>
        /// The line whose Conditions list the instance methods read and rewrite in place; those
        /// methods call Any, All, Clear and RemoveAll on it directly, so they assume the list is
        /// not null.
        /// </summary>
        private readonly ConversationLine _currentLine;
        /// <summary>
        /// Completion action saved when the troop screen opens, because the party screen's static
        /// done and cancel delegates have no other way to reach the onComplete that was passed to
        /// OpenTroopConditionScreen.
        /// </summary>
        private static Action _onCompleteCallback;
        /// <summary>
        /// Overwritten by each constructor call, so the static party screen delegates act on
        /// whichever editor was constructed last, not necessarily the one that opened the screen.
        /// </summary>
        private static ConditionEditor _currentInstance;

        public ConditionEditor(ConversationLine line)
        {
            // A null line throws here, before any menu can be shown or any static field is
            // changed.
            _currentLine = line ?? throw new ArgumentNullException(nameof(line));
            _currentInstance = this;
        }

        /// <summary>
        /// Hub of the editing loop: every picker reopens this menu after it stores or rejects a
        /// value, passing onComplete along unchanged, so onComplete runs only from the Done choice
        /// or from this menu's cancel button.
        /// </summary>
        public void ShowConditionTypeMenu(Action onComplete)
        {
            // Each element's Identifier is the type string that gets stored on the line, and the
            // second argument is the label shown. Done is a control choice that is never stored,
            // while None is stored as a placeholder meaning no condition.
            List<InquiryElement> conditionOptions = new List<InquiryElement>
            {
                new InquiryElement("Done", "完成设置", null),
                new InquiryElement("HeroId", "指定NPC（选择英雄）", null),
                new InquiryElement("Gender", "性别", null),
                new InquiryElement("MinAge", "最低年龄", null),
                new InquiryElement("MaxAge", "最高年龄", null),
                new InquiryElement("IsAlive", "是否存活", null),
                new InquiryElement("IsMarried", "NPC婚姻状态", null),
                new InquiryElement("HasChildren", "NPC是否有孩子", null),
                new InquiryElement("IsPregnant", "是否怀孕", null),
                new InquiryElement("IsSpouse", "是否为玩家配偶", null),
                new InquiryElement("IsChild", "是否为玩家子女", null),
                new InquiryElement("IsParent", "是否为玩家父母", null),
                new InquiryElement("MinGold", "最低财富", null),
                new InquiryElement("HasItemType", "拥有特定类型物品", null),
                new InquiryElement("HasWeaponType", "拥有特定武器类型", null),
                new InquiryElement("HasSpecificItem", "拥有特定物品", null),
                new InquiryElement("HasItemWorthMoreThan", "玩家拥有超过多少第纳尔价值的物品", null),
                new InquiryElement("MinRelation", "最低好感度", null),
                new InquiryElement("MaxRelation", "最高好感度", null),
                new InquiryElement("IsEnemy", "是否为敌人", null),
                new InquiryElement("IsFriend", "是否为朋友", null),
                new InquiryElement("IsRival", "是否为对手", null),
                new InquiryElement("TraitLevel", "NPC特质等级", null),
                new InquiryElement("SkillLevel", "NPC技能等级", null),
                new InquiryElement("IsNoble", "是否为贵族", null),
                new InquiryElement("IsWanderer", "是否为流浪者", null),
                new InquiryElement("IsCompanion", "是否为同伴", null),
                new InquiryElement("IsMerchant", "是否为商人", null),
                new InquiryElement("IsArtisan", "是否为工匠", null),
                new InquiryElement("IsGovernor", "是否为总督", null),
                new InquiryElement("IsPrisoner", "是否为囚犯", null),
                new InquiryElement("IsCaptured", "是否被俘虏", null),
                new InquiryElement("IsPartyLeader", "是否为部队领袖", null),
                new InquiryElement("IsWounded", "是否受伤", null),
                new InquiryElement("FactionMember", "NPC所属派系", null),
                new InquiryElement("IsInKingdom", "位于特定王国领土", null),
                new InquiryElement("IsInSettlement", "所在定居点类型", null),
                new InquiryElement("DistanceFromSettlement", "距离特定定居点距离", null),
                new InquiryElement("IsOnMap", "是否在大地图上", null),
                new InquiryElement("IsInParty", "是否在特定部队中", null),
                new InquiryElement("PartySize", "NPC部队规模", null),
                new InquiryElement("PartyMorale", "部队士气", null),
                new InquiryElement("InBattle", "是否在战斗中", null),
                new InquiryElement("IsDayTime", "是否为白天", null),
                new InquiryElement("Season", "季节", null),
                new InquiryElement("GameYear", "游戏年份", null),
                new InquiryElement("DayOfYear", "一年中的第几天", null),
                new InquiryElement("ClanTier", "玩家家族等级", null),
                new InquiryElement("PlayerGold", "玩家财富", null),
                new InquiryElement("Renown", "玩家声望", null),
                new InquiryElement("PlayerIsMarried", "玩家婚姻状态", null),
                new InquiryElement("PlayerHasChildren", "玩家是否有孩子", null),
                new InquiryElement("PlayerTraitLevel", "玩家特质等级", null),
                new InquiryElement("PlayerSkillLevel", "玩家技能等级", null),
                new InquiryElement("PlayerIsInFaction", "玩家所属派系", null),
                new InquiryElement("PlayerPartySize", "玩家部队规模", null),
                new InquiryElement("PlayerInBattle", "玩家是否在战斗中", null),
                new InquiryElement("SettlementCaptured", "指定定居点被攻占", null),
                new InquiryElement("LordDead", "指定领主死亡", null),
                new InquiryElement("FactionLeaderDead", "指定派系领主死亡", null),
                new InquiryElement("PlayerCapturedSettlement", "玩家攻占指定定居点", null),
                new InquiryElement("PlayerHasTroop", "玩家部队拥有特定士兵", null),
                new InquiryElement("None", "无条件", null)
            };

            // Minimum and maximum selection are both 1, so the affirmative callback receives at
            // most one element and only the first element's Identifier is read.
            MBInformationManager.ShowMultiSelectionInquiry(
                new MultiSelectionInquiryData(
                    new TextObject("{=DE_select_condition}选择条件类型").ToString(),
                    new TextObject("{=DE_choose_condition}为对话添加触发条件，选择'完成设置'保存。").ToString(),
                    conditionOptions,
                    true,
                    1,
                    1,
                    new TextObject("{=DE_confirm}确认").ToString(),
                    new TextObject("{=DE_cancel}取消").ToString(),
                    (selected) =>
                    {
                        // Reads the chosen element's Identifier, which is the type string from the
                        // list above.
                        var selectedOption = selected.FirstOrDefault()?.Identifier as string;
                        // Done is the only choice in this menu that closes the editing session
                        // through the affirmative button.
                        if (selectedOption == "Done")
                        {
                            // All returns true for an empty list as well, so leaving with no real
                            // conditions always yields exactly one None entry: an empty list, or a
                            // list made only of None entries, becomes a single None.
                            if (_currentLine.Conditions.All(c => c.Type == "None"))
                                _currentLine.Conditions = new List<DialogueCondition> { new DialogueCondition { Type = "None" } };
                            InformationManager.DisplayMessage(new InformationMessage(
                                new TextObject("{=DE_conditions_set}条件设置完成！").ToString(),
                                Colors.Green));
                            // The null-conditional invoke lets callers pass no completion action.
                            onComplete?.Invoke();
                        }
                        else if (selectedOption == "None")
                        {
                            // Choosing None discards every stored condition, PlayerHasTroop
                            // entries included, and replaces them with the single placeholder
                            // before the menu is shown again.
                            _currentLine.Conditions = new List<DialogueCondition> { new DialogueCondition { Type = "None" } };
                            ShowConditionTypeMenu(onComplete);
                        }
                        else
                        {
                            // Every other type, PlayerHasTroop included, goes through
                            // ConfigureCondition, which decides whether a replace prompt is needed
                            // first.
                            ConfigureCondition(selectedOption, onComplete);
                        }
                    },
                    _ => onComplete?.Invoke(),
                    "",
                    true
                ),
                true,
                false
            );
        }

        /// <summary>
        /// Routes a chosen type either to the troop screen or, after an optional replace check, to
        /// PromptForConditionValue with the replaceExisting flag that UpdateCondition later
        /// honours.
        /// </summary>
        private void ConfigureCondition(string conditionType, Action onComplete)
        {
            // PlayerHasTroop skips the duplicate check because ProcessTroopCondition removes all
            // PlayerHasTroop entries itself and then stores one entry per selected troop type.
            if (conditionType == "PlayerHasTroop")
            {
                OpenTroopConditionScreen(onComplete);
            }
            else
            {
                // Only the first entry of this type is shown in the replace prompt, but a
                // confirmed replace later removes every entry of the type in UpdateCondition.
                var existingCondition = _currentLine.Conditions.FirstOrDefault(c => c.Type == conditionType);
                if (existingCondition != null)
                {
                    // Confirming passes replaceExisting = true on to the value step; declining
                    // goes back to the type menu with the conditions unchanged.
                    InformationManager.ShowInquiry(new InquiryData(
                        new TextObject("{=DE_condition_exists}条件已存在").ToString(),
                        new TextObject("{=DE_condition_replace}条件类型 {TYPE} 已存在（当前值：{VALUE}）。是否替换？")
                            .SetTextVariable("TYPE", conditionType)
                            .SetTextVariable("VALUE", existingCondition.Value).ToString(),
                        true,
                        true,
                        new TextObject("{=DE_confirm}替换").ToString(),
                        new TextObject("{=DE_cancel}取消").ToString(),
                        () => PromptForConditionValue(conditionType, true, onComplete),
                        () => ShowConditionTypeMenu(onComplete)),
                        true,
                        false);
                }
                else
                {
                    // With no entry of this type, replaceExisting is false and UpdateCondition
                    // simply appends.
                    PromptForConditionValue(conditionType, false, onComplete);
                }
            }
        }

        /// <summary>
        /// Dispatches by exact, case-sensitive type string, each branch opening one picker or
        /// prompt that later reopens the type menu. Types that match no branch fall to
        /// ShowTextInput, which is where every numeric type offered by the menu ends up.
        /// </summary>
        private void PromptForConditionValue(string conditionType, bool replaceExisting, Action onComplete)
        {
            // HeroId is the one picker whose element Identifier is a Hero object rather than a
            // string; the value stored is that hero's StringId.
            if (conditionType == "HeroId")
            {
                List<InquiryElement> heroOptions = new List<InquiryElement>();
                // Lists living heroes aged 18 or more and leaves out the player's own hero; each
                // entry carries a portrait built from the hero's character.
                foreach (var hero in Hero.AllAliveHeroes.Where(h => h != Hero.MainHero && h.Age >= 18))
                {
                    heroOptions.Add(new InquiryElement(
                        hero,
                        hero.Name.ToString(),
                        new ImageIdentifier(CharacterCode.CreateFrom(hero.CharacterObject))));
                }

                // This picker is built directly instead of through ShowSelectionMenu because its
                // identifiers are Hero objects, which ShowSelectionMenu's string cast would
                // reject; cancelling it returns to the type menu with nothing changed.
                MBInformationManager.ShowMultiSelectionInquiry(
                    new MultiSelectionInquiryData(
                        new TextObject("{=DE_select_hero}选择NPC").ToString(),
                        new TextObject("{=DE_select_hero_desc}选择一个英雄作为对话的触发NPC。").ToString(),
                        heroOptions,
                        true,
                        1,
                        1,
                        new TextObject("{=DE_confirm}确认").ToString(),
                        new TextObject("{=DE_cancel}取消").ToString(),
                        (selected) =>
                        {
                            // The as-cast yields null for any element whose Identifier is not a
                            // Hero, and the callback then stores nothing.
                            var selectedHero = selected.FirstOrDefault()?.Identifier as Hero;
                            if (selectedHero == null) return;
                            // Stores the StringId, while the confirmation below shows the hero's
                            // display name.
                            UpdateCondition(conditionType, selectedHero.StringId, replaceExisting);
                            InformationManager.DisplayMessage(new InformationMessage(
                                new TextObject("{=DE_condition_added}已添加条件：HeroId = {HERO_NAME}").SetTextVariable("HERO_NAME", selectedHero.Name).ToString(),
                                Colors.Green));
                            // Returns to the hub, keeping onComplete for the eventual Done.
                            ShowConditionTypeMenu(onComplete);
                        },
                        (arg) => ShowConditionTypeMenu(onComplete),
                        "",
                        true
                    ),
                    false,
                    false
                );
            }
            else if (conditionType == "Gender")
            {
                // The identifiers Male and Female are what gets stored; the labels are for display
                // only.
                List<InquiryElement> genderOptions = new List<InquiryElement>
                {
                    new InquiryElement("Male", "男性", null),
                    new InquiryElement("Female", "女性", null)
                };
                ShowSelectionMenu("选择性别", "选择NPC的性别。", genderOptions, conditionType, replaceExisting, onComplete);
            }
            else if (conditionType == "Season")
            {
                List<InquiryElement> seasonOptions = new List<InquiryElement>
                {
                    new InquiryElement("Spring", "春季", null),
                    new InquiryElement("Summer", "夏季", null),
                    new InquiryElement("Autumn", "秋季", null),
                    new InquiryElement("Winter", "冬季", null)
                };
                // Stores one of Spring, Summer, Autumn or Winter as entered in the identifiers.
                ShowSelectionMenu("选择季节", "选择特定的季节。", seasonOptions, conditionType, replaceExisting, onComplete);
            }
            else if (conditionType == "HasItemType")
            {
                // Item-type identifiers are stored verbatim as the condition value; the labels
                // appear only in the picker.
                List<InquiryElement> itemTypeOptions = new List<InquiryElement>
                {
                    new InquiryElement("OneHandedWeapon", "单手武器", null),
                    new InquiryElement("TwoHandedWeapon", "双手武器", null),
                    new InquiryElement("Polearm", "长柄武器", null),
                    new InquiryElement("Bow", "弓", null),
                    new InquiryElement("Crossbow", "弩", null),
                    new InquiryElement("Thrown", "投掷武器", null),
                    new InquiryElement("Shield", "盾牌", null),
                    new InquiryElement("HeadArmor", "头盔", null),
                    new InquiryElement("BodyArmor", "身甲", null),
                    new InquiryElement("LegArmor", "腿甲", null),
                    new InquiryElement("HandArmor", "手套", null),
                    new InquiryElement("Cape", "斗篷", null),
                    new InquiryElement("Horse", "战马", null),
                    new InquiryElement("HorseHarness", "马具", null)
                };
                ShowSelectionMenu("选择物品类型", "选择要检查的物品类型。", itemTypeOptions, conditionType, replaceExisting, onComplete);
            }
            else if (conditionType == "HasWeaponType")
            {
                // The weapon list repeats the first six entries of the item-type list with the
                // same identifiers, so both types can hold the same values.
                List<InquiryElement> weaponTypeOptions = new List<InquiryElement>
                {
                    new InquiryElement("OneHandedWeapon", "单手武器", null),
                    new InquiryElement("TwoHandedWeapon", "双手武器", null),
                    new InquiryElement("Polearm", "长柄武器", null),
                    new InquiryElement("Bow", "弓", null),
                    new InquiryElement("Crossbow", "弩", null),
                    new InquiryElement("Thrown", "投掷武器", null)
                };
                ShowSelectionMenu("选择武器类型", "选择要检查的武器类型。", weaponTypeOptions, conditionType, replaceExisting, onComplete);
            }
            else if (IsBooleanCondition(conditionType))
            {
                // Boolean types store the literal strings true or false; GetDisplayValue maps them
                // back to these same labels in the confirmation message.
                List<InquiryElement> boolOptions = new List<InquiryElement>
                {
                    new InquiryElement("true", GetBooleanTrueText(conditionType), null),
                    new InquiryElement("false", GetBooleanFalseText(conditionType), null)
                };
                // Title and description pass into ShowSelectionMenu, which also uses them as
                // localization keys.
                ShowSelectionMenu(GetBooleanTitle(conditionType), GetBooleanDescription(conditionType), boolOptions, conditionType, replaceExisting, onComplete);
            }
            else if (conditionType == "IsInSettlement")
            {
                // IsInSettlement is not in the boolean list, so it reaches this branch and stores
                // one of Castle, Town or Village.
                List<InquiryElement> settlementTypeOptions = new List<InquiryElement>
                {
                    new InquiryElement("Castle", "城堡", null),
                    new InquiryElement("Town", "城镇", null),
                    new InquiryElement("Village", "村庄", null)
                };
                ShowSelectionMenu("选择定居点类型", "选择NPC所在的定居点类型。", settlementTypeOptions, conditionType, replaceExisting, onComplete);
            }
            else if (conditionType == "TraitLevel" || conditionType == "PlayerTraitLevel")
            {
                // The NPC and player variants share one picker; only the type stored with the
                // value differs.
                ShowTraitSelection(conditionType, replaceExisting, onComplete);
            }
            else if (conditionType == "SkillLevel" || conditionType == "PlayerSkillLevel")
            {
                ShowSkillSelection(conditionType, replaceExisting, onComplete);
            }
            else if (conditionType == "FactionMember" || conditionType == "PlayerIsInFaction" || conditionType == "IsInKingdom")
            {
                // Three types share the faction picker and each stores a faction StringId.
                ShowFactionSelection(conditionType, replaceExisting, onComplete);
            }
            else if (conditionType == "HasSpecificItem")
            {
                ShowItemSelection(conditionType, replaceExisting, onComplete);
            }
            else if (conditionType == "DistanceFromSettlement")
            {
                ShowSettlementDistanceSelection(conditionType, replaceExisting, onComplete);
            }
            else if (conditionType == "IsInParty")
            {
                ShowPartySelection(conditionType, replaceExisting, onComplete);
            }
            else if (conditionType == "SettlementCaptured")
            {
                ShowSettlementCapturedSelection(conditionType, replaceExisting, onComplete);
            }
            else if (conditionType == "LordDead")
            {
                ShowLordSelection(conditionType, replaceExisting, onComplete);
            }
            else if (conditionType == "FactionLeaderDead")
            {
                ShowFactionLeaderSelection(conditionType, replaceExisting, onComplete);
            }
            else if (conditionType == "PlayerCapturedSettlement")
            {
                // Shares the settlement picker with SettlementCaptured; the conditionType passed
                // through keeps the two apart when stored.
                ShowSettlementCapturedSelection(conditionType, replaceExisting, onComplete);
            }
            else
            {
                // Default branch: a free text prompt for the remaining types.
                ShowTextInput(conditionType, replaceExisting, onComplete);
            }
        }

        // 打开部队条件选择界面
        private void OpenTroopConditionScreen(Action onComplete)
        {
            // A failure while building or pushing the party screen is shown in red and still ends
            // the editing session through onComplete.
            try
            {
                // Set before the screen opens, because ProcessTroopCondition and the cancel
                // delegate read it when the screen closes.
                _onCompleteCallback = onComplete;
                OpenPartyGuiForCondition();
            }
            catch (Exception ex)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    new TextObject("{=DE_troop_condition_error}部队条件界面出错：{ERROR}")
                        .SetTextVariable("ERROR", ex.Message).ToString(),
                    Colors.Red));
                // Unlike the pickers, this error path ends the session instead of reopening the
                // type menu.
                onComplete?.Invoke();
            }
        }

        // 直接打开部队界面
        private static void OpenPartyGuiForCondition()
        {
            // Writes two private fields of the party screen manager by name through ReflectUtil, a
            // new PartyScreenLogic and the TroopsManage mode, before that logic is initialized and
            // pushed below.
            ReflectUtil.SetNotPublicVar(PartyScreenManager.Instance, "_partyScreenLogic", new PartyScreenLogic());
            ReflectUtil.SetNotPublicVar(PartyScreenManager.Instance, "_currentMode", PartyScreenMode.TroopsManage);

            // The left side is a catalogue of every regular troop and the right side holds what
            // the line currently requires; moving troops to the right sets the required counts.
            // Prisoner rosters are empty dummies and prisoner and accompanying transfers are off,
            // so only member counts matter.
            PartyScreenManager.PartyScreenLogic.Initialize(new PartyScreenLogicInitializationData()
            {
                LeftOwnerParty = null, // No NPC party, just available troops
                RightOwnerParty = null, // Use RightMemberRoster for player's selected


                LeftMemberRoster = GetFullTroopRoster(), // Available troops
                LeftPrisonerRoster = TroopRoster.CreateDummyTroopRoster(),
                RightMemberRoster = GetSelectedTroopConditions(), // Player-selected troops
                RightPrisonerRoster = TroopRoster.CreateDummyTroopRoster(),

                LeftLeaderHero = null,
                RightLeaderHero = PartyBase.MainParty.LeaderHero, // Player is leader

                LeftPartyMembersSizeLimit = 0,
                LeftPartyPrisonersSizeLimit = 0,
                RightPartyMembersSizeLimit = 1000, // Allow selection of up to 1000 troops
                RightPartyPrisonersSizeLimit = 0,

                LeftPartyName = new TextObject("{=DE_available_troops}可用部队"),
                RightPartyName = new TextObject("{=DE_required_troops}所需部队"),

                TroopTransferableDelegate = TroopTransferableDelegate,
                PartyPresentationDoneButtonDelegate = ProcessTroopCondition,
                PartyPresentationDoneButtonConditionDelegate = null,
                PartyPresentationCancelButtonActivateDelegate = null,
                PartyPresentationCancelButtonDelegate = () => _currentInstance?.ShowConditionTypeMenu(_onCompleteCallback),

                IsDismissMode = true,
                IsTroopUpgradesDisabled = true,
                Header = new TextObject("{=DE_select_troops_for_condition}选择作为条件的部队（玩家必须拥有至少该数量）"),
                PartyScreenClosedDelegate = null,
                TransferHealthiesGetWoundedsFirst = false,
                ShowProgressBar = false,
                MemberTransferState = PartyScreenLogic.TransferState.Transferable,
                PrisonerTransferState = PartyScreenLogic.TransferState.NotTransferable,
                AccompanyingTransferState = PartyScreenLogic.TransferState.NotTransferable,
            });

            // The logic is initialized before the PartyState is created from it; pushing the state
            // shows the screen on top of the current game state.
            PartyState partyScreenState = Game.Current.GameStateManager.CreateState<PartyState>();
            partyScreenState.InitializeLogic(PartyScreenManager.PartyScreenLogic);
            // The method returns as soon as the state is pushed; the result arrives later through
            // ProcessTroopCondition or the cancel delegate.
            Game.Current.GameStateManager.PushState(partyScreenState);
        }

        // 获取玩家已选择的部队条件
        private static TroopRoster GetSelectedTroopConditions()
        {
            // Rebuilds the right-hand roster from the stored PlayerHasTroop entries, so reopening
            // the screen shows the current requirements.
            var roster = TroopRoster.CreateDummyTroopRoster();

            // The null checks cover the case where no editor has been constructed yet, giving an
            // empty roster.
            if (_currentInstance?._currentLine?.Conditions != null)
            {
                var existingTroopConditions = _currentInstance._currentLine.Conditions
                    .Where(c => c.Type == "PlayerHasTroop" && !string.IsNullOrEmpty(c.Value))
                    .ToList();

                foreach (var condition in existingTroopConditions)
                {
                    try
                    {
                        // Each value is expected as troopId:count; for example a value id:15
                        // splits into id and 15 and adds 15 of that troop.
                        var troopData = condition.Value.Split(':');
                        // Values with no colon or with extra colons, or a count that is not an
                        // integer, are skipped without a message.
                        if (troopData.Length == 2 && int.TryParse(troopData[1], out int amount))
                        {
                            string troopId = troopData[0];
                            // Looks the id up by StringId among all character objects; an unknown
                            // id or a count of 0 or less is skipped.
                            var troop = CharacterObject.All.FirstOrDefault(c => c.StringId == troopId);
                            if (troop != null && amount > 0)
                            {
                                roster.AddToCounts(troop, amount);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only exceptions raised while handling one entry land here; they are
                        // shown as a warning and the remaining entries still load.
                        InformationManager.DisplayMessage(new InformationMessage(
                            "解析部队条件时出错: " + ex.Message, Colors.Yellow));
                    }
                }
            }

            return roster;
        }

        // 获取完整部队名册
        private static TroopRoster GetFullTroopRoster()
        {
            // Catalogue for the left side of the troop screen.
            var fullRoster = TroopRoster.CreateDummyTroopRoster();

            // Keeps regular soldiers that are not heroes and have a culture, ordered by culture
            // name and then by level, so troops of one culture appear together from low to high
            // level.
            var allTroops = CharacterObject.All
                .Where(t => t.IsSoldier && !t.IsHero && t.Culture != null)
                .OrderBy(t => t.Culture.Name.ToString())
                .ThenBy(t => t.Level)
                .ToList();

            foreach (var troop in allTroops)
            {
                fullRoster.AddToCounts(troop, 100); // 设置为100以允许多选
            }

            return fullRoster;
        }

        // 部队转移逻辑
        private static bool TroopTransferableDelegate(CharacterObject partyCharacter, PartyScreenLogic.TroopType type, PartyScreenLogic.PartyRosterSide side, PartyBase leftOwnerParty)
        {
            // Heroes never move between sides; every other troop can be transferred.
            return !partyCharacter.IsHero;
        }

        // 处理部队选择
        private static bool ProcessTroopCondition(TroopRoster leftMemberRoster, TroopRoster leftPrisonRoster,
            TroopRoster rightMemberRoster, TroopRoster rightPrisonRoster, FlattenedTroopRoster takenPrisonerRoster,
            FlattenedTroopRoster releasedPrisonerRoster, bool isForced, PartyBase leftParty = null, PartyBase rightParty = null)
        {
            try
            {
                var conditionType = "PlayerHasTroop";

                if (_currentInstance?._currentLine?.Conditions != null)
                {
                    // All previous PlayerHasTroop entries are removed first, so the screen's right
                    // side fully replaces them; this is why AddTroopCondition can append with
                    // replaceExisting false.
                    _currentInstance._currentLine.Conditions.RemoveAll(c => c.Type == conditionType);
                }

                var selectedTroops = new List<(CharacterObject troop, int count)>();
                // Walks the right-hand roster by index; each index is one troop type, and its
                // count becomes the required minimum.
                for (int i = 0; i < rightMemberRoster.Count; i++)
                {
                    var troop = rightMemberRoster.GetCharacterAtIndex(i);
                    // The count is read by character, and entries whose count is 0 are dropped.
                    int count = rightMemberRoster.GetTroopCount(troop);
                    if (count > 0)
                    {
                        selectedTroops.Add((troop, count));
                    }
                }

                // Example: leaving 20 of one troop and 5 of another on the right stores two
                // entries, id1:20 and id2:5, with one green message each.
                if (selectedTroops.Any())
                {
                    foreach (var (troop, count) in selectedTroops)
                    {
                        AddTroopCondition(conditionType, troop.StringId, count);
                        InformationManager.DisplayMessage(new InformationMessage(
                            new TextObject("{=DE_troop_condition_added}已添加部队条件：玩家拥有 {TROOP} x{COUNT}")
                                .SetTextVariable("TROOP", troop.Name)
                                .SetTextVariable("COUNT", count).ToString(),
                            Colors.Green));
                    }
                }
                else
                {
                    // An empty right side still leaves the old PlayerHasTroop entries removed, so
                    // confirming with nothing selected clears the troop requirement.
                    InformationManager.DisplayMessage(new InformationMessage(
                        new TextObject("{=DE_no_troops_selected}未选择任何部队！").ToString(),
                        Colors.Yellow));
                }

                // Both the success path and the error path go back to the type menu with the saved
                // callback and return true.
                _currentInstance?.ShowConditionTypeMenu(_onCompleteCallback);
                return true;
            }
            catch (Exception ex)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    new TextObject("处理部队条件时出错：{ERROR}").SetTextVariable("ERROR", ex.Message).ToString(),
                    Colors.Red));
                _currentInstance?.ShowConditionTypeMenu(_onCompleteCallback);
                return true;
            }
        }

        // 添加部队条件
        private static void AddTroopCondition(string conditionType, string troopId, int count)
        {
            // Without a constructed editor the troop entry is not stored.
            if (_currentInstance != null)
            {
                // Goes through UpdateCondition, so a None placeholder is cleared before the first
                // troop entry is added.
                _currentInstance.UpdateCondition(conditionType, $"{troopId}:{count}", false);
            }
        }

        // 判断是否为布尔型条件
        private bool IsBooleanCondition(string conditionType)
        {
            // Decides both whether PromptForConditionValue shows the true/false picker and whether
            // GetDisplayValue maps a value to a label; a type added here without cases in the four
            // text methods below gets their generic defaults.
            string[] booleanConditions = {
                "IsMarried", "HasChildren", "IsPregnant", "IsPrisoner", "IsPartyLeader",
                "IsNoble", "IsWanderer", "IsDayTime", "PlayerIsMarried", "PlayerHasChildren",
                "IsAlive", "IsSpouse", "IsChild", "IsParent", "IsEnemy", "IsFriend", "IsRival",
                "IsCompanion", "IsMerchant", "IsArtisan", "IsGovernor", "IsCaptured", "IsWounded",
                "IsOnMap", "InBattle", "PlayerInBattle"
            };
            // Exact, case-sensitive match; the array is rebuilt on each call.
            return booleanConditions.Contains(conditionType);
        }

        // 布尔条件标题
        private string GetBooleanTitle(string conditionType)
        {
            // Picker title for a boolean type; each type in the boolean list has its own case.
            switch (conditionType)
            {
                case "IsMarried":
                    return "选择婚姻状态";
                case "HasChildren":
                    return "选择是否有孩子";
                case "IsPregnant":
                    return "选择是否怀孕";
                case "IsPrisoner":
                    return "选择是否为囚犯";
                case "IsPartyLeader":
                    return "选择是否为部队领袖";
                case "IsNoble":
                    return "选择是否为贵族";
                case "IsWanderer":
                    return "选择是否为流浪者";
                case "IsDayTime":
                    return "选择时间";
                case "PlayerIsMarried":
                    return "选择玩家婚姻状态";
                case "PlayerHasChildren":
                    return "选择玩家是否有孩子";
                case "IsAlive":
                    return "选择是否存活";
                case "IsSpouse":
                    return "选择是否为配偶";
                case "IsChild":
                    return "选择是否为子女";
                case "IsParent":
                    return "选择是否为父母";
                case "IsEnemy":
                    return "选择是否为敌人";
                case "IsFriend":
                    return "选择是否为朋友";
                case "IsRival":
                    return "选择是否为对手";
                case "IsCompanion":
                    return "选择是否为同伴";
                case "IsMerchant":
                    return "选择是否为商人";
                case "IsArtisan":
                    return "选择是否为工匠";
                case "IsGovernor":
                    return "选择是否为总督";
                case "IsCaptured":
                    return "选择是否被俘虏";
                case "IsWounded":
                    return "选择是否受伤";
                case "IsOnMap":
                    return "选择是否在大地图上";
                case "InBattle":
                    return "选择是否在战斗中";
                case "PlayerInBattle":
                    return "选择玩家是否在战斗中";
                default:
                    // Reached only by a type without a case, giving a generic prefix followed by
                    // the raw type string.
                    return "选择" + conditionType;
            }
        }

        // 布尔条件描述
        private string GetBooleanDescription(string conditionType)
        {
            // Text shown under the title in the true/false picker.
            switch (conditionType)
            {
                case "IsMarried":
                    return "选择NPC的婚姻状态。";
                case "HasChildren":
                    return "选择NPC是否有孩子。";
                case "IsPregnant":
                    return "选择NPC是否怀孕。";
                case "IsPrisoner":
                    return "选择NPC是否为囚犯。";
                case "IsPartyLeader":
                    return "选择NPC是否为部队领袖。";
                case "IsNoble":
                    return "选择NPC是否为贵族。";
                case "IsWanderer":
                    return "选择NPC是否为流浪者（同伴）。";
                case "IsDayTime":
                    return "选择对话是否发生在白天。";
                case "PlayerIsMarried":
                    return "选择玩家的婚姻状态。";
                case "PlayerHasChildren":
                    return "选择玩家是否有孩子。";
                case "IsAlive":
                    return "选择NPC是否存活。";
                case "IsSpouse":
                    return "选择NPC是否为玩家的配偶。";
                case "IsChild":
                    return "选择NPC是否为玩家的子女。";
                case "IsParent":
                    return "选择NPC是否为玩家的父母。";
                case "IsEnemy":
                    return "选择NPC是否为玩家的敌人。";
                case "IsFriend":
                    return "选择NPC是否为玩家的朋友。";
                case "IsRival":
                    return "选择NPC是否为玩家的对手。";
                case "IsCompanion":
                    return "选择NPC是否为同伴。";
                case "IsMerchant":
                    return "选择NPC是否为商人。";
                case "IsArtisan":
                    return "选择NPC是否为工匠。";
                case "IsGovernor":
                    return "选择NPC是否为总督。";
                case "IsCaptured":
                    return "选择NPC是否被俘虏。";
                case "IsWounded":
                    return "选择NPC是否受伤。";
                case "IsOnMap":
                    return "选择NPC是否在大地图上。";
                case "InBattle":
                    return "选择NPC是否在战斗中。";
                case "PlayerInBattle":
                    return "选择玩家是否在战斗中。";
                default:
                    // Generic sentence built around the raw type string for a type without a case.
                    return "选择" + conditionType + "的状态。";
            }
        }

        // 布尔条件“真”的文本
        private string GetBooleanTrueText(string conditionType)
        {
            // Label for the true choice; the NPC and player variants of marriage, children and
            // battle share one label.
            switch (conditionType)
            {
                case "IsMarried":
                case "PlayerIsMarried":
                    return "已婚";
                case "HasChildren":
                case "PlayerHasChildren":
                    return "有孩子";
                case "IsPregnant":
                    return "怀孕";
                case "IsPrisoner":
                    return "是囚犯";
                case "IsPartyLeader":
                    return "是部队领袖";
                case "IsNoble":
                    return "是贵族";
                case "IsWanderer":
                    return "是流浪者";
                case "IsDayTime":
                    return "白天";
                case "IsAlive":
                    return "存活";
                case "IsSpouse":
                    return "是配偶";
                case "IsChild":
                    return "是子女";
                case "IsParent":
                    return "是父母";
                case "IsEnemy":
                    return "是敌人";
                case "IsFriend":
                    return "是朋友";
                case "IsRival":
                    return "是对手";
                case "IsCompanion":
                    return "是同伴";
                case "IsMerchant":
                    return "是商人";
                case "IsArtisan":
                    return "是工匠";
                case "IsGovernor":
                    return "是总督";
                case "IsCaptured":
                    return "被俘虏";
                case "IsWounded":
                    return "受伤";
                case "IsOnMap":
                    return "在大地图上";
                case "InBattle":
                case "PlayerInBattle":
                    return "在战斗中";
                default:
                    // Plain yes label for a type without a case.
                    return "是";
            }
        }

        // 布尔条件“假”的文本
        private string GetBooleanFalseText(string conditionType)
        {
            // Counterpart of GetBooleanTrueText for the false choice; GetDisplayValue uses it for
            // any stored value other than true.
            switch (conditionType)
            {
                case "IsMarried":
                case "PlayerIsMarried":
                    return "未婚";
                case "HasChildren":
                case "PlayerHasChildren":
                    return "无孩子";
                case "IsPregnant":
                    return "未怀孕";
                case "IsPrisoner":
                    return "非囚犯";
                case "IsPartyLeader":
                    return "非部队领袖";
                case "IsNoble":
                    return "非贵族";
                case "IsWanderer":
                    return "非流浪者";
                case "IsDayTime":
                    return "夜晚";
                case "IsAlive":
                    return "死亡";
                case "IsSpouse":
                    return "非配偶";
                case "IsChild":
                    return "非子女";
                case "IsParent":
                    return "非父母";
                case "IsEnemy":
                    return "非敌人";
                case "IsFriend":
                    return "非朋友";
                case "IsRival":
                    return "非对手";
                case "IsCompanion":
                    return "非同伴";
                case "IsMerchant":
                    return "非商人";
                case "IsArtisan":
                    return "非工匠";
                case "IsGovernor":
                    return "非总督";
                case "IsCaptured":
                    return "未被俘虏";
                case "IsWounded":
                    return "未受伤";
                case "IsOnMap":
                    return "不在大地图上";
                case "InBattle":
                case "PlayerInBattle":
                    return "不在战斗中";
                default:
                    // Plain no label for a type without a case.
                    return "否";
            }
        }

        /// <summary>
        /// Shared single-choice picker for fixed option lists: stores the chosen string Identifier
        /// under conditionType, shows a confirmation and returns to the type menu. Cancelling
        /// returns to the menu with the conditions unchanged.
        /// </summary>
        private void ShowSelectionMenu(string title, string description, List<InquiryElement> options,
            string conditionType, bool replaceExisting, Action onComplete)
        {
            // Title and description also form the localization key, {=DE_ followed by the text,
            // with the same text as its default.
            MBInformationManager.ShowMultiSelectionInquiry(
                new MultiSelectionInquiryData(
                    new TextObject("{=DE_" + title + "}" + title).ToString(),
                    new TextObject("{=DE_" + description + "}" + description).ToString(),
                    options,
                    true,
                    1,
                    1,
                    new TextObject("{=DE_confirm}确认").ToString(),
                    new TextObject("{=DE_cancel}取消").ToString(),
                    (selected) =>
                    {
                        // Only string identifiers are accepted; a null result returns without
                        // storing anything.
                        var value = selected.FirstOrDefault()?.Identifier as string;
                        if (value == null) return;
                        // Passes replaceExisting through, so a confirmed replace removes the older
                        // entries of this type first.
                        UpdateCondition(conditionType, value, replaceExisting);
                        InformationManager.DisplayMessage(new InformationMessage(
                            new TextObject("{=DE_condition_added}已添加条件：{CONDITION_TYPE} = {VALUE}")
                                .SetTextVariable("CONDITION_TYPE", conditionType)
                                .SetTextVariable("VALUE", GetDisplayValue(conditionType, value)).ToString(),
                            Colors.Green));
                        // Back to the hub with the same onComplete.
                        ShowConditionTypeMenu(onComplete);
                    },
                    (arg) => ShowConditionTypeMenu(onComplete),
                    ""
                ),
                false,
                false
            );
        }

        // 将布尔值转换为显示文本
        private string GetDisplayValue(string conditionType, string value)
        {
            // For boolean types, true maps to the true label and anything else to the false label;
            // other types show the raw stored value, such as Male or Castle.
            if (IsBooleanCondition(conditionType))
            {
                return value == "true" ? GetBooleanTrueText(conditionType) : GetBooleanFalseText(conditionType);
            }
            return value;
        }

        /// <summary>
        /// Two-step picker: choose a trait, then enter a level. The stored value is trait:level,
        /// for example Honor:1.
        /// </summary>
        private void ShowTraitSelection(string conditionType, bool replaceExisting, Action onComplete)
        {
            List<InquiryElement> traitOptions = new List<InquiryElement>
            {
                new InquiryElement("Valor", "勇气", null),
                new InquiryElement("Mercy", "仁慈", null),
                new InquiryElement("Honor", "荣誉", null),
                new InquiryElement("Generosity", "慷慨", null),
                new InquiryElement("Calculating", "精于算计", null)
            };

            MBInformationManager.ShowMultiSelectionInquiry(
                new MultiSelectionInquiryData(
                    new TextObject("{=DE_select_trait}选择特质").ToString(),
                    new TextObject("{=DE_select_trait_desc}选择特质。").ToString(),
                    traitOptions,
                    true,
                    1,
                    1,
                    new TextObject("{=DE_confirm}确认").ToString(),
                    new TextObject("{=DE_cancel}取消").ToString(),
                    (selected) =>
                    {
                        var trait = selected.FirstOrDefault()?.Identifier as string;
                        if (trait == null) return;
                        // The text prompt opens from inside the trait callback, so the chosen
                        // trait is captured by the closure for the level step.
                        InformationManager.ShowTextInquiry(
                            new TextInquiryData(
                                new TextObject("{=DE_enter_trait_level}输入特质等级").ToString(),
                                "输入最低特质等级（-2到2）",
                                true,
                                false,
                                new TextObject("{=DE_confirm}确认").ToString(),
                                new TextObject("{=DE_cancel}取消").ToString(),
                                (value) =>
                                {
                                    // Accepts integers from -2 to 2 inclusive; 3 or non-numeric
                                    // text shows an error and returns to the type menu without
                                    // touching the conditions.
                                    if (!int.TryParse(value, out int level) || level < -2 || level > 2)
                                    {
                                        InformationManager.DisplayMessage(new InformationMessage(
                                            new TextObject("{=DE_invalid_trait_level}特质等级必须在-2到2之间！").ToString(),
                                            Colors.Red));
                                        ShowConditionTypeMenu(onComplete);
                                        return;
                                    }
                                    // Joins the trait identifier and the entered text with a
                                    // colon.
                                    string conditionValue = $"{trait}:{value}";
                                    UpdateCondition(conditionType, conditionValue, replaceExisting);
                                    InformationManager.DisplayMessage(new InformationMessage(
                                        new TextObject("{=DE_condition_added}已添加条件：{CONDITION_TYPE} = {TRAIT} ({VALUE})")
                                            .SetTextVariable("CONDITION_TYPE", conditionType)
                                            .SetTextVariable("TRAIT", trait)
                                            .SetTextVariable("VALUE", value).ToString(),
                                        Colors.Green));
                                    ShowConditionTypeMenu(onComplete);
                                },
                                () => ShowConditionTypeMenu(onComplete)
                            ),
                            false,
                            false
                        );
                    },
                    (arg) => ShowConditionTypeMenu(onComplete),
                    ""
                ),
                false,
                false
            );
        }

        /// <summary>
        /// Same two-step shape as ShowTraitSelection for skills, storing skill:level such as
        /// Charm:100.
        /// </summary>
        private void ShowSkillSelection(string conditionType, bool replaceExisting, Action onComplete)
        {
            List<InquiryElement> skillOptions = new List<InquiryElement>
            {
                new InquiryElement("OneHanded", "单手武器", null),
                new InquiryElement("TwoHanded", "双手武器", null),
                new InquiryElement("Polearm", "长柄武器", null),
                new InquiryElement("Bow", "弓箭", null),
                new InquiryElement("Crossbow", "弩", null),
                new InquiryElement("Throwing", "投掷", null),
                new InquiryElement("Riding", "骑术", null),
                new InquiryElement("Athletics", "跑动", null),
                new InquiryElement("Crafting", "锻造", null),
                new InquiryElement("Scouting", "侦察", null),
                new InquiryElement("Tactics", "战术", null),
                new InquiryElement("Roguery", "流氓习气", null),
                new InquiryElement("Charm", "魅力", null),
                new InquiryElement("Leadership", "领袖", null),
                new InquiryElement("Trade", "贸易", null),
                new InquiryElement("Steward", "管理", null),
                new InquiryElement("Medicine", "医疗", null),
                new InquiryElement("Engineering", "工程", null)
            };

            MBInformationManager.ShowMultiSelectionInquiry(
                new MultiSelectionInquiryData(
                    new TextObject("{=DE_select_skill}选择技能").ToString(),
                    new TextObject("{=DE_select_skill_desc}选择技能。").ToString(),
                    skillOptions,
                    true,
                    1,
                    1,
                    new TextObject("{=DE_confirm}确认").ToString(),
                    new TextObject("{=DE_cancel}取消").ToString(),
                    (selected) =>
                    {
                        var skill = selected.FirstOrDefault()?.Identifier as string;
                        if (skill == null) return;
                        // Opened from the skill callback so the chosen skill is still in scope for
                        // the level step; cancelling it returns to the type menu.
                        InformationManager.ShowTextInquiry(
                            new TextInquiryData(
                                new TextObject("{=DE_enter_skill_level}输入技能等级").ToString(),
                                "输入最低技能等级（0到330）",
                                true,
                                false,
                                new TextObject("{=DE_confirm}确认").ToString(),
                                new TextObject("{=DE_cancel}取消").ToString(),
                                (value) =>
                                {
                                    // The range is 0 to 330 inclusive; for example 331 or -1 is
                                    // rejected and the user is sent back to the type menu.
                                    if (!int.TryParse(value, out int levelValue) || levelValue < 0 || levelValue > 330)
                                    {
                                        InformationManager.DisplayMessage(new InformationMessage(
                                            new TextObject("{=DE_invalid_skill_level}技能等级必须在0到330之间！").ToString(),
                                            Colors.Red));
                                        ShowConditionTypeMenu(onComplete);
                                        return;
                                    }
                                    // Skill identifier and entered text joined with a colon.
                                    string conditionValue = $"{skill}:{value}";
                                    UpdateCondition(conditionType, conditionValue, replaceExisting);
                                    InformationManager.DisplayMessage(new InformationMessage(
                                        new TextObject("{=DE_condition_added}已添加条件：{CONDITION_TYPE} = {SKILL} ({VALUE})")
                                            .SetTextVariable("CONDITION_TYPE", conditionType)
                                            .SetTextVariable("SKILL", skill)
                                            .SetTextVariable("VALUE", value).ToString(),
                                        Colors.Green));
                                    ShowConditionTypeMenu(onComplete);
                                },
                                () => ShowConditionTypeMenu(onComplete)
                            ),
                            false,
                            false
                        );
                    },
                    (arg) => ShowConditionTypeMenu(onComplete),
                    ""
                ),
                false,
                false
            );
        }

        /// <summary>
        /// Offers kingdoms and minor factions and stores the chosen faction's StringId.
        /// </summary>
        private void ShowFactionSelection(string conditionType, bool replaceExisting, Action onComplete)
        {
            List<InquiryElement> factionOptions = new List<InquiryElement>();
            foreach (var faction in Campaign.Current.Factions.Where(f => f.IsKingdomFaction || f.IsMinorFaction))
            {
                factionOptions.Add(new InquiryElement(
                    faction.StringId,
                    faction.Name.ToString(),
                    null));
            }

            MBInformationManager.ShowMultiSelectionInquiry(
                new MultiSelectionInquiryData(
                    new TextObject("{=DE_select_faction}选择派系").ToString(),
                    new TextObject("{=DE_select_faction_desc}选择派系。").ToString(),
                    factionOptions,
                    true,
                    1,
                    1,
                    new TextObject("{=DE_confirm}确认").ToString(),
                    new TextObject("{=DE_cancel}取消").ToString(),
                    (selected) =>
                    {
                        var factionId = selected.FirstOrDefault()?.Identifier as string;
                        if (factionId == null) return;
                        // Looked up again only for the message; if no faction matches, the message
                        // shows the id. The stored value does not depend on this lookup.
                        var faction = Campaign.Current.Factions.FirstOrDefault(f => f.StringId == factionId);
                        // Stores the id exactly as chosen in the picker.
                        UpdateCondition(conditionType, factionId, replaceExisting);
                        InformationManager.DisplayMessage(new InformationMessage(
                            new TextObject("{=DE_condition_added}已添加条件：{CONDITION_TYPE} = {FACTION}")
                                .SetTextVariable("CONDITION_TYPE", conditionType)
                                .SetTextVariable("FACTION", faction?.Name.ToString() ?? factionId).ToString(),
                            Colors.Green));
                        ShowConditionTypeMenu(onComplete);
                    },
                    (arg) => ShowConditionTypeMenu(onComplete),
                    "",
                    true
                ),
                false,
                false
            );
        }

        /// <summary>
        /// Offers items from the object manager's item list and stores the chosen item's StringId;
        /// the confirmation shows that id rather than the item name.
        /// </summary>
        private void ShowItemSelection(string conditionType, bool replaceExisting, Action onComplete)
        {
            List<InquiryElement> itemOptions = new List<InquiryElement>();
            // Take(50) caps the list, so items past the first 50 in the list's order cannot be
            // chosen here.
            foreach (var item in Game.Current.ObjectManager.GetObjectTypeList<ItemObject>().Take(50))
            {
                itemOptions.Add(new InquiryElement(
                    item.StringId,
                    item.Name.ToString(),
                    null));
            }

            MBInformationManager.ShowMultiSelectionInquiry(
                new MultiSelectionInquiryData(
                    new TextObject("{=DE_select_item}选择物品").ToString(),
                    new TextObject("{=DE_select_item_desc}选择特定的物品。").ToString(),
                    itemOptions,
                    true,
                    1,
                    1,
                    new TextObject("{=DE_confirm}确认").ToString(),
                    new TextObject("{=DE_cancel}取消").ToString(),
                    (selected) =>
                    {
                        var itemId = selected.FirstOrDefault()?.Identifier as string;
                        if (itemId == null) return;
                        UpdateCondition(conditionType, itemId, replaceExisting);
                        InformationManager.DisplayMessage(new InformationMessage(
                            new TextObject("{=DE_condition_added}已添加条件：{CONDITION_TYPE} = {ITEM}")
                                .SetTextVariable("CONDITION_TYPE", conditionType)
                                .SetTextVariable("ITEM", itemId).ToString(),
                            Colors.Green));
                        ShowConditionTypeMenu(onComplete);
                    },
                    (arg) => ShowConditionTypeMenu(onComplete),
                    "",
                    true
                ),
                false,
                false
            );
        }

        /// <summary>
        /// Two-step picker: a settlement, then a maximum distance. It stores settlementId:distance
        /// with the distance as typed.
        /// </summary>
        private void ShowSettlementDistanceSelection(string conditionType, bool replaceExisting, Action onComplete)
        {
            List<InquiryElement> settlementOptions = new List<InquiryElement>();
            // Take(20) caps the list at the first twenty settlements in Settlement.All order.
            foreach (var settlement in Settlement.All.Take(20))
            {
                settlementOptions.Add(new InquiryElement(
                    settlement.StringId,
                    settlement.Name.ToString(),
                    null));
            }

            MBInformationManager.ShowMultiSelectionInquiry(
                new MultiSelectionInquiryData(
                    new TextObject("{=DE_select_settlement}选择定居点").ToString(),
                    new TextObject("{=DE_select_settlement_desc}选择要计算距离的定居点。").ToString(),
                    settlementOptions,
                    true,
                    1,
                    1,
                    new TextObject("{=DE_confirm}确认").ToString(),
                    new TextObject("{=DE_cancel}取消").ToString(),
                    (selected) =>
                    {
                        var settlementId = selected.FirstOrDefault()?.Identifier as string;
                        if (settlementId == null) return;
                        InformationManager.ShowTextInquiry(
                            new TextInquiryData(
                                new TextObject("{=DE_enter_distance}输入距离").ToString(),
                                "输入最大距离（游戏单位）",
                                true,
                                false,
                                new TextObject("{=DE_confirm}确认").ToString(),
                                new TextObject("{=DE_cancel}取消").ToString(),
                                (distanceValue) =>
                                {
                                    // float.TryParse without a culture argument follows the
                                    // current culture's number format; negative numbers and
                                    // non-numbers are rejected and zero is accepted.
                                    if (!float.TryParse(distanceValue, out float maxDistance) || maxDistance < 0)
                                    {
                                        InformationManager.DisplayMessage(new InformationMessage(
                                            new TextObject("{=DE_invalid_distance}距离必须为非负数！").ToString(),
                                            Colors.Red));
                                        ShowConditionTypeMenu(onComplete);
                                        return;
                                    }
                                    // For a settlement id s and input 30 the stored value is s:30.
                                    string value = $"{settlementId}:{distanceValue}";
                                    UpdateCondition(conditionType, value, replaceExisting);
                                    InformationManager.DisplayMessage(new InformationMessage(
                                        new TextObject("{=DE_condition_added}已添加条件：{CONDITION_TYPE} = {SETTLEMENT} ({DISTANCE})")
                                            .SetTextVariable("CONDITION_TYPE", conditionType)
                                            .SetTextVariable("SETTLEMENT", settlementId)
                                            .SetTextVariable("DISTANCE", distanceValue).ToString(),
                                        Colors.Green));
                                    ShowConditionTypeMenu(onComplete);
                                },
                                () => ShowConditionTypeMenu(onComplete)
                            ),
                            false,
                            false
                        );
                    },
                    (arg) => ShowConditionTypeMenu(onComplete),
                    "",
                    true
                ),
                false,
                false
            );
        }

        /// <summary>
        /// Lists mobile parties labelled by their leader's name and stores the chosen party's
        /// StringId.
        /// </summary>
        private void ShowPartySelection(string conditionType, bool replaceExisting, Action onComplete)
        {
            List<InquiryElement> partyOptions = new List<InquiryElement>();
            // Parties without a leader hero are filtered out before the cap of 20, so the label's
            // LeaderHero access below has a hero to read.
            foreach (var party in MobileParty.All.Where(p => p.LeaderHero != null).Take(20))
            {
                partyOptions.Add(new InquiryElement(
                    party.StringId,
                    $"{party.LeaderHero.Name} 的部队",
                    null));
            }

            MBInformationManager.ShowMultiSelectionInquiry(
                new MultiSelectionInquiryData(
                    new TextObject("{=DE_select_party}选择部队").ToString(),
                    new TextObject("{=DE_select_party_desc}选择特定的部队。").ToString(),
                    partyOptions,
                    true,
                    1,
                    1,
                    new TextObject("{=DE_confirm}确认").ToString(),
                    new TextObject("{=DE_cancel}取消").ToString(),
                    (selected) =>
                    {
                        var partyId = selected.FirstOrDefault()?.Identifier as string;
                        if (partyId == null) return;
                        UpdateCondition(conditionType, partyId, replaceExisting);
                        InformationManager.DisplayMessage(new InformationMessage(
                            new TextObject("{=DE_condition_added}已添加条件：{CONDITION_TYPE} = {PARTY}")
                                .SetTextVariable("CONDITION_TYPE", conditionType)
                                .SetTextVariable("PARTY", partyId).ToString(),
                            Colors.Green));
                        ShowConditionTypeMenu(onComplete);
                    },
                    (arg) => ShowConditionTypeMenu(onComplete),
                    "",
                    true
                ),
                false,
                false
            );
        }

        /// <summary>
        /// Serves both SettlementCaptured and PlayerCapturedSettlement, storing the settlement
        /// StringId under whichever type was passed; its texts are plain strings rather than
        /// localized text objects.
        /// </summary>
        private void ShowSettlementCapturedSelection(string conditionType, bool replaceExisting, Action onComplete)
        {
            List<InquiryElement> settlementOptions = new List<InquiryElement>();
            // Caps the list at 50 settlements, more than the distance picker's 20.
            foreach (var settlement in Settlement.All.Take(50))
            {
                settlementOptions.Add(new InquiryElement(
                    settlement.StringId,
                    settlement.Name.ToString(),
                    null));
            }

            MBInformationManager.ShowMultiSelectionInquiry(
                new MultiSelectionInquiryData(
                    "选择定居点",
                    "选择要检查是否被攻占的定居点",
                    settlementOptions,
                    true,
                    1,
                    1,
                    "确认",
                    "取消",
                    (selected) =>
                    {
                        var settlementId = selected.FirstOrDefault()?.Identifier as string;
                        if (settlementId == null) return;
                        UpdateCondition(conditionType, settlementId, replaceExisting);
                        InformationManager.DisplayMessage(new InformationMessage(
                            "已添加条件：" + conditionType + " = " + settlementId,
                            Colors.Green));
                        ShowConditionTypeMenu(onComplete);
                    },
                    (arg) => ShowConditionTypeMenu(onComplete),
                    "",
                    true
                ),
                false,
                false
            );
        }

        /// <summary>
        /// Offers living heroes flagged as lords, each with a portrait, and stores the hero's
        /// StringId.
        /// </summary>
        private void ShowLordSelection(string conditionType, bool replaceExisting, Action onComplete)
        {
            List<InquiryElement> lordOptions = new List<InquiryElement>();
            // No age or player filter here, unlike the HeroId picker, and the identifier is the
            // StringId rather than the Hero object.
            foreach (var hero in Hero.AllAliveHeroes.Where(h => h.IsLord))
            {
                lordOptions.Add(new InquiryElement(
                    hero.StringId,
                    hero.Name.ToString(),
                    new ImageIdentifier(CharacterCode.CreateFrom(hero.CharacterObject))));
            }

            MBInformationManager.ShowMultiSelectionInquiry(
                new MultiSelectionInquiryData(
                    "选择领主",
                    "选择要检查的领主",
                    lordOptions,
                    true,
                    1,
                    1,
                    "确认",
                    "取消",
                    (selected) =>
                    {
                        var lordId = selected.FirstOrDefault()?.Identifier as string;
                        if (lordId == null) return;
                        UpdateCondition(conditionType, lordId, replaceExisting);
                        InformationManager.DisplayMessage(new InformationMessage(
                            "已添加条件：" + conditionType + " = " + lordId,
                            Colors.Green));
                        ShowConditionTypeMenu(onComplete);
                    },
                    (arg) => ShowConditionTypeMenu(onComplete),
                    "",
                    true
                ),
                false,
                false
            );
        }

        /// <summary>
        /// Builds one entry per kingdom, labelled with the leader's name and the kingdom in
        /// parentheses. The stored value is the leader's hero StringId, not the faction id.
        /// </summary>
        private void ShowFactionLeaderSelection(string conditionType, bool replaceExisting, Action onComplete)
        {
            List<InquiryElement> factionLeaderOptions = new List<InquiryElement>();
            // Only kingdom factions are listed; minor factions are left out.
            foreach (var faction in Campaign.Current.Factions.Where(f => f.IsKingdomFaction))
            {
                // Kingdoms without a current leader are skipped, so the list can be shorter than
                // the number of kingdoms.
                if (faction.Leader != null)
                {
                    var leader = faction.Leader;
                    factionLeaderOptions.Add(new InquiryElement(
                        leader.StringId,
                        $"{leader.Name} ({faction.Name})",
                        new ImageIdentifier(CharacterCode.CreateFrom(leader.CharacterObject))));
                }
            }

            MBInformationManager.ShowMultiSelectionInquiry(
                new MultiSelectionInquiryData(
                    "选择派系领主",
                    "选择要检查其死亡的派系领主",
                    factionLeaderOptions,
                    true,
                    1,
                    1,
                    "确认",
                    "取消",
                    (selected) =>
                    {
                        var leaderId = selected.FirstOrDefault()?.Identifier as string;
                        if (leaderId == null) return;
                        UpdateCondition(conditionType, leaderId, replaceExisting);
                        InformationManager.DisplayMessage(new InformationMessage(
                            "已添加条件：" + conditionType + " = " + leaderId,
                            Colors.Green));
                        ShowConditionTypeMenu(onComplete);
                    },
                    (arg) => ShowConditionTypeMenu(onComplete),
                    "",
                    true
                ),
                false,
                false
            );
        }

        /// <summary>
        /// Same lord list and storage as ShowLordSelection; only the description differs and speaks
        /// of the lord's relation to the player.
        /// </summary>
        private void ShowHighRelationLordSelection(string conditionType, bool replaceExisting, Action onComplete)
        {
            List<InquiryElement> lordOptions = new List<InquiryElement>();
            // Every living lord, each with a portrait, identified by StringId.
            foreach (var hero in Hero.AllAliveHeroes.Where(h => h.IsLord))
            {
                lordOptions.Add(new InquiryElement(
                    hero.StringId,
                    hero.Name.ToString(),
                    new ImageIdentifier(CharacterCode.CreateFrom(hero.CharacterObject))));
            }

            MBInformationManager.ShowMultiSelectionInquiry(
                new MultiSelectionInquiryData(
                    "选择领主",
                    "选择要检查与玩家关系的领主",
                    lordOptions,
                    true,
                    1,
                    1,
                    "确认",
                    "取消",
                    (selected) =>
                    {
                        var lordId = selected.FirstOrDefault()?.Identifier as string;
                        if (lordId == null) return;
                        UpdateCondition(conditionType, lordId, replaceExisting);
                        InformationManager.DisplayMessage(new InformationMessage(
                            "已添加条件：" + conditionType + " = " + lordId,
                            Colors.Green));
                        ShowConditionTypeMenu(onComplete);
                    },
                    (arg) => ShowConditionTypeMenu(onComplete),
                    "",
                    true
                ),
                false,
                false
            );
        }

        /// <summary>
        /// Free text prompt for the types without a picker. The prompt text depends on the type;
        /// the confirm callback then checks for non-blank input, integer parsing for numeric types
        /// and the day range for DayOfYear.
        /// </summary>
        private void ShowTextInput(string conditionType, bool replaceExisting, Action onComplete)
        {
            string inputPrompt;
            switch (conditionType)
            {
                case "MinGold":
                    inputPrompt = "输入最低财富值（例如 5000）"; break;
                case "MinAge":
                    inputPrompt = "输入最低年龄（例如 30）"; break;
                case "MaxAge":
                    inputPrompt = "输入最高年龄（例如 60）"; break;
                case "MinRelation":
                    inputPrompt = "输入最低好感度（例如 50）"; break;
                case "MaxRelation":
                    inputPrompt = "输入最高好感度（例如 -50）"; break;
                case "ClanTier":
                    inputPrompt = "输入玩家家族等级（例如 4）"; break;
                case "PlayerGold":
                    inputPrompt = "输入玩家最低财富值（例如 10000）"; break;
                case "Renown":
                    inputPrompt = "输入玩家最低声望值（例如 1000）"; break;
                case "HasItemWorthMoreThan":
                    inputPrompt = "输入物品最低金币价值（例如 5000）"; break;
                case "PartySize":
                    inputPrompt = "输入最小部队规模（例如 50）"; break;
                case "PlayerPartySize":
                    inputPrompt = "输入玩家最小部队规模（例如 100）"; break;
                case "PartyMorale":
                    inputPrompt = "输入最低部队士气（例如 50）"; break;
                case "GameYear":
                    inputPrompt = "输入游戏年份（例如 1084）"; break;
                case "DayOfYear":
                    inputPrompt = "输入一年中的第几天（1-84）"; break;
                default:
                    // Generic prompt; every type the menu sends to this method has its own case
                    // above.
                    inputPrompt = "输入条件值"; break;
            }

            InformationManager.ShowTextInquiry(
                new TextInquiryData(
                    new TextObject("{=DE_enter_condition}输入条件值").ToString(),
                    inputPrompt,
                    true,
                    false,
                    new TextObject("{=DE_confirm}确认").ToString(),
                    new TextObject("{=DE_cancel}取消").ToString(),
                    (value) =>
                    {
                        // Blank or whitespace-only input is rejected before any type-specific
                        // check, and the user returns to the type menu.
                        if (string.IsNullOrWhiteSpace(value))
                        {
                            InformationManager.DisplayMessage(new InformationMessage(
                                new TextObject("{=DE_empty_condition}条件值不能为空！").ToString(),
                                Colors.Red));
                            ShowConditionTypeMenu(onComplete);
                            return;
                        }
                        // Types outside the numeric list keep any non-blank text as their value.
                        if (IsNumericCondition(conditionType))
                        {
                            // Only whole numbers pass: 5000 passes, 5000.5 or 5k does not.
                            // Negative numbers pass, as the MaxRelation prompt's -50 needs.
                            if (!int.TryParse(value, out int intValue))
                            {
                                InformationManager.DisplayMessage(new InformationMessage(
                                    new TextObject("{=DE_invalid_number}值必须为整数！").ToString(),
                                    Colors.Red));
                                ShowConditionTypeMenu(onComplete);
                                return;
                            }
                            // DayOfYear alone gets a range check, against CampaignTime.DaysInYear;
                            // for example 0 is rejected and 1 is accepted. Other numeric types
                            // take any integer.
                            if (conditionType == "DayOfYear" && (intValue < 1 || intValue > CampaignTime.DaysInYear))
                            {
                                InformationManager.DisplayMessage(new InformationMessage(
                                    new TextObject("{=DE_invalid_day}一年中的天数必须在1到84之间！").ToString(),
                                    Colors.Red));
                                ShowConditionTypeMenu(onComplete);
                                return;
                            }
                        }
                        // Stores the entered text, not the parsed integer.
                        UpdateCondition(conditionType, value, replaceExisting);
                        InformationManager.DisplayMessage(new InformationMessage(
                            new TextObject("{=DE_condition_added}已添加条件：{CONDITION_TYPE} = {VALUE}")
                                .SetTextVariable("CONDITION_TYPE", conditionType)
                                .SetTextVariable("VALUE", value).ToString(),
                            Colors.Green));
                        ShowConditionTypeMenu(onComplete);
                    },
                    () => ShowConditionTypeMenu(onComplete)
                ),
                false,
                false
            );
        }

        /// <summary>
        /// Types whose free text must parse as an integer; each of them also has a prompt case in
        /// ShowTextInput.
        /// </summary>
        private bool IsNumericCondition(string conditionType)
        {
            string[] numericConditions = {
                "MinGold", "MinAge", "MaxAge", "MinRelation", "MaxRelation", "ClanTier",
                "PlayerGold", "Renown", "HasItemWorthMoreThan", "PartySize", "PlayerPartySize",
                "PartyMorale", "GameYear", "DayOfYear"
            };
            return numericConditions.Contains(conditionType);
        }

        /// <summary>
        /// Single write path for the conditions list. A None placeholder clears the list first;
        /// replaceExisting then removes every entry of the type, and the new entry is always
        /// appended. Example: [None] plus MinAge 30 gives [MinAge 30]; replacing that with 40 gives
        /// [MinAge 40]; without replace, a second MinAge 40 would give two MinAge entries.
        /// </summary>
        private void UpdateCondition(string conditionType, string value, bool replaceExisting)
        {
            // Clear drops every entry, not only the None ones; in the lists this class builds,
            // None is only ever present on its own.
            if (_currentLine.Conditions.Any(c => c.Type == "None")) _currentLine.Conditions.Clear();
            if (replaceExisting)
            {
                _currentLine.Conditions.RemoveAll(c => c.Type == conditionType);
            }
            // The value can be any string; the callers build compound values with colon
            // separators.
            _currentLine.Conditions.Add(new DialogueCondition { Type = conditionType, Value = value });
        }
    }
}
