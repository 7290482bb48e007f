/*
 * Builds the list of DialogueConsequence entries attached to one ConversationLine through a chain
 * of in-game popups. ShowConsequenceTypeMenu shows the list of types. Each choice goes to
 * ConfigureConsequence, which gathers the value through further list or text popups, appends the
 * entry with AddConsequence and reopens the type menu. That loop runs until the user picks Done or
 * cancels, and only then is the caller's onComplete invoked. The two troop types open the game's
 * party screen instead, whose handlers are static methods, so the editor instance, the callback
 * and the add/remove mode are passed to them through static fields set beforehand. Every value is
 * stored as a string, and compound values are joined with ':'.
 */
using DialogueEditor.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Extensions;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using DialogueEditor.XmlModel;
using DialogueEditor.Helpers;

namespace DialogueEditor.Editors
{
    /// <summary>
    /// Edits one line's consequence list in place. Each instance is bound to a single
    /// ConversationLine, but the party-screen path always acts on whichever instance was
    /// constructed last.
    /// </summary>
    public class ConsequenceEditor
    {
        /// <summary>
        /// The line whose Consequences list every path in this class appends to or clears; the
        /// constructor guarantees it is non-null.
        /// </summary>
        private readonly ConversationLine _currentLine;
        /// <summary>
        /// Caller's completion action, saved when the troop screen opens so the static party-screen
        /// handlers can resume the menu loop with it.
        /// </summary>
        private static Action _onCompleteCallback;
        /// <summary>
        /// Either "Add" or "Remove", set by OpenTroopSelectionScreen. It decides the screen titles,
        /// which existing entries are preloaded, and which consequence type the Done handler
        /// rewrites.
        /// </summary>
        private static string _currentTroopMode;
        /// <summary>
        /// Static link from the party-screen handlers back to an editor. It is overwritten by every
        /// constructor call, so only the most recently created editor is reachable this way.
        /// </summary>
        private static ConsequenceEditor _currentInstance;

        public ConsequenceEditor(ConversationLine line)
        {
            // A null line is rejected here, so later code can dereference
            // _currentLine.Consequences without checks; the instance is then published for the
            // static troop handlers.
            _currentLine = line ?? throw new ArgumentNullException(nameof(line));
            _currentInstance = this;
        }

        /// <summary>
        /// Shows the consequence type list and is the hub every sub-dialog returns to. Picking Done
        /// or cancelling is the only way out, and both call onComplete. Any other choice adds or
        /// replaces entries and comes back here.
        /// </summary>
        public void ShowConsequenceTypeMenu(Action onComplete)
        {
            // Each element's identifier is the exact consequence type string that gets stored and
            // compared later, so renaming an identifier changes which branch of
            // ConfigureConsequence handles it. The second argument is only the displayed label.
            var options = new List<InquiryElement>
            {
                new InquiryElement("Done", "完成设置", null),
                new InquiryElement("ChangeRelation", "调整好感度", null),
                new InquiryElement("GiveGold", "玩家给予NPC金币", null),
                new InquiryElement("AddItem", "添加物品", null),
                new InquiryElement("CustomMessage", "自定义消息", null),
                new InquiryElement("AddSkillExperience", "增加技能经验", null),
                new InquiryElement("TeleportPlayer", "传送玩家", null),
                new InquiryElement("Marry", "与对话者结婚", null),
                new InquiryElement("DemandGold", "玩家从NPC身上得到金币", null),
                new InquiryElement("GiveValuableItem", "赠送高价值物品", null),
                new InquiryElement("AddAttributePoint", "增加属性点", null),
                new InquiryElement("AddFocusPoint", "增加专精点", null),
                new InquiryElement("ChangeClanRenown", "更改家族声望", null),
                new InquiryElement("AddTroopToParty", "添加士兵到队伍", null),
                new InquiryElement("RemoveTroopFromParty", "部队失去士兵", null),
                new InquiryElement("ChangeSettlementOwner", "更改定居点所有者", null),
                new InquiryElement("UnlockPerk", "解锁特技", null),
                new InquiryElement("JoinPlayerClan", "英雄加入玩家家族", null),
                new InquiryElement("KillFactionLord", "指定派系的领主死亡", null),
                new InquiryElement("KillLord", "指定领主死亡", null),
                new InquiryElement("MakeLordNoble", "指定派系的领主成为贵族", null),
                new InquiryElement("TransferSettlementsBulk", "批量定居点划分给指定派系", null),
                new InquiryElement("MakeLordLeader", "指定领主继任领袖", null),
                new InquiryElement("None", "无后果", null)
            };

            // The two 1 arguments limit the popup to exactly one selected element, which is why
            // the handlers read only the first selected item.
            MBInformationManager.ShowMultiSelectionInquiry(
                new MultiSelectionInquiryData(
                    new TextObject("{=DE_select_consequence}选择后果类型").ToString(),
                    new TextObject("{=DE_choose_consequence}为对话添加触发后果，选择'完成设置'保存。").ToString(),
                    options,
                    true,
                    1,
                    1,
                    new TextObject("{=DE_confirm}确认").ToString(),
                    new TextObject("{=DE_cancel}取消").ToString(),
                    selected =>
                    {
                        // The identifier is cast with 'as', so a missing selection or a non-string
                        // identifier yields null. Null matches neither literal and falls through
                        // to ConfigureConsequence.
                        var selectedType = selected.FirstOrDefault()?.Identifier as string;
                        // Done finishes the session. Finishing with no entries still leaves a
                        // single "None" entry, so a completed line never has an empty list. For
                        // example, a line with zero consequences ends up with exactly [None].
                        if (selectedType == "Done")
                        {
                            // Only fills in when the list is empty. Existing entries, including an
                            // earlier "None" next to real ones, are left as they are.
                            if (!_currentLine.Consequences.Any())
                                _currentLine.Consequences.Add(new DialogueConsequence { Type = "None" });
                            InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_consequences_set}后果设置完成！").ToString(), Colors.Green));
                            onComplete?.Invoke();
                        }
                        else if (selectedType == "None")
                        {
                            // None discards everything chosen so far, including troop entries, and
                            // leaves exactly one "None" entry. The menu then reopens rather than
                            // finishing, so the user still has to pick Done.
                            _currentLine.Consequences.Clear();
                            _currentLine.Consequences.Add(new DialogueConsequence { Type = "None" });
                            // Recursion through the popup callback, not a real call-stack loop.
                            // Each call only queues a new popup and returns.
                            ShowConsequenceTypeMenu(onComplete);
                        }
                        else
                        {
                            // Every remaining type, including a null or unrecognised identifier,
                            // is handled by ConfigureConsequence. Unknown identifiers reach its
                            // final text-entry branch.
                            ConfigureConsequence(selectedType, onComplete);
                        }
                    },
                    _ => onComplete?.Invoke(),
                    "",
                    true),
                true);
        }

