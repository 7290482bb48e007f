/*
 * Turns consequence strings of the form "Type:value" into game actions that a conversation line
 * runs when it is chosen. GetConsequenceDelegate splits off the type name, looks it up in a static
 * table of factory methods, and passes the rest of the string to the matching factory. Some
 * factories check their parameter at once and return null on bad input. Others defer every check
 * into the returned delegate. Each delegate looks up game objects such as items, settlements,
 * clans and heroes only when it runs, then changes game state and reports the outcome as an
 * on-screen message. No state is shared between calls apart from the read-only factory table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.ObjectSystem;
using DialogueEditor.Actions;

namespace DialogueEditor.Conditions
{
    /// <summary>
    /// Holds no instance state. The instance method only reads the static factory table, so any
    /// number of instances behave the same.
    /// </summary>
    public class ConsequenceHandler
    {
        /// <summary>
        /// Selector for bulk settlement transfers, parsed from text by Enum.TryParse. Numeric text
        /// parses too: "2" becomes Castle.
        /// </summary>
        private enum SettlementType
        {
            All,
            Town,
            Castle,
            Village
        }

        /// <summary>
        /// Maps the type name before the first colon to a factory that receives the rest of the
        /// string, or null when there is no colon. Keys match case-sensitively under the default
        /// string comparer. "Marry" ignores its parameter, and "None" deliberately yields a null
        /// delegate.
        /// </summary>
        private static readonly Dictionary<string, Func<string, ConversationSentence.OnConsequenceDelegate>> ConsequenceFunctions = new()
        {
            { "ChangeRelation", CreateChangeRelationConsequence },
            { "GiveGold", CreateGiveGoldConsequence },
            { "AddItem", CreateAddItemConsequence },
            { "CustomMessage", CreateCustomMessageConsequence },
            { "AddSkillExperience", CreateAddSkillExperienceConsequence },
            { "TeleportPlayer", CreateTeleportPlayerConsequence },
            { "Marry", _ => CreateMarryConsequence },
            { "DemandGold", CreateDemandGoldConsequence },
            { "GiveValuableItem", CreateGiveValuableItemConsequence },
            { "AddAttributePoint", CreateAddAttributePointConsequence },
            { "AddFocusPoint", CreateAddFocusPointConsequence },
            { "ChangeClanRenown", CreateChangeClanRenownConsequence },
            { "AddTroopToParty", CreateAddTroopToPartyConsequence },
            { "RemoveTroopFromParty", CreateRemoveTroopFromPartyConsequence },
            { "ChangeSettlementOwner", CreateChangeSettlementOwnerConsequence },
            { "UnlockPerk", CreateUnlockPerkConsequence },
            { "KillFactionLord", CreateKillFactionLordConsequence },
            { "KillLord", CreateKillLordConsequence },
            { "MakeLordNoble", CreateMakeLordNobleConsequence },
            { "TransferSettlementsBulk", CreateTransferSettlementsBulkConsequence },
            { "MakeLordLeader", CreateMakeLordLeaderConsequence },
            { "JoinPlayerClan", CreateJoinPlayerClanConsequence },
            { "None", (_) => null }
        };

        /// <summary>
        /// Returns null for an empty string, an unknown type, "None", or a parameter its factory
        /// rejects, so callers must accept a null delegate.
        /// </summary>
        public ConversationSentence.OnConsequenceDelegate GetConsequenceDelegate(string consequence)
        {
            if (string.IsNullOrEmpty(consequence)) return null;

            // The split limit of 2 keeps any later colons inside the value. "AddTroopToParty:id:5"
            // gives type "AddTroopToParty" and value "id:5", which the factory splits again.
            var parts = consequence.Split(new[] { ':' }, 2);
            var type = parts[0];
            // With no colon the value is null. Factories that parse a number then fail TryParse
            // and show their own error.
            var value = parts.Length > 1 ? parts[1] : null;

            if (ConsequenceFunctions.TryGetValue(type, out var func))
            {
                return func(value);
            }

            // Unknown types are reported in red on screen rather than thrown, so a bad entry does
            // not stop the conversation setup.
            InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_unknown_consequence}未知的后果类型：{TYPE}")
                .SetTextVariable("TYPE", type).ToString(), Colors.Red));
            return null;
        }

        /// <summary>
        /// Parses the relation delta once, when the delegate is created. Negative and zero values
        /// are accepted, so "ChangeRelation:-10" lowers relation by 10.
        /// </summary>
        private static ConversationSentence.OnConsequenceDelegate CreateChangeRelationConsequence(string value)
        {
            if (!int.TryParse(value, out int relationChange))
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_relation}无效的好感度值：{VALUE}")
                    .SetTextVariable("VALUE", value).ToString(), Colors.Red));
                return null;
            }
            return () =>
            {
                // The conversation hero is read when the consequence runs, not when the delegate
                // is built. The same delegate therefore acts on whoever is being talked to at that
                // moment.
                if (Hero.OneToOneConversationHero == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_hero}没有可用的对话英雄！").ToString(), Colors.Red));
                    return;
                }
                ChangeRelationAction.ApplyPlayerRelation(Hero.OneToOneConversationHero, relationChange, true, true);
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_relation_changed}与 {HERO} 的好感度变化：{AMOUNT}")
                    .SetTextVariable("HERO", Hero.OneToOneConversationHero.Name).SetTextVariable("AMOUNT", relationChange).ToString(), Colors.Green));
            };
        }

        /// <summary>
        /// Only a strictly positive amount is accepted. "GiveGold:0" and "GiveGold:-5" are rejected
        /// at creation and yield no delegate.
        /// </summary>
        private static ConversationSentence.OnConsequenceDelegate CreateGiveGoldConsequence(string value)
        {
            if (!int.TryParse(value, out int goldAmount) || goldAmount <= 0)
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_gold}无效的金币数量：{VALUE}")
                    .SetTextVariable("VALUE", value).ToString(), Colors.Red));
                return null;
            }
            return () =>
            {
                // Gold moves from the player's hero to the current conversation hero. The amount
                // is the value captured at creation.
                GiveGoldAction.ApplyBetweenCharacters(Hero.MainHero, Hero.OneToOneConversationHero, goldAmount);
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_gold_given}已给予 {HERO} {AMOUNT} 金币！")
                    .SetTextVariable("HERO", Hero.OneToOneConversationHero?.Name).SetTextVariable("AMOUNT", goldAmount).ToString(), Colors.Green));
            };
        }

        /// <summary>
        /// Only emptiness is checked here. Whether the item ID exists is only known when the
        /// consequence runs.
        /// </summary>
        private static ConversationSentence.OnConsequenceDelegate CreateAddItemConsequence(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_item}物品ID为空！").ToString(), Colors.Red));
                return null;
            }
            return () =>
            {
                // The item is resolved through the object manager at run time, so an unknown ID
                // produces a red message rather than a null delegate.
                var item = Game.Current.ObjectManager.GetObject<ItemObject>(value);
                if (item == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_item}无效的物品：{ITEM}")
                        .SetTextVariable("ITEM", value).ToString(), Colors.Red));
                    return;
                }
                // Adds exactly one unit of the item to the main party's inventory on each run.
                PartyBase.MainParty.ItemRoster.AddToCounts(item, 1);
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_item_added}获得了物品 {ITEM}！")
                    .SetTextVariable("ITEM", item.Name).ToString(), Colors.Green));
            };
        }

        /// <summary>
        /// The text is shown verbatim, not as a localized TextObject. Because the type split keeps
        /// later colons, "CustomMessage:a:b" displays "a:b".
        /// </summary>
        private static ConversationSentence.OnConsequenceDelegate CreateCustomMessageConsequence(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_empty_message}消息内容为空！").ToString(), Colors.Red));
                return null;
            }
            return () => InformationManager.DisplayMessage(new InformationMessage(value, Colors.White));
        }

        /// <summary>
        /// Expects "skillId:experience" after the type. The value is split on every colon, so
        /// "id:10:20" yields three parts and is rejected.
        /// </summary>
        private static ConversationSentence.OnConsequenceDelegate CreateAddSkillExperienceConsequence(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_skill}技能或经验值为空！").ToString(), Colors.Red));
                return null;
            }
            var parts = value.Split(':');
            if (parts.Length != 2)
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_skill_format}无效的技能格式：{VALUE}")
                    .SetTextVariable("VALUE", value).ToString(), Colors.Red));
                return null;
            }
            string skillId = parts[0];
            // Experience must parse as a positive integer. "id:abc" and "id:0" both fail here and
            // yield no delegate.
            if (!int.TryParse(parts[1], out int experience) || experience <= 0)
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_exp}无效的经验值：{VALUE}")
                    .SetTextVariable("VALUE", parts[1]).ToString(), Colors.Red));
                return null;
            }
            return () =>
            {
                var skill = Game.Current.ObjectManager.GetObject<SkillObject>(skillId);
                if (skill == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_skill}无效的技能：{SKILL}")
                        .SetTextVariable("SKILL", skillId).ToString(), Colors.Red));
                    return;
                }
                // Experience goes to the player's own hero, not the conversation partner.
                Hero.MainHero.AddSkillXp(skill, experience);
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_skill_exp_added}技能 {SKILL} 增加了 {AMOUNT} 经验！")
                    .SetTextVariable("SKILL", skill.Name).SetTextVariable("AMOUNT", experience).ToString(), Colors.Green));
            };
        }

        /// <summary>
        /// Only emptiness is checked at creation. Settlement.Find runs each time the consequence
        /// fires.
        /// </summary>
        private static ConversationSentence.OnConsequenceDelegate CreateTeleportPlayerConsequence(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_settlement}定居点ID为空！").ToString(), Colors.Red));
                return null;
            }
            return () =>
            {
                var settlement = Settlement.Find(value);
                if (settlement == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_settlement}无效的定居点：{SETTLEMENT}")
                        .SetTextVariable("SETTLEMENT", value).ToString(), Colors.Red));
                    return;
                }
                // Moves the main party straight to the settlement's gate position rather than
                // travelling there.
                MobileParty.MainParty.Position2D = settlement.GatePosition;
                // Requests an autosave right after the position change.
                Campaign.Current.SaveHandler.SignalAutoSave();
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_teleported}已传送至 {SETTLEMENT}！")
                    .SetTextVariable("SETTLEMENT", settlement.Name).ToString(), Colors.Green));
            };
        }

        /// <summary>
        /// This is a property, not a method. The table wraps it as "_ =&gt;
        /// CreateMarryConsequence", so any parameter text is discarded and the same marriage action
        /// results.
        /// </summary>
        private static ConversationSentence.OnConsequenceDelegate CreateMarryConsequence => () =>
        {
            if (Hero.OneToOneConversationHero == null)
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_hero}没有可用的对话英雄！").ToString(), Colors.Red));
                return;
            }
            // Marries the player to the current conversation hero, who is checked for null just
            // before.
            MarryAction.PlayerMarry(Hero.OneToOneConversationHero);
            InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_married}已与 {HERO} 结婚！")
                .SetTextVariable("HERO", Hero.OneToOneConversationHero.Name).ToString(), Colors.Green));
        };

        /// <summary>
        /// Shares GiveGold's parsing rules, but moves gold in the opposite direction.
        /// </summary>
        private static ConversationSentence.OnConsequenceDelegate CreateDemandGoldConsequence(string value)
        {
            if (!int.TryParse(value, out int goldAmount) || goldAmount <= 0)
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_gold}无效的金币数量：{VALUE}")
                    .SetTextVariable("VALUE", value).ToString(), Colors.Red));
                return null;
            }
            return () =>
            {
                if (Hero.OneToOneConversationHero == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_hero}没有可用的对话英雄！").ToString(), Colors.Red));
                    return;
                }
                // The hero's gold is checked before the transfer. With 300 gold and
                // "DemandGold:500", nothing is moved and a red message names the hero.
                if (Hero.OneToOneConversationHero.Gold < goldAmount)
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_insufficient_gold}{HERO} 没有足够的金币！")
                        .SetTextVariable("HERO", Hero.OneToOneConversationHero.Name).ToString(), Colors.Red));
                    return;
                }
                GiveGoldAction.ApplyBetweenCharacters(Hero.OneToOneConversationHero, Hero.MainHero, goldAmount);
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_gold_demanded}从 {HERO} 得到了 {AMOUNT} 金币！")
                    .SetTextVariable("HERO", Hero.OneToOneConversationHero.Name).SetTextVariable("AMOUNT", goldAmount).ToString(), Colors.Green));
            };
        }

        /// <summary>
        /// The parameter is a value threshold. Items must be worth strictly more than it, so with
        /// 500 an item valued 500 is left out and one valued 501 is offered.
        /// </summary>
        private static ConversationSentence.OnConsequenceDelegate CreateGiveValuableItemConsequence(string value)
        {
            if (!int.TryParse(value, out int minValue) || minValue <= 0)
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_value}无效的物品价值：{VALUE}")
                    .SetTextVariable("VALUE", value).ToString(), Colors.Red));
                return null;
            }
            return () =>
            {
                if (Hero.OneToOneConversationHero == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_hero}没有可用的对话英雄！").ToString(), Colors.Red));
                    return;
                }
                // The roster reference is captured here and reused inside the later confirm
                // callback to remove the chosen item.
                ItemRoster inventory = PartyBase.MainParty.ItemRoster;
                // Projects roster entries to their ItemObject, filters by value and by a valid
                // type, then de-duplicates. An item held in several roster entries is therefore
                // offered once.
                List<InquiryElement> elements = inventory
                    .Select(item => item.EquipmentElement.Item)
                    .Where(item => item != null && item.Value > minValue && item.Type != ItemObject.ItemTypeEnum.Invalid)
                    .Distinct()
                    .Select(item => new InquiryElement(item, $"{item.Name} ({item.Value} 第纳尔)", new ImageIdentifier(item)))
                    .ToList();

                // With no qualifying item, no selection dialog opens; only the red message is
                // shown.
                if (!elements.Any())
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_eligible_items}背包中没有价值超过 {VALUE} 第纳尔的物品！")
                        .SetTextVariable("VALUE", minValue).ToString(), Colors.Red));
                    return;
                }

                // The dialog allows exactly one choice, since its minimum and maximum selection
                // counts are both 1. The confirm and cancel callbacks run later, after the player
                // answers.
                MBInformationManager.ShowMultiSelectionInquiry(
                    new MultiSelectionInquiryData(
                        new TextObject("{=DE_select_item_to_give}选择要赠送的物品").ToString(),
                        new TextObject("{=DE_select_item_to_give_desc}选择一件价值超过 {VALUE} 第纳尔的物品赠送给 {HERO}。")
                            .SetTextVariable("VALUE", minValue).SetTextVariable("HERO", Hero.OneToOneConversationHero.Name).ToString(),
                        elements, true, 1, 1, new TextObject("{=DE_confirm}确认").ToString(), new TextObject("{=DE_cancel}取消").ToString(),
                        (selected) =>
                        {
                            // The pattern match fails both when nothing is selected and when the
                            // identifier is not an ItemObject. Either way a red message is shown
                            // and nothing moves.
                            if (selected.FirstOrDefault()?.Identifier is not ItemObject item)
                            {
                                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_item_selected}未选择任何物品！").ToString(), Colors.Red));
                                return;
                            }
                            // Prefers the hero's own party. When the hero has none, it falls back
                            // to the party of the hero's clan leader.
                            PartyBase heroParty = Hero.OneToOneConversationHero.PartyBelongedTo?.Party ?? Hero.OneToOneConversationHero.Clan?.Leader.PartyBelongedTo?.Party;
                            if (heroParty == null)
                            {
                                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_party_for_item}{HERO} 没有可以收下物品的部队！")
                                    .SetTextVariable("HERO", Hero.OneToOneConversationHero.Name).ToString(), Colors.Red));
                                return;
                            }
                            // The item is removed from the player's roster only after a receiving
                            // party is found, so a failed lookup leaves the inventory unchanged.
                            inventory.AddToCounts(item, -1);
                            heroParty.ItemRoster.AddToCounts(item, 1);
                            InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_item_gifted}已将 {ITEM} 赠送给 {HERO}！")
                                .SetTextVariable("ITEM", item.Name).SetTextVariable("HERO", Hero.OneToOneConversationHero.Name).ToString(), Colors.Green));
                        },
                        (_) => InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_action_cancelled}取消赠送物品。").ToString(), Colors.Yellow))
                    ), false, false);
            };
        }

        /// <summary>
        /// The count must be positive. It is added to the pool of unspent attribute points rather
        /// than to any single attribute.
        /// </summary>
        private static ConversationSentence.OnConsequenceDelegate CreateAddAttributePointConsequence(string value)
        {
            if (!int.TryParse(value, out int points) || points <= 0)
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_points}无效的属性点数：{VALUE}")
                    .SetTextVariable("VALUE", value).ToString(), Colors.Red));
                return null;
            }
            return () =>
            {
                Hero.MainHero.HeroDeveloper.UnspentAttributePoints += points;
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_attribute_added}获得了 {AMOUNT} 点属性点！")
                    .SetTextVariable("AMOUNT", points).ToString(), Colors.Green));
            };
        }

        /// <summary>
        /// Mirrors the attribute version, but adds to the unspent focus point pool.
        /// </summary>
        private static ConversationSentence.OnConsequenceDelegate CreateAddFocusPointConsequence(string value)
        {
            if (!int.TryParse(value, out int points) || points <= 0)
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_points}无效的专精点数：{VALUE}")
                    .SetTextVariable("VALUE", value).ToString(), Colors.Red));
                return null;
            }
            return () =>
            {
                Hero.MainHero.HeroDeveloper.UnspentFocusPoints += points;
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_focus_added}获得了 {AMOUNT} 点专精点！")
                    .SetTextVariable("AMOUNT", points).ToString(), Colors.Green));
            };
        }

        /// <summary>
        /// Accepts any integer, including negatives. "ChangeClanRenown:-50" takes 50 renown from
        /// the player's clan.
        /// </summary>
        private static ConversationSentence.OnConsequenceDelegate CreateChangeClanRenownConsequence(string value)
        {
            if (!int.TryParse(value, out int renownChange))
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_renown}无效的声望值：{VALUE}")
                    .SetTextVariable("VALUE", value).ToString(), Colors.Red));
                return null;
            }
            return () =>
            {
                if (Clan.PlayerClan == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_clan}玩家没有氏族！").ToString(), Colors.Red));
                    return;
                }
                Clan.PlayerClan.AddRenown(renownChange);
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_renown_changed}氏族声望变化：{AMOUNT}")
                    .SetTextVariable("AMOUNT", renownChange).ToString(), Colors.Green));
            };
        }

        /// <summary>
        /// Expects "troopId:count" with a positive count. The troop ID itself is resolved only when
        /// the consequence runs.
        /// </summary>
        private static ConversationSentence.OnConsequenceDelegate CreateAddTroopToPartyConsequence(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_troop}部队或数量为空！").ToString(), Colors.Red));
                return null;
            }
            var parts = value.Split(':');
            if (parts.Length != 2)
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_troop_format}无效的部队格式：{VALUE}")
                    .SetTextVariable("VALUE", value).ToString(), Colors.Red));
                return null;
            }
            string troopId = parts[0];
            if (!int.TryParse(parts[1], out int count) || count <= 0)
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_troop_count}无效的部队数量：{VALUE}")
                    .SetTextVariable("VALUE", parts[1]).ToString(), Colors.Red));
                return null;
            }
            return () =>
            {
                var troop = Game.Current.ObjectManager.GetObject<CharacterObject>(troopId);
                if (troop == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_troop}无效的部队：{TROOP}")
                        .SetTextVariable("TROOP", troopId).ToString(), Colors.Red));
                    return;
                }
                // Adds the given number of the troop to the main party's member roster.
                PartyBase.MainParty.AddMember(troop, count);
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_troop_added}已添加 {AMOUNT} 名 {TROOP} 到队伍！")
                    .SetTextVariable("TROOP", troop.Name).SetTextVariable("AMOUNT", count).ToString(), Colors.Green));
            };
        }

        /// <summary>
        /// Same format and checks as AddTroopToParty, but removes troops when run.
        /// </summary>
        private static ConversationSentence.OnConsequenceDelegate CreateRemoveTroopFromPartyConsequence(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_troop}部队或数量为空！").ToString(), Colors.Red));
                return null;
            }
            var parts = value.Split(':');
            if (parts.Length != 2)
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_troop_format}无效的部队格式：{VALUE}")
                    .SetTextVariable("VALUE", value).ToString(), Colors.Red));
                return null;
            }
            string troopId = parts[0];
            if (!int.TryParse(parts[1], out int count) || count <= 0)
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_troop_count}无效的部队数量：{VALUE}")
                    .SetTextVariable("VALUE", parts[1]).ToString(), Colors.Red));
                return null;
            }
            return () =>
            {
                var troop = Game.Current.ObjectManager.GetObject<CharacterObject>(troopId);
                if (troop == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_troop}无效的部队：{TROOP}")
                        .SetTextVariable("TROOP", troopId).ToString(), Colors.Red));
                    return;
                }
                // If the party holds fewer of this troop than requested, the consequence returns
                // with no message. With 3 in the roster and a count of 5, nothing is removed.
                if (PartyBase.MainParty.MemberRoster.GetElementNumber(troop) < count) return;
                // Removal uses AddMember with a negative count.
                PartyBase.MainParty.AddMember(troop, -count);
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_troop_added}已移除 {AMOUNT} 名 {TROOP} 到队伍！")
                    .SetTextVariable("TROOP", troop.Name).SetTextVariable("AMOUNT", count).ToString(), Colors.Green));
            };
        }

        /// <summary>
        /// Expects "settlementId:clanId". Both parts are kept as strings and looked up only when
        /// the consequence runs.
        /// </summary>
        private static ConversationSentence.OnConsequenceDelegate CreateChangeSettlementOwnerConsequence(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_settlement_clan}定居点或氏族ID为空！").ToString(), Colors.Red));
                return null;
            }
            var parts = value.Split(':');
            if (parts.Length != 2)
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_settlement_format}无效的定居点格式：{VALUE}")
                    .SetTextVariable("VALUE", value).ToString(), Colors.Red));
                return null;
            }
            string settlementId = parts[0];
            string clanId = parts[1];
            return () =>
            {
                var settlement = Settlement.Find(settlementId);
                if (settlement == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_settlement}无效的定居点：{SETTLEMENT}")
                        .SetTextVariable("SETTLEMENT", settlementId).ToString(), Colors.Red));
                    return;
                }
                // The clan is matched by its StringId among clans found by Clan.FindFirst.
                Clan newOwner = Clan.FindFirst(c => c.StringId == clanId);
                if (newOwner == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_clan}无效的氏族：{CLAN}")
                        .SetTextVariable("CLAN", clanId).ToString(), Colors.Red));
                    return;
                }
                // Ownership passes to the clan leader hero, not to the clan object directly.
                ChangeOwnerOfSettlementAction.ApplyByDefault(newOwner.Leader, settlement);
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_settlement_owner_changed}定居点 {SETTLEMENT} 的所有者已更改为 {CLAN}！")
                    .SetTextVariable("SETTLEMENT", settlement.Name).SetTextVariable("CLAN", newOwner.Name).ToString(), Colors.Green));
            };
        }

        /// <summary>
        /// Unlike the earlier factories, this one never returns null. An empty or unknown ID is
        /// only reported when the delegate runs.
        /// </summary>
        private static ConversationSentence.OnConsequenceDelegate CreateKillFactionLordConsequence(string value)
        {
            return () =>
            {
                if (string.IsNullOrEmpty(value))
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_faction}未指定派系！").ToString(), Colors.Red));
                    return;
                }

                // Only kingdoms are searched, so a clan ID here reports an invalid faction.
                var faction = Kingdom.All.FirstOrDefault(k => k.StringId == value);
                if (faction == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_faction}无效的派系：{FACTION}")
                        .SetTextVariable("FACTION", value).ToString(), Colors.Red));
                    return;
                }

                // Each living lord of the kingdom is murdered with no killer hero. The
                // notification flag is passed as true for every death.
                foreach (var hero in faction.Lords)
                {
                    if (hero.IsAlive)
                    {
                        KillCharacterAction.ApplyByMurder(hero, null, true);
                    }
                }
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_lords_killed}已杀死 {KINGDOM} 的所有领主！")
                    .SetTextVariable("KINGDOM", faction.Name).ToString(), Colors.Green));
            };
        }

        /// <summary>
        /// Validation is deferred to run time, and the ID is matched only among living heroes.
        /// </summary>
        private static ConversationSentence.OnConsequenceDelegate CreateKillLordConsequence(string value)
        {
            return () =>
            {
                if (string.IsNullOrEmpty(value))
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_lord}未指定领主！").ToString(), Colors.Red));
                    return;
                }

                var lord = Hero.AllAliveHeroes.FirstOrDefault(h => h.StringId == value);
                if (lord == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_lord}无效的领主！").ToString(), Colors.Red));
                    return;
                }

                // The lord comes from the living-heroes list, so this check passes unless the hero
                // died after the lookup.
                if (lord.IsAlive)
                {
                    KillCharacterAction.ApplyByMurder(lord, null, true);
                }
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_lord_killed}已杀死领主 {LORD}！")
                    .SetTextVariable("LORD", lord.Name).ToString(), Colors.Green));
            };
        }

        /// <summary>
        /// Expects "sourceKingdomId:targetKingdomId". Both IDs are looked up in Kingdom.All when
        /// the consequence runs.
        /// </summary>
        private static ConversationSentence.OnConsequenceDelegate CreateMakeLordNobleConsequence(string value)
        {
            return () =>
            {
                if (string.IsNullOrEmpty(value))
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_faction}未指定派系和国家！").ToString(), Colors.Red));
                    return;
                }

                var parts = value.Split(':');
                if (parts.Length != 2)
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_format}格式应为'派系ID:国家ID'！").ToString(), Colors.Red));
                    return;
                }

                var faction = Kingdom.All.FirstOrDefault(k => k.StringId == parts[0]);
                var kingdom = Kingdom.All.FirstOrDefault(k => k.StringId == parts[1]);
                if (faction == null || kingdom == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_faction}无效的派系或国家！").ToString(), Colors.Red));
                    return;
                }

                // ToList takes a snapshot, because moving clans to another kingdom changes the
                // source kingdom's lord collection during the loop.
                foreach (var hero in faction.Lords.ToList())
                {
                    // A move applies to the whole clan. A second lord of an already moved clan
                    // therefore sees the target kingdom and is skipped.
                    if (hero.Clan.Kingdom != kingdom)
                    {
                        ChangeKingdomAction.ApplyByJoinToKingdom(hero.Clan, kingdom, true);
                    }
                }
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_lords_made_nobles}已将 {FACTION} 的所有领主转为 {KINGDOM} 的贵族！")
                    .SetTextVariable("FACTION", faction.Name).SetTextVariable("KINGDOM", kingdom.Name).ToString(), Colors.Green));
            };
        }

        /// <summary>
        /// Expects "type:clanId", where type names a SettlementType. Every check is deferred until
        /// the delegate runs.
        /// </summary>
        private static ConversationSentence.OnConsequenceDelegate CreateTransferSettlementsBulkConsequence(string value)
        {
            return () =>
            {
                if (string.IsNullOrEmpty(value))
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_settlement_clan}未指定定居点类型和派系！").ToString(), Colors.Red));
                    return;
                }

                var parts = value.Split(':');
                if (parts.Length != 2)
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_format}格式应为'定居点类型:派系ID'！").ToString(), Colors.Red));
                    return;
                }

                // Enum.TryParse here is case-sensitive and also accepts numbers. "7" parses to an
                // undefined value, which falls through to the empty default arm below, so nothing
                // is transferred.
                if (!Enum.TryParse<SettlementType>(parts[0], out var settlementType))
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_type}无效的定居点类型！可用值: All, Town, Castle, Village").ToString(), Colors.Red));
                    return;
                }

                var clan = Clan.All.FirstOrDefault(c => c.StringId == parts[1]);
                if (clan == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_clan}无效的派系！").ToString(), Colors.Red));
                    return;
                }

                // "All" takes every entry in Settlement.All without filtering by kind, while the
                // other arms filter by IsTown, IsCastle or IsVillage.
                IEnumerable<Settlement> settlements = settlementType switch
                {
                    SettlementType.All => Settlement.All,
                    SettlementType.Town => Settlement.All.Where(s => s.IsTown),
                    SettlementType.Castle => Settlement.All.Where(s => s.IsCastle),
                    SettlementType.Village => Settlement.All.Where(s => s.IsVillage),
                    _ => Enumerable.Empty<Settlement>()
                };

                foreach (var settlement in settlements)
                {
                    // Settlements already owned by the clan are skipped. Each one transferred gets
                    // its own green message, so a large transfer can produce many messages.
                    if (settlement.OwnerClan != clan)
                    {
                        ChangeOwnerOfSettlementAction.ApplyByDefault(clan.Leader, settlement);
                        InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_settlements_transferred}已将{settlementName} 转移给 {CLAN}！")
                            .SetTextVariable("settlementName", settlement.Name).SetTextVariable("CLAN", clan.Name).ToString(), Colors.Green));
                    }
                }
            };
        }

        /// <summary>
        /// The hero must be alive, found by StringId, and belong to a clan. Asking for the current
        /// leader only shows a yellow notice.
        /// </summary>
        private static ConversationSentence.OnConsequenceDelegate CreateMakeLordLeaderConsequence(string value)
        {
            return () =>
            {
                if (string.IsNullOrEmpty(value))
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_lord}未指定领主！").ToString(), Colors.Red));
                    return;
                }

                var hero = Hero.AllAliveHeroes.FirstOrDefault(h => h.StringId == value);
                if (hero == null || hero.Clan == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_lord}无效的领主或领主没有氏族！").ToString(), Colors.Red));
                    return;
                }

                if (hero.Clan.Leader == hero)
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_already_leader}该领主已经是领导人！").ToString(), Colors.Yellow));
                    return;
                }

                // Changes the leader of the hero's own clan. It does not move the hero to another
                // clan.
                hero.Clan.SetLeader(hero);
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_new_leader}已将 {LORD} 设为 {CLAN} 的领导人！")
                    .SetTextVariable("LORD", hero.Name).SetTextVariable("CLAN", hero.Clan.Name).ToString(), Colors.Green));
            };
        }

        /// <summary>
        /// Runs its checks in a fixed order: the ID is present, the hero is alive, the hero is not
        /// the player, the hero is not already in the player clan, and the hero is not a child. The
        /// first failure ends the run with a message.
        /// </summary>
        private static ConversationSentence.OnConsequenceDelegate CreateJoinPlayerClanConsequence(string value)
        {
            return () =>
            {
                if (string.IsNullOrEmpty(value))
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        new TextObject("{=DE_no_hero}未指定英雄！").ToString(), Colors.Red));
                    return;
                }

                var hero = Hero.AllAliveHeroes.FirstOrDefault(h => h.StringId == value);
                if (hero == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        new TextObject("{=DE_invalid_hero}无效的英雄：{HERO}")
                            .SetTextVariable("HERO", value).ToString(), Colors.Red));
                    return;
                }

                if (hero.IsHumanPlayerCharacter)
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        new TextObject("{=DE_cannot_recruit_player}不能招募玩家角色！").ToString(), Colors.Red));
                    return;
                }

                if (hero.Clan == Clan.PlayerClan)
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        new TextObject("{=DE_already_in_clan}{HERO} 已经在玩家家族中！")
                            .SetTextVariable("HERO", hero.Name).ToString(), Colors.Yellow));
                    return;
                }

                if (hero.IsChild)
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        new TextObject("{=DE_cannot_recruit_child}不能招募儿童！").ToString(), Colors.Red));
                    return;
                }

                // The clan name is captured before the hero's clan is replaced below, because
                // afterwards it would read as the player clan. A hero without a clan is reported
                // with a fallback label.
                string originalClan = hero.Clan?.Name?.ToString() ?? "无家族";

                try
                {
                    // 如果是家族领袖，移交家族领导权
                    if (hero.Clan != null && hero.Clan.Leader == hero)
                    {
                        // Only living adult clan members other than the hero can take over. If
                        // none exist, the clan keeps the departing hero as its recorded leader.
                        var remainingHeroes = hero.Clan.Heroes.Where(h => h != hero && h.IsAlive && !h.IsChild).ToList();
                        if (remainingHeroes.Any())
                        {
                            hero.Clan.SetLeader(remainingHeroes.First());
                        }
                    }

                    // 将英雄移到玩家家族
                    hero.Clan = Clan.PlayerClan;

                    // 如果英雄有所属队伍且不是玩家，处理队伍
                    if (hero.PartyBelongedTo != null && hero.PartyBelongedTo != MobileParty.MainParty)
                    {
                        // The party is kept in a local, because removing the party or the member
                        // may change what PartyBelongedTo returns.
                        MobileParty originalParty = hero.PartyBelongedTo;
                        if (originalParty.IsActive && !originalParty.IsMainParty)
                        {
                            if (originalParty.LeaderHero == hero)
                                originalParty.RemoveParty(); // 领袖：移除原始队伍
                            else
                                originalParty.Party.AddMember(hero.CharacterObject, -1); // 成员：只离开原始队伍
                        }
                    }

                    // 将英雄添加到玩家队伍
                    if (hero.PartyBelongedTo != MobileParty.MainParty)
                    {
                        // Skipped when the hero is already in the main party, so the hero is never
                        // added to the roster twice.
                        MobileParty.MainParty.AddElementToMemberRoster(hero.CharacterObject, 1);
                    }

                    InformationManager.DisplayMessage(new InformationMessage(
                        new TextObject("{=DE_hero_joined}{HERO} 已从 {ORIGINAL_CLAN} 加入了玩家家族！")
                            .SetTextVariable("HERO", hero.Name)
                            .SetTextVariable("ORIGINAL_CLAN", originalClan).ToString(), Colors.Green));
                }
                catch (Exception ex)
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        new TextObject("{=DE_join_failed}英雄加入失败：{ERROR}")
                            .SetTextVariable("ERROR", ex.Message).ToString(), Colors.Red));
                }
            };
        }

        /// <summary>
        /// Only emptiness is checked at creation. The perk is matched by StringId in PerkObject.All
        /// when the consequence runs.
        /// </summary>
        private static ConversationSentence.OnConsequenceDelegate CreateUnlockPerkConsequence(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_no_perk}特技ID为空！").ToString(), Colors.Red));
                return null;
            }
            return () =>
            {
                var perk = PerkObject.All.FirstOrDefault(p => p.StringId == value);
                if (perk == null)
                {
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_invalid_perk}无效的特技：{PERK}")
                        .SetTextVariable("PERK", value).ToString(), Colors.Red));
                    return;
                }
                // The perk is added to the player's hero. No skill level or prerequisite is
                // checked in this code.
                Hero.MainHero.HeroDeveloper.AddPerk(perk);
                InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_perk_unlocked}已解锁特技 {PERK}！")
                    .SetTextVariable("PERK", perk.Name).ToString(), Colors.Green));
            };
        }
    }
}