        /// <summary>
        /// Dispatches on the type string. Each branch gathers its value through one to three
        /// chained popups, validates it, appends one entry and reopens the type menu. Cancelling
        /// any inner popup also reopens the type menu without adding anything.
        /// </summary>
        private void ConfigureConsequence(string consequenceType, Action onComplete)
        {
            // Marry needs no parameter, so it is stored with a null Value and added immediately.
            if (consequenceType == "Marry")
            {
                AddConsequence(consequenceType, null);
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_consequence_added}已添加后果：{TYPE}").SetTextVariable("TYPE", consequenceType).ToString(), Colors.Green));
                ShowConsequenceTypeMenu(onComplete);
            }
            else if (consequenceType == "AddItem")
            {
                // Offers every item that the player did not craft and whose type is not Invalid.
                // The item's StringId is both the popup identifier and the stored value, and its
                // image is shown beside the name.
                var items = Items.All.Where(item => !item.IsCraftedByPlayer && item.Type != ItemObject.ItemTypeEnum.Invalid)
                    .Select(item => new InquiryElement(item.StringId, item.Name.ToString(), new ImageIdentifier(item)))
                    .ToList();
                // The same guard appears in each list branch: an empty candidate list shows an
                // error and returns to the type menu instead of opening an empty popup.
                if (!items.Any())
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_items}没有可用的物品！").ToString(), Colors.Red));
                    ShowConsequenceTypeMenu(onComplete);
                    return;
                }
                MBInformationManager.ShowMultiSelectionInquiry(
                    new MultiSelectionInquiryData(
                        new TextObject("{=DE_select_item}选择物品").ToString(),
                        new TextObject("{=DE_select_item_desc}选择要添加的物品。").ToString(),
                        items,
                        true,
                        1,
                        1,
                        new TextObject("{=DE_confirm}确认").ToString(),
                        new TextObject("{=DE_cancel}取消").ToString(),
                        selected =>
                        {
                            // Same extraction as the main menu. A null or empty id stops here with
                            // a message before any lookup is attempted.
                            var itemId = selected.FirstOrDefault()?.Identifier as string;
                            if (string.IsNullOrEmpty(itemId))
                            {
                                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_item_selected}未选择任何物品！").ToString(), Colors.Red));
                                return;
                            }
                            // Re-resolves the chosen id through the object manager, so an id that
                            // no longer maps to an ItemObject is reported and not stored.
                            var item = Game.Current.ObjectManager.GetObject<ItemObject>(itemId);
                            if (item == null)
                            {
                                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_item}无效的物品ID：{ID}").SetTextVariable("ID", itemId).ToString(), Colors.Red));
                                return;
                            }
                            // Stores only the StringId. The item's display name is used just for
                            // the confirmation message.
                            AddConsequence(consequenceType, itemId);
                            InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_consequence_added}已添加后果：AddItem = {ITEM_NAME}").SetTextVariable("ITEM_NAME", item.Name).ToString(), Colors.Green));
                            ShowConsequenceTypeMenu(onComplete);
                        },
                        _ => ShowConsequenceTypeMenu(onComplete),
                        "",
                        true));
            }
            else if (consequenceType == "AddSkillExperience")
            {
                // The skills come from the default hero skill set, keyed by their StringId. After
                // a skill is picked, a second text popup asks for the amount.
                var skills = CharacterDefinitions.DefaultHeroSkills
                    .Select(skill => new InquiryElement(skill.StringId, skill.Name.ToString(), null))
                    .ToList();
                if (!skills.Any())
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_skills}没有可用的技能！").ToString(), Colors.Red));
                    ShowConsequenceTypeMenu(onComplete);
                    return;
                }
                MBInformationManager.ShowMultiSelectionInquiry(
                    new MultiSelectionInquiryData(
                        new TextObject("{=DE_select_skill}选择技能").ToString(),
                        new TextObject("{=DE_select_skill_desc}选择要增加经验的技能。").ToString(),
                        skills,
                        true,
                        1,
                        1,
                        new TextObject("{=DE_confirm}确认").ToString(),
                        new TextObject("{=DE_cancel}取消").ToString(),
                        selected =>
                        {
                            var skillId = selected.FirstOrDefault()?.Identifier as string;
                            if (string.IsNullOrEmpty(skillId))
                            {
                                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_skill_selected}未选择任何技能！").ToString(), Colors.Red));
                                return;
                            }
                            // Nested inside the skill callback, so skillId stays captured for the
                            // amount handler below.
                            InformationManager.ShowTextInquiry(
                                new TextInquiryData(
                                    new TextObject("{=DE_enter_exp}输入经验值").ToString(),
                                    "输入要增加的经验值（例如 1000）",
                                    true,
                                    false,
                                    new TextObject("{=DE_confirm}确认").ToString(),
                                    new TextObject("{=DE_cancel}取消").ToString(),
                                    expValue =>
                                    {
                                        // Rejects text that is not an int, overflows int, or is
                                        // zero or negative. For example, "1000" passes, while "0",
                                        // "-5" and "abc" reopen the menu.
                                        if (!int.TryParse(expValue, out int exp) || exp <= 0)
                                        {
                                            InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_exp}经验值必须为正数！").ToString(), Colors.Red));
                                            ShowConsequenceTypeMenu(onComplete);
                                            return;
                                        }
                                        // Value format is "skillId:amount". The amount part is the
                                        // text exactly as typed after it passed the check above;
                                        // for example, a skill id plus "1000" becomes
                                        // "<skillId>:1000".
                                        AddConsequence(consequenceType, $"{skillId}:{expValue}");
                                        InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_consequence_added}已添加后果：AddSkillExperience = {SKILL} ({AMOUNT})").SetTextVariable("SKILL", skillId).SetTextVariable("AMOUNT", expValue).ToString(), Colors.Green));
                                        ShowConsequenceTypeMenu(onComplete);
                                    },
                                    () => ShowConsequenceTypeMenu(onComplete)));
                        },
                        _ => ShowConsequenceTypeMenu(onComplete),
                        "",
                        true));
            }
            else if (consequenceType == "TeleportPlayer")
            {
                // Only towns and castles are offered; villages and other settlement kinds are
                // filtered out. The settlement StringId is what gets stored.
                var settlements = Settlement.All.Where(s => s.IsTown || s.IsCastle)
                    .Select(s => new InquiryElement(s.StringId, s.Name.ToString(), null))
                    .ToList();
                if (!settlements.Any())
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_settlements}没有可用的定居点！").ToString(), Colors.Red));
                    ShowConsequenceTypeMenu(onComplete);
                    return;
                }
                MBInformationManager.ShowMultiSelectionInquiry(
                    new MultiSelectionInquiryData(
                        new TextObject("{=DE_select_settlement}选择定居点").ToString(),
                        new TextObject("{=DE_select_settlement_desc}选择要传送到的定居点。").ToString(),
                        settlements,
                        true,
                        1,
                        1,
                        new TextObject("{=DE_confirm}确认").ToString(),
                        new TextObject("{=DE_cancel}取消").ToString(),
                        selected =>
                        {
                            var settlementId = selected.FirstOrDefault()?.Identifier as string;
                            if (string.IsNullOrEmpty(settlementId))
                            {
                                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_settlement_selected}未选择任何定居点！").ToString(), Colors.Red));
                                return;
                            }
                            // The value is the bare settlement id; the confirmation shows the id,
                            // not the display name.
                            AddConsequence(consequenceType, settlementId);
                            InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_consequence_added}已添加后果：TeleportPlayer = {SETTLEMENT}").SetTextVariable("SETTLEMENT", settlementId).ToString(), Colors.Green));
                            ShowConsequenceTypeMenu(onComplete);
                        },
                        _ => ShowConsequenceTypeMenu(onComplete),
                        "",
                        true));
            }
            else if (consequenceType == "AddTroopToParty")
            {
                // 直接打开部队选择界面
                OpenTroopSelectionScreen(onComplete, "Add");
            }
            else if (consequenceType == "RemoveTroopFromParty")
            {
                // 直接打开部队选择界面
                OpenTroopSelectionScreen(onComplete, "Remove");
            }
            else if (consequenceType == "ChangeSettlementOwner")
            {
                // Same town-and-castle filter as TeleportPlayer. Here the settlement is only the
                // first half of a two-step choice.
                var settlements = Settlement.All.Where(s => s.IsTown || s.IsCastle)
                    .Select(s => new InquiryElement(s.StringId, s.Name.ToString(), null))
                    .ToList();
                if (!settlements.Any())
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_settlements}没有可用的定居点！").ToString(), Colors.Red));
                    ShowConsequenceTypeMenu(onComplete);
                    return;
                }
                MBInformationManager.ShowMultiSelectionInquiry(
                    new MultiSelectionInquiryData(
                        new TextObject("{=DE_select_settlement}选择定居点").ToString(),
                        new TextObject("{=DE_select_settlement_desc}选择要更改所有者的定居点。").ToString(),
                        settlements,
                        true,
                        1,
                        1,
                        new TextObject("{=DE_confirm}确认").ToString(),
                        new TextObject("{=DE_cancel}取消").ToString(),
                        selected =>
                        {
                            var settlementId = selected.FirstOrDefault()?.Identifier as string;
                            if (string.IsNullOrEmpty(settlementId))
                            {
                                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_settlement_selected}未选择任何定居点！").ToString(), Colors.Red));
                                return;
                            }
                            // Clan candidates are built only after a settlement is picked, and
                            // only clans not marked eliminated are offered. An empty result
                            // returns to the type menu and drops the settlement choice.
                            var clans = Clan.All.Where(c => !c.IsEliminated)
                                .Select(c => new InquiryElement(c.StringId, c.Name.ToString(), null))
                                .ToList();
                            if (!clans.Any())
                            {
                                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_clans}没有可用的家族！").ToString(), Colors.Red));
                                ShowConsequenceTypeMenu(onComplete);
                                return;
                            }
                            MBInformationManager.ShowMultiSelectionInquiry(
                                new MultiSelectionInquiryData(
                                    new TextObject("{=DE_select_clan}选择家族").ToString(),
                                    new TextObject("{=DE_select_clan_desc}选择定居点的新所有者家族。").ToString(),
                                    clans,
                                    true,
                                    1,
                                    1,
                                    new TextObject("{=DE_confirm}确认").ToString(),
                                    new TextObject("{=DE_cancel}取消").ToString(),
                                    clanSelected =>
                                    {
                                        var clanId = clanSelected.FirstOrDefault()?.Identifier as string;
                                        if (string.IsNullOrEmpty(clanId))
                                        {
                                            InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_clan_selected}未选择任何家族！").ToString(), Colors.Red));
                                            return;
                                        }
                                        // Value format is "settlementId:clanId", built from the
                                        // settlement captured by the outer callback and the clan
                                        // just picked.
                                        AddConsequence(consequenceType, $"{settlementId}:{clanId}");
                                        InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_consequence_added}已添加后果：ChangeSettlementOwner = {SETTLEMENT} to {CLAN}").SetTextVariable("SETTLEMENT", settlementId).SetTextVariable("CLAN", clanId).ToString(), Colors.Green));
                                        ShowConsequenceTypeMenu(onComplete);
                                    },
                                    _ => ShowConsequenceTypeMenu(onComplete),
                                    "",
                                    true));
                        },
                        _ => ShowConsequenceTypeMenu(onComplete),
                        "",
                        true));
            }
            else if (consequenceType == "UnlockPerk")
            {
                // Every perk in PerkObject.All is offered with no filtering, and the stored value
                // is the perk's StringId.
                var perks = PerkObject.All
                    .Select(p => new InquiryElement(p.StringId, p.Name.ToString(), null))
                    .ToList();
                if (!perks.Any())
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_perks}没有可用的特技！").ToString(), Colors.Red));
                    ShowConsequenceTypeMenu(onComplete);
                    return;
                }
                MBInformationManager.ShowMultiSelectionInquiry(
                    new MultiSelectionInquiryData(
                        new TextObject("{=DE_select_perk}选择特技").ToString(),
                        new TextObject("{=DE_select_perk_desc}选择要解锁的特技。").ToString(),
                        perks,
                        true,
                        1,
                        1,
                        new TextObject("{=DE_confirm}确认").ToString(),
                        new TextObject("{=DE_cancel}取消").ToString(),
                        selected =>
                        {
                            var perkId = selected.FirstOrDefault()?.Identifier as string;
                            if (string.IsNullOrEmpty(perkId))
                            {
                                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_perk_selected}未选择任何特技！").ToString(), Colors.Red));
                                return;
                            }
                            AddConsequence(consequenceType, perkId);
                            InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_consequence_added}已添加后果：UnlockPerk = {PERK}").SetTextVariable("PERK", perkId).ToString(), Colors.Green));
                            ShowConsequenceTypeMenu(onComplete);
                        },
                        _ => ShowConsequenceTypeMenu(onComplete),
                        "",
                        true));
            }
            else if (consequenceType == "AddAttributePoint" || consequenceType == "AddFocusPoint" || consequenceType == "ChangeClanRenown")
            {
                // One text prompt serves three types. The nested conditional only changes the noun
                // shown in the hint, and the same positive-integer rule applies to all three.
                InformationManager.ShowTextInquiry(
                    new TextInquiryData(
                        new TextObject("{=DE_enter_point_count}输入点数").ToString(),
                        $"输入要增加的{(consequenceType == "AddAttributePoint" ? "属性" : consequenceType == "AddFocusPoint" ? "专精" : "家族声望")}点数（例如 1）",
                        true,
                        false,
                        new TextObject("{=DE_confirm}确认").ToString(),
                        new TextObject("{=DE_cancel}取消").ToString(),
                        value =>
                        {
                            // Accepts only parsed values above zero. "3" passes; "0", "-1" and
                            // text that overflows int are rejected and the menu reopens.
                            if (!int.TryParse(value, out int count) || count <= 0)
                            {
                                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_points}点数必须为正整数！").ToString(), Colors.Red));
                                ShowConsequenceTypeMenu(onComplete);
                                return;
                            }
                            // Stores the parsed number re-rendered with ToString, not the raw
                            // input. For example, typing "007" stores "7".
                            AddConsequence(consequenceType, count.ToString());
                            InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_consequence_added}已添加后果：{TYPE} = {VALUE}").SetTextVariable("TYPE", consequenceType).SetTextVariable("VALUE", count).ToString(), Colors.Green));
                            ShowConsequenceTypeMenu(onComplete);
                        },
                        () => ShowConsequenceTypeMenu(onComplete)));
            }
            else if (consequenceType == "KillFactionLord")
            {
                // Lists every kingdom by StringId, and that id alone becomes the value. Which
                // lords are affected is decided wherever the consequence is later applied.
                var kingdoms = Kingdom.All
                    .Select(k => new InquiryElement(k.StringId, k.Name.ToString(), null))
                    .ToList();
                if (!kingdoms.Any())
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_kingdoms}没有可用的王国！").ToString(), Colors.Red));
                    ShowConsequenceTypeMenu(onComplete);
                    return;
                }
                MBInformationManager.ShowMultiSelectionInquiry(
                    new MultiSelectionInquiryData(
                        new TextObject("{=DE_select_kingdom}选择王国").ToString(),
                        new TextObject("{=DE_select_kingdom_to_kill}选择要杀死所有领主的王国。").ToString(),
                        kingdoms,
                        true,
                        1,
                        1,
                        new TextObject("{=DE_confirm}确认").ToString(),
                        new TextObject("{=DE_cancel}取消").ToString(),
                        selected =>
                        {
                            var kingdomId = selected.FirstOrDefault()?.Identifier as string;
                            if (string.IsNullOrEmpty(kingdomId))
                            {
                                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_kingdom_selected}未选择任何王国！").ToString(), Colors.Red));
                                return;
                            }
                            // Value is just the kingdom id.
                            AddConsequence(consequenceType, kingdomId);
                            InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_consequence_added}已添加后果：KillFactionLord = {KINGDOM}").SetTextVariable("KINGDOM", kingdomId).ToString(), Colors.Green));
                            ShowConsequenceTypeMenu(onComplete);
                        },
                        _ => ShowConsequenceTypeMenu(onComplete),
                        "",
                        true));
            }
            else if (consequenceType == "KillLord")
            {
                // Candidates are living heroes flagged IsLord, each shown with a portrait built
                // from its CharacterObject; the stored value is the hero's StringId.
                var lords = Hero.AllAliveHeroes.Where(h => h.IsLord)
                    .Select(h => new InquiryElement(h.StringId, h.Name.ToString(), new ImageIdentifier(CharacterCode.CreateFrom(h.CharacterObject))))
                    .ToList();
                if (!lords.Any())
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_lords}没有可用的领主！").ToString(), Colors.Red));
                    ShowConsequenceTypeMenu(onComplete);
                    return;
                }
                MBInformationManager.ShowMultiSelectionInquiry(
                    new MultiSelectionInquiryData(
                        new TextObject("{=DE_select_lord}选择领主").ToString(),
                        new TextObject("{=DE_select_lord_to_kill}选择要杀死的领主。").ToString(),
                        lords,
                        true,
                        1,
                        1,
                        new TextObject("{=DE_confirm}确认").ToString(),
                        new TextObject("{=DE_cancel}取消").ToString(),
                        selected =>
                        {
                            var lordId = selected.FirstOrDefault()?.Identifier as string;
                            if (string.IsNullOrEmpty(lordId))
                            {
                                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_lord_selected}未选择任何领主！").ToString(), Colors.Red));
                                return;
                            }
                            AddConsequence(consequenceType, lordId);
                            InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_consequence_added}已添加后果：KillLord = {LORD}").SetTextVariable("LORD", lordId).ToString(), Colors.Green));
                            ShowConsequenceTypeMenu(onComplete);
                        },
                        _ => ShowConsequenceTypeMenu(onComplete),
                        "",
                        true));
            }
            else if (consequenceType == "MakeLordNoble")
            {
                // Two-step kingdom choice. Its element list is reused for the second popup with
                // the first choice removed.
                var kingdomElements = Kingdom.All
                    .Select(k => new InquiryElement(k.StringId, k.Name.ToString(), null))
                    .ToList();
                // At least two kingdoms are required, so the target list is never empty after
                // excluding the source. For example, with three kingdoms, picking one as source
                // leaves two targets.
                if (kingdomElements.Count < 2)
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_not_enough_kingdoms}需要至少两个王国才能执行此操作！").ToString(), Colors.Red));
                    ShowConsequenceTypeMenu(onComplete);
                    return;
                }
                MBInformationManager.ShowMultiSelectionInquiry(
                    new MultiSelectionInquiryData(
                        new TextObject("{=DE_select_source_kingdom}选择源王国").ToString(),
                        new TextObject("{=DE_select_source_kingdom_desc}选择要转移领主的源王国。").ToString(),
                        kingdomElements,
                        true,
                        1,
                        1,
                        new TextObject("{=DE_confirm}确认").ToString(),
                        new TextObject("{=DE_cancel}取消").ToString(),
                        selected =>
                        {
                            var sourceKingdomId = selected.FirstOrDefault()?.Identifier as string;
                            if (string.IsNullOrEmpty(sourceKingdomId))
                            {
                                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_kingdom_selected}未选择任何王国！").ToString(), Colors.Red));
                                return;
                            }
                            // Compares identifiers as strings, so exactly the element whose id
                            // equals the chosen source is dropped and source and target can never
                            // match.
                            var validTargetElements = kingdomElements.Where(k => k.Identifier as string != sourceKingdomId).ToList();
                            MBInformationManager.ShowMultiSelectionInquiry(
                                new MultiSelectionInquiryData(
                                    new TextObject("{=DE_select_target_kingdom}选择目标王国").ToString(),
                                    new TextObject("{=DE_select_target_kingdom_desc}选择领主要转移到的目标王国。").ToString(),
                                    validTargetElements,
                                    true,
                                    1,
                                    1,
                                    new TextObject("{=DE_confirm}确认").ToString(),
                                    new TextObject("{=DE_cancel}取消").ToString(),
                                    targetSelected =>
                                    {
                                        var targetKingdomId = targetSelected.FirstOrDefault()?.Identifier as string;
                                        if (string.IsNullOrEmpty(targetKingdomId))
                                        {
                                            InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_kingdom_selected}未选择任何王国！").ToString(), Colors.Red));
                                            return;
                                        }
                                        // Value format is "sourceKingdomId:targetKingdomId", in
                                        // that order.
                                        AddConsequence(consequenceType, $"{sourceKingdomId}:{targetKingdomId}");
                                        InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_consequence_added}已添加后果：MakeLordNoble = {SOURCE} to {TARGET}").SetTextVariable("SOURCE", sourceKingdomId).SetTextVariable("TARGET", targetKingdomId).ToString(), Colors.Green));
                                        ShowConsequenceTypeMenu(onComplete);
                                    },
                                    _ => ShowConsequenceTypeMenu(onComplete),
                                    "",
                                    true));
                        },
                        _ => ShowConsequenceTypeMenu(onComplete),
                        "",
                        true));
            }
            else if (consequenceType == "TransferSettlementsBulk")
            {
                // A fixed list of four settlement-type keywords whose identifiers are stored
                // verbatim as the first half of the value: All, Town, Castle or Village.
                var settlementTypeOptions = new List<InquiryElement>
                {
                    new InquiryElement("All", "所有定居点", null),
                    new InquiryElement("Town", "城镇", null),
                    new InquiryElement("Castle", "城堡", null),
                    new InquiryElement("Village", "村庄", null)
                };
                MBInformationManager.ShowMultiSelectionInquiry(
                    new MultiSelectionInquiryData(
                        new TextObject("{=DE_select_settlement_type}选择定居点类型").ToString(),
                        new TextObject("{=DE_select_settlement_type_desc}选择要批量转移的定居点类型。").ToString(),
                        settlementTypeOptions,
                        true,
                        1,
                        1,
                        new TextObject("{=DE_confirm}确认").ToString(),
                        new TextObject("{=DE_cancel}取消").ToString(),
                        typeSelected =>
                        {
                            var settlementType = typeSelected.FirstOrDefault()?.Identifier as string;
                            if (string.IsNullOrEmpty(settlementType))
                            {
                                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_type_selected}未选择任何类型！").ToString(), Colors.Red));
                                return;
                            }
                            var clans = Clan.All.Where(c => !c.IsEliminated)
                                .Select(c => new InquiryElement(c.StringId, c.Name.ToString(), new ImageIdentifier(c.Banner)))
                                .ToList();
                            if (!clans.Any())
                            {
                                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_clans}没有可用的家族！").ToString(), Colors.Red));
                                ShowConsequenceTypeMenu(onComplete);
                                return;
                            }
                            MBInformationManager.ShowMultiSelectionInquiry(
                                new MultiSelectionInquiryData(
                                    new TextObject("{=DE_select_clan}选择家族").ToString(),
                                    new TextObject("{=DE_select_clan_desc}选择要接收定居点的家族。").ToString(),
                                    clans,
                                    true,
                                    1,
                                    1,
                                    new TextObject("{=DE_confirm}确认").ToString(),
                                    new TextObject("{=DE_cancel}取消").ToString(),
                                    clanSelected =>
                                    {
                                        var clanId = clanSelected.FirstOrDefault()?.Identifier as string;
                                        if (string.IsNullOrEmpty(clanId))
                                        {
                                            InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_clan_selected}未选择任何家族！").ToString(), Colors.Red));
                                            return;
                                        }
                                        // Value format is "type:clanId". For example, choosing
                                        // Castle and then a clan with id c stores "Castle:c".
                                        AddConsequence(consequenceType, $"{settlementType}:{clanId}");
                                        InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_consequence_added}已添加后果：TransferSettlementsBulk = {TYPE} to {CLAN}").SetTextVariable("TYPE", settlementType).SetTextVariable("CLAN", clanId).ToString(), Colors.Green));
                                        ShowConsequenceTypeMenu(onComplete);
                                    },
                                    _ => ShowConsequenceTypeMenu(onComplete),
                                    "",
                                    true));
                        },
                        _ => ShowConsequenceTypeMenu(onComplete),
                        "",
                        true));
            }
            else if (consequenceType == "JoinPlayerClan")
            {
                // Offers living heroes who are not the player, belong to a clan other than the
                // player's, and are not children or prisoners. Each label shows the hero's name,
                // clan name and whether the hero leads that clan, and the list is sorted
                // alphabetically by that label text.
                var availableHeroes = Hero.AllAliveHeroes
                    .Where(h => !h.IsHumanPlayerCharacter && h.Clan != Clan.PlayerClan && h.Clan != null && !h.IsChild && !h.IsPrisoner && h.IsAlive)
                    .Select(h => new InquiryElement(h.StringId, $"{h.Name} ({h.Clan?.Name.ToString() ?? "无家族"}) - {(h.Clan?.Leader == h ? "领袖" : "成员")}", new ImageIdentifier(CharacterCode.CreateFrom(h.CharacterObject))))
                    .OrderBy(h => h.Title)
                    .ToList();
                if (!availableHeroes.Any())
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_available_heroes}没有可加入的英雄！").ToString(), Colors.Red));
                    ShowConsequenceTypeMenu(onComplete);
                    return;
                }
                MBInformationManager.ShowMultiSelectionInquiry(
                    new MultiSelectionInquiryData(
                        new TextObject("{=DE_select_hero}选择英雄").ToString(),
                        new TextObject("{=DE_select_hero_to_join}选择要加入玩家家族的英雄。注意：如果选择的英雄是其家族领袖，领导权将自动转移。").ToString(),
                        availableHeroes,
                        true,
                        1,
                        1,
                        new TextObject("{=DE_confirm}确认").ToString(),
                        new TextObject("{=DE_cancel}取消").ToString(),
                        selected =>
                        {
                            var heroId = selected.FirstOrDefault()?.Identifier as string;
                            if (string.IsNullOrEmpty(heroId))
                            {
                                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_hero_selected}未选择任何英雄！").ToString(), Colors.Red));
                                return;
                            }
                            // Looks the hero up again among living heroes by the chosen id. If it
                            // is not found, nothing is added, but the menu still reopens below.
                            var hero = Hero.AllAliveHeroes.FirstOrDefault(h => h.StringId == heroId);
                            if (hero != null)
                            {
                                AddConsequence(consequenceType, heroId);
                                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_consequence_added}已添加后果：JoinPlayerClan = {HERO}").SetTextVariable("HERO", hero.Name).ToString(), Colors.Green));
                            }
                            // Runs whether or not an entry was added, so a vanished hero silently
                            // returns to the menu.
                            ShowConsequenceTypeMenu(onComplete);
                        },
                        _ => ShowConsequenceTypeMenu(onComplete),
                        "",
                        true));
            }
            else if (consequenceType == "MakeLordLeader")
            {
                // Broader than KillLord: any living non-player hero with a clan qualifies, whether
                // or not the hero is flagged as a lord. Labels pair the hero's name with the clan
                // name.
                var lords = Hero.AllAliveHeroes.Where(h => h.Clan != null && !h.IsHumanPlayerCharacter)
                    .Select(h => new InquiryElement(h.StringId, $"{h.Name} ({h.Clan.Name})", null))
                    .ToList();
                if (!lords.Any())
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_lords}没有可用的领主！").ToString(), Colors.Red));
                    ShowConsequenceTypeMenu(onComplete);
                    return;
                }
                MBInformationManager.ShowMultiSelectionInquiry(
                    new MultiSelectionInquiryData(
                        new TextObject("{=DE_select_lord}选择领主").ToString(),
                        new TextObject("{=DE_select_lord_desc}选择要设为领导人的领主。").ToString(),
                        lords,
                        true,
                        1,
                        1,
                        new TextObject("{=DE_confirm}确认").ToString(),
                        new TextObject("{=DE_cancel}取消").ToString(),
                        lordSelected =>
                        {
                            var lordId = lordSelected.FirstOrDefault()?.Identifier as string;
                            if (string.IsNullOrEmpty(lordId))
                            {
                                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_lord_selected}未选择任何领主！").ToString(), Colors.Red));
                                return;
                            }
                            AddConsequence(consequenceType, lordId);
                            InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_consequence_added}已添加后果：MakeLordLeader = {LORD}").SetTextVariable("LORD", lordId).ToString(), Colors.Green));
                            ShowConsequenceTypeMenu(onComplete);
                        },
                        _ => ShowConsequenceTypeMenu(onComplete),
                        "",
                        true));
            }
            else
            {
                // Fallback for the remaining types, and for any unrecognised identifier, which
                // gets the generic hint. Only the hint text differs; validation below is chosen
                // per type.
                var prompt = consequenceType == "ChangeRelation" ? "输入好感度变化值（例如 10 或 -5）" :
                             consequenceType == "GiveGold" ? "输入金币数量（例如 500）" :
                             consequenceType == "DemandGold" ? "输入索取的金币数量（例如 500）" :
                             consequenceType == "CustomMessage" ? "输入自定义消息内容" :
                             consequenceType == "GiveValuableItem" ? "输入物品最低金币价值（例如 5000）" :
                             "输入后果值";
                InformationManager.ShowTextInquiry(
                    new TextInquiryData(
                        new TextObject("{=DE_enter_consequence}输入后果值").ToString(),
                        prompt,
                        true,
                        false,
                        new TextObject("{=DE_confirm}确认").ToString(),
                        new TextObject("{=DE_cancel}取消").ToString(),
                        value =>
                        {
                            // Blank or whitespace-only input is refused for every type in this
                            // branch, including CustomMessage, which has no further check.
                            if (string.IsNullOrWhiteSpace(value))
                            {
                                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_empty_consequence}后果值不能为空！").ToString(), Colors.Red));
                                ShowConsequenceTypeMenu(onComplete);
                                return;
                            }
                            // 验证数字类型的后果
                            if (consequenceType == "ChangeRelation")
                            {
                                // ChangeRelation accepts any int, including zero and negatives
                                // such as "-5", so a relation drop can be recorded.
                                if (!int.TryParse(value, out _))
                                {
                                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_number}请输入有效的数字！").ToString(), Colors.Red));
                                    ShowConsequenceTypeMenu(onComplete);
                                    return;
                                }
                            }
                            if (consequenceType == "GiveGold" || consequenceType == "DemandGold")
                            {
                                // Both gold types require a positive int. For example, "500"
                                // passes, while "0", "-500" and "3000000000", which overflows int,
                                // are rejected.
                                if (!int.TryParse(value, out int gold) || gold <= 0)
                                {
                                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_gold}金币数量必须为正数！").ToString(), Colors.Red));
                                    ShowConsequenceTypeMenu(onComplete);
                                    return;
                                }
                            }
                            if (consequenceType == "GiveValuableItem")
                            {
                                if (!int.TryParse(value, out int price) || price <= 0)
                                {
                                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_value}物品价值必须为正数！").ToString(), Colors.Red));
                                    ShowConsequenceTypeMenu(onComplete);
                                    return;
                                }
                            }
                            // Stores the input text exactly as typed, not a parsed number, for
                            // every type in this branch.
                            AddConsequence(consequenceType, value);
                            InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_consequence_added}已添加后果：{TYPE} = {VALUE}").SetTextVariable("TYPE", consequenceType).SetTextVariable("VALUE", value).ToString(), Colors.Green));
                            ShowConsequenceTypeMenu(onComplete);
                        },
                        () => ShowConsequenceTypeMenu(onComplete)));
            }
        }

        /// <summary>
        /// Entry point for the two troop types. It saves the callback and mode into the static
        /// fields before opening the screen, because the screen's handlers are static and read them
        /// from there.
        /// </summary>
        private void OpenTroopSelectionScreen(Action onComplete, string mode)
        {
            try
            {
                // Must be set before OpenPartyGui runs, since building the rosters and titles
                // already depends on _currentTroopMode.
                _onCompleteCallback = onComplete;
                _currentTroopMode = mode;

                // 直接打开原版部队管理界面
                OpenPartyGui();
            }
            catch (Exception ex)
            {
                // If opening the screen throws, the session ends by calling onComplete directly
                // instead of returning to the type menu, so entries added so far are kept but the
                // user leaves the editor.
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_troop_selection_error}部队选择界面出错：{ERROR}").SetTextVariable("ERROR", ex.Message).ToString(), Colors.Red));
                onComplete?.Invoke();
            }
        }

        /// <summary>
        /// Builds a party screen that acts as a troop picker rather than a real party. The left
        /// side holds a catalogue of troops, the right side holds the current selection, and the
        /// Done and Cancel handlers write entries and resume the menu loop.
        /// </summary>
        private static void OpenPartyGui()
        {
            // Assigns a new PartyScreenLogic and the TroopsManage mode to nonpublic fields of the
            // manager by name. This has to happen before the Initialize call below, which goes
            // through PartyScreenManager.PartyScreenLogic.
            ReflectUtil.SetNotPublicVar(PartyScreenManager.Instance, "_partyScreenLogic", new PartyScreenLogic());
            ReflectUtil.SetNotPublicVar(PartyScreenManager.Instance, "_currentMode", PartyScreenMode.TroopsManage);

            // Read once here to pick the right-hand name and the header text for the two modes.
            var isAddMode = _currentTroopMode == "Add";


            // Neither side has an owner party, so the rosters are standalone dummy rosters.
            // Members can be moved, while prisoners and accompanying units cannot. The left limit
            // is 0, the right limit is 1000, and troop upgrades are disabled.
            PartyScreenManager.PartyScreenLogic.Initialize(new PartyScreenLogicInitializationData
            {
                LeftOwnerParty = null,
                RightOwnerParty = null,
                // LeftPartyRoster (使用方式: 可用部队) - 显示所有部队
                LeftMemberRoster = GetFullTroopRoster(),
                LeftPrisonerRoster = TroopRoster.CreateDummyTroopRoster(),

                RightMemberRoster = GetSelectedTroopRoster(),
                RightPrisonerRoster = TroopRoster.CreateDummyTroopRoster(),

                // 指挥官
                LeftLeaderHero = null,
                RightLeaderHero = PartyBase.MainParty.LeaderHero,

                LeftPartyMembersSizeLimit = 0,
                LeftPartyPrisonersSizeLimit = 0,
                RightPartyMembersSizeLimit = 1000, // 允许选择多个部队
                RightPartyPrisonersSizeLimit = 0,

                LeftPartyName = new TextObject("{=DE_available_troops}可用部队"),
                RightPartyName = new TextObject(isAddMode ? "{=DE_selected_troops}选择的部队" : "{=DE_troops_to_remove}要移除的部队"),
                TroopTransferableDelegate = TroopTransferableDelegate,
                PartyPresentationDoneButtonDelegate = ProcessTroopSelection,
                PartyPresentationDoneButtonConditionDelegate = null, // 始终启用完成按钮
                PartyPresentationCancelButtonActivateDelegate = null,
                PartyPresentationCancelButtonDelegate = () =>
                {
                    _currentInstance?.ShowConsequenceTypeMenu(_onCompleteCallback);
                },
                IsDismissMode = true,
                IsTroopUpgradesDisabled = true,
                Header = new TextObject(isAddMode ? "{=DE_select_troops_to_add}选择要添加的部队" : "{=DE_select_troops_to_remove}选择要移除的部队"),
                PartyScreenClosedDelegate = null,
                TransferHealthiesGetWoundedsFirst = false,
                ShowProgressBar = false,
                MemberTransferState = PartyScreenLogic.TransferState.Transferable, // 只允许转移部队
                PrisonerTransferState = PartyScreenLogic.TransferState.NotTransferable,
                AccompanyingTransferState = PartyScreenLogic.TransferState.NotTransferable,
            });

            // The state is created and bound to the logic that was just initialized, then pushed,
            // which is what makes the screen appear.
            var partyScreenState = Game.Current.GameStateManager.CreateState<PartyState>();
            partyScreenState.InitializeLogic(PartyScreenManager.PartyScreenLogic);
            Game.Current.GameStateManager.PushState(partyScreenState);
        }

        /// <summary>
        /// Preloads the right-hand side with the entries already saved for the current mode, so
        /// reopening the screen shows earlier choices. Done then rewrites the whole set from
        /// whatever stays on the right.
        /// </summary>
        private static TroopRoster GetSelectedTroopRoster()
        {
            var roster = TroopRoster.CreateDummyTroopRoster();

            // Without a live instance or consequence list, the picker starts with an empty
            // selection.
            if (_currentInstance?._currentLine?.Consequences != null)
            {
                var isAddMode = _currentTroopMode == "Add";
                string targetConsequenceType = isAddMode ? "AddTroopToParty" : "RemoveTroopFromParty";

                // Picks only entries of the type matching the mode that have a non-empty value.
                // Entries of the other troop type are ignored.
                var existingConsequences = _currentInstance._currentLine.Consequences
                    .Where(c => c.Type == targetConsequenceType && !string.IsNullOrEmpty(c.Value))
                    .ToList();

                foreach (var consequence in existingConsequences)
                {
                    try
                    {
                        // Expects "troopId:count". For example, "t:5" gives ["t", "5"] and count
                        // 5, while a value containing a second ':' gives three parts and is
                        // skipped.
                        var parts = consequence.Value.Split(':');
                        // Entries that do not match this shape are skipped quietly; only
                        // exceptions produce the warning below.
                        if (parts.Length == 2 && int.TryParse(parts[1], out int count))
                        {
                            string troopId = parts[0];
                            var troop = CharacterObject.All.FirstOrDefault(c => c.StringId == troopId);
                            if (troop != null && count > 0)
                            {
                                // Only troops still found by StringId, with a positive count, are
                                // added. Repeated entries for the same troop add up, so "t:2" and
                                // "t:3" preload 5.
                                roster.AddToCounts(troop, count);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one entry is reported as a yellow warning, and the loop
                        // continues with the remaining entries.
                        InformationManager.DisplayMessage(new InformationMessage($"解析部队后果时出错: {ex.Message}", Colors.Yellow));
                    }
                }
            }

            return roster;
        }

        /// <summary>
        /// Builds the left-hand catalogue: every non-hero soldier that has a culture, ordered by
        /// culture name and then by level.
        /// </summary>
        private static TroopRoster GetFullTroopRoster()
        {
            var roster = TroopRoster.CreateDummyTroopRoster();
            var allTroops = CharacterObject.All
                .Where(t => t.IsSoldier && !t.IsHero && t.Culture != null)
                .OrderBy(t => t.Culture.Name.ToString())
                .ThenBy(t => t.Level)
                .ToList();

            foreach (var troop in allTroops)
            {
                // Each troop gets a fixed stock of 100, which is therefore the most of one troop
                // that can be moved to the right side in a single session.
                roster.AddToCounts(troop, 100); // Add 100 of each
            }
            return roster;
        }

        /// <summary>
        /// Lets any non-hero be moved between the two sides, whatever its type, side or party.
        /// Heroes stay where they are.
        /// </summary>
        private static bool TroopTransferableDelegate(CharacterObject partyCharacter, PartyScreenLogic.TroopType type, PartyScreenLogic.PartyRosterSide side, PartyBase leftOwnerParty)
        {
            return !partyCharacter.IsHero;
        }

        /// <summary>
        /// Done handler. It replaces every saved entry of the current troop type with one entry per
        /// troop left on the right side, then returns to the type menu.
        /// </summary>
        private static bool ProcessTroopSelection(TroopRoster leftMemberRoster, TroopRoster leftPrisonRoster, TroopRoster rightMemberRoster, TroopRoster rightPrisonRoster, FlattenedTroopRoster takenPrisonerRoster, FlattenedTroopRoster releasedPrisonerRoster, bool isForced, PartyBase leftParty = null, PartyBase rightParty = null)
        {
            try
            {
                var isAddMode = _currentTroopMode == "Add";
                string consequenceType = isAddMode ? "AddTroopToParty" : "RemoveTroopFromParty";
                string actionText = isAddMode ? "添加" : "移除";

                if (_currentInstance?._currentLine?.Consequences != null)
                {
                    // Clears the old entries of this type first, because the right roster already
                    // contains the preloaded earlier selection. Re-adding on top of them would
                    // count each troop twice.
                    _currentInstance._currentLine.Consequences.RemoveAll(c => c.Type == consequenceType);
                }

                var selectedTroops = new List<(CharacterObject troop, int count)>();
                // Walks the right roster by index and keeps only troops with a positive count. If
                // the right side is emptied, no entries of this type remain after the removal
                // above.
                for (int i = 0; i < rightMemberRoster.Count; i++)
                {
                    var troop = rightMemberRoster.GetCharacterAtIndex(i);
                    int count = rightMemberRoster.GetTroopCount(troop);
                    if (count > 0)
                    {
                        selectedTroops.Add((troop, count));
                    }
                }

                // For example, leaving 5 of troop a and 2 of troop b on the right produces two
                // entries, "a:5" and "b:2", each with its own message.
                if (selectedTroops.Any())
                {
                    foreach (var (troop, count) in selectedTroops)
                    {
                        AddTroopConsequence(consequenceType, troop.StringId, count);
                        InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_troop_consequence_added}已添加部队后果：{ACTION} {TROOP} x{COUNT}").SetTextVariable("ACTION", actionText).SetTextVariable("TROOP", troop.Name).SetTextVariable("COUNT", count).ToString(), Colors.Green));
                    }
                }
                else
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_troops_selected}未选择任何部队！").ToString(), Colors.Yellow));
                }

                // Resumes the menu loop with the stored callback. Both the normal and the error
                // path return true.
                _currentInstance?.ShowConsequenceTypeMenu(_onCompleteCallback);
                return true;
            }
            catch (Exception ex)
            {
                // On an exception, entries removed above may not be restored, and whatever was
                // added before the failure stays in the list. The menu then reopens as normal.
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("处理部队选择时出错：{ERROR}").SetTextVariable("ERROR", ex.Message).ToString(), Colors.Red));
                _currentInstance?.ShowConsequenceTypeMenu(_onCompleteCallback);
                return true;
            }
        }


        /// <summary>
        /// Static bridge from the party-screen handler to the instance method. It stores
        /// "troopId:count" on the last-constructed editor and does nothing if there is none.
        /// </summary>
        private static void AddTroopConsequence(string consequenceType, string troopId, int count)
        {
            if (_currentInstance != null)
            {
                _currentInstance.AddConsequence(consequenceType, $"{troopId}:{count}");
            }
        }

        /// <summary>
        /// Appends without checking for duplicates, so the same type can appear several times. Only
        /// the troop types are later cleared and rewritten as a whole.
        /// </summary>
        private void AddConsequence(string type, string value)
        {
            _currentLine.Consequences.Add(new DialogueConsequence { Type = type, Value = value });
        }
    }
}
