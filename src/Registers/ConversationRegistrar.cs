/*
 * Turns deserialized conversation definitions into dialogue entries on a CampaignGameStarter. For
 * each conversation, RegisterConversations validates it, picks an entry token, then registers its
 * player lines and then its NPC lines. Lines are chained through tokens. An NPC line listens on
 * its own id. If it has Next entries, it outputs "<id>_next", and each player line it lists is
 * registered with that token as input. A player line outputs its first Next id or an end token.
 * _typeTokenMap is shared by validation and output selection. Problems are shown as red in-game
 * messages, and the offending conversation or line is skipped rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DialogueEditor.Conditions;
using DialogueEditor.Helpers;
using DialogueEditor.XmlModel;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace DialogueEditor.Registers
{
    public class ConversationRegistrar
    {
        private readonly ConsequenceHandler _consequenceHandler;
        /// <summary>
        /// For each conversation type, holds a default input token and the end tokens a line may
        /// output. The first entry of each list is the fallback output. Only "normal" and
        /// "prisoner" exist, so any other Type fails ValidateConversation. RegisterConversations
        /// repeats the default input tokens inline rather than reading them from here.
        /// </summary>
        private readonly Dictionary<string, (string inputToken, List<string> validOutputs)> _typeTokenMap = new()
        {
            { "normal", ("hero_main_options", new List<string> { 
                "hero_leave", 
                "hero_main_options", 
                "close_window"
            }) },
            { "prisoner", ("defeated_lord_answer", new List<string> { 
                "defeated_lord_answer"
            }) }
        };

        public ConversationRegistrar()
        {
            // One handler serves every consequence delegate this registrar builds.
            _consequenceHandler = new ConsequenceHandler();
        }

        /// <summary>
        /// 注册对话
        /// </summary>
        /// <param name="starter"></param>
        /// <param name="conversations"></param>
        public void RegisterConversations(CampaignGameStarter starter, List<CustomConversation> conversations)
        {
            // Each conversation is handled on its own, so one that fails validation is skipped and
            // the others still register.
            foreach (var conversation in conversations)
            {
                // 验证对话结构
                if (!ValidateConversation(conversation))
                {
                    continue;
                }

                //获取初始inputToken
                var inputToken = string.IsNullOrEmpty(conversation.InputToken)
                    ? conversation.Type == "prisoner" ? "defeated_lord_answer" : "hero_main_options"
                    : conversation.InputToken;

                // The inputToken chosen above is used only by player lines that no NPC line
                // references. An empty InputToken becomes defeated_lord_answer for prisoner and
                // hero_main_options otherwise.
                RegisterPlayerLines(starter, conversation, inputToken);

                // NPC lines take no token from the conversation, because each one listens on its
                // own id.
                RegisterNpcLines(starter, conversation);
            }
        }


        /// <summary>
        /// 验证对话结构
        /// </summary>
        /// <param name="conversation"></param>
        /// <returns></returns>
        private bool ValidateConversation(CustomConversation conversation)
        {
            // 验证基本属性
            if (string.IsNullOrEmpty(conversation.Id))
            {
                // Checks run in order and stop at the first failure, so an invalid conversation
                // shows a single message.
                InformationManager.DisplayMessage(new InformationMessage(
                    new TextObject("{=DE_invalid_conversation_id}Conversation ID is missing!").ToString(),
                    Colors.Red));
                return false;
            }

            // 验证对话类型
            if (!_typeTokenMap.ContainsKey(conversation.Type))
            {
                // Later code indexes _typeTokenMap[conversation.Type] directly, and this check is
                // what keeps those lookups from throwing. A null Type makes ContainsKey throw here
                // instead.
                InformationManager.DisplayMessage(new InformationMessage(
                    new TextObject("{=DE_invalid_conversation_type}Invalid conversation type: {TYPE}")
                        .SetTextVariable("TYPE", conversation.Type).ToString(),
                    Colors.Red));
                return false;
            }

            // 验证对话内容
            if (!conversation.PlayerLines.Any() && !conversation.NpcLines.Any())
            {
                // A conversation passes if either list has lines, even if every line later fails
                // ValidateLine.
                InformationManager.DisplayMessage(new InformationMessage(
                    new TextObject("{=DE_empty_conversation}Conversation {ID} has no lines!")
                        .SetTextVariable("ID", conversation.Id).ToString(),
                    Colors.Red));
                return false;
            }

            return true;
        }

        /// <summary>
        /// 注册玩家对话
        /// </summary>
        /// <param name="starter"></param>
        /// <param name="conversation"></param>
        /// <param name="inputToken"></param>
        private void RegisterPlayerLines(CampaignGameStarter starter, CustomConversation conversation, string inputToken)
        {
            // For each NPC line with successors, records the ids it points to. If two NPC lines
            // share an id, the later one's list replaces the earlier.
            var npcNextMap = new Dictionary<string, List<string>>();
            foreach (var npcLine in conversation.NpcLines)
            {
                if (npcLine.Next != null && npcLine.Next.Count > 0)
                {
                    npcNextMap[npcLine.Id] = npcLine.Next.ToList();
                }
            }

            // 创建一个集合，记录所有对话中被引用的ID
            var referencedIds = conversation.PlayerLines
                .Concat(conversation.NpcLines)
                .Where(l => l.Next != null && l.Next.Count > 0)
                .SelectMany(l => l.Next)
                .ToHashSet();

            foreach (var playerLine in conversation.PlayerLines)
            {
                // 确认这行是否有效
                if (!ValidateLine(playerLine, conversation, "玩家对话"))
                {
                    continue;
                }

                // 检查这个ID是否被NPC对话引用
                string outputToken = GetOutputToken(playerLine, conversation);

                // 先检查这个对话ID是否被引用过：在每个引用它的NPC对话之后各注册一次
                var lineInputTokens = npcNextMap.Where(kvp => kvp.Value.Contains(playerLine.Id)).Select(kvp => kvp.Key + "_next").DefaultIfEmpty(inputToken);
                // Example: if NPC lines n1 and n2 both list p1 in Next, p1 is registered twice,
                // with inputs "n1_next" and "n2_next". If no NPC line lists p1, DefaultIfEmpty
                // yields only the conversation inputToken, so p1 is offered at the conversation's
                // entry point.
                foreach (var lineInputToken in lineInputTokens)
                {
                    // The green trace appears only when ModHelper.IsDialogueEditor() returns true,
                    // and registration happens either way.
                    if (ModHelper.IsDialogueEditor())
                    {
                        InformationManager.DisplayMessage(new InformationMessage(
                            new TextObject("注册玩家对话: ID={ID}, Input={INPUT}, Output={OUTPUT}, Text={TEXT}")
                                .SetTextVariable("ID", playerLine.Id)
                                .SetTextVariable("INPUT", lineInputToken)
                                .SetTextVariable("OUTPUT", outputToken)
                                .SetTextVariable("TEXT", playerLine.Text)
                                .ToString(),
                            Colors.Green));
                    }
                
                    // The condition lambda is evaluated when the game considers the line, not at
                    // registration, against Hero.OneToOneConversationHero. An empty Conditions
                    // list makes All return true. Because foreach gives each iteration its own
                    // playerLine, every lambda sees its own line. The consequence delegate may be
                    // null when the line has nothing to run.
                    starter.AddPlayerLine(
                        playerLine.Id,
                        lineInputToken,
                        outputToken,
                        playerLine.Text,
                        () => playerLine.Conditions.All(c => c.IsSatisfied(Hero.OneToOneConversationHero)),
                        GetCombinedConsequenceDelegate(playerLine.Consequences),
                        conversation.Priority,
                        null,
                        null
                    );
                }
            }
        }
        
        /// <summary>
        /// 注册NPC对话
        /// </summary>
        /// <param name="starter"></param>
        /// <param name="conversation"></param>
        private void RegisterNpcLines(CampaignGameStarter starter, CustomConversation conversation)
        {
            foreach (var npcLine in conversation.NpcLines)
            {
                //确认这行是否有效
                if (!ValidateLine(npcLine, conversation, "NPC回复"))
                {
                    continue;
                }

                // This id matches the output token GetOutputToken gives a player line whose first
                // Next is this NPC line, which is how a player choice leads to this reply.
                var inputToken = npcLine.Id;

                // 如果没有Next则直接结束对话
                if (npcLine.Next == null || npcLine.Next.Count == 0)
                {
                    // With no Next, the output is EndType if it is valid for the type, otherwise
                    // the type's first valid output, for example hero_leave for normal.
                    var outputToken = GetOutputToken(npcLine, conversation);

                    if (ModHelper.IsDialogueEditor())
                    {
                        InformationManager.DisplayMessage(new InformationMessage(
                            new TextObject("注册NPC对话: ID={ID}, Input={INPUT}, Output={OUTPUT}, Text={TEXT}")
                                .SetTextVariable("ID", npcLine.Id)
                                .SetTextVariable("INPUT", inputToken)
                                .SetTextVariable("OUTPUT", outputToken)
                                .SetTextVariable("TEXT", npcLine.Text)
                                .ToString(),
                            Colors.Green));
                    }
                    
                    starter.AddDialogLine(
                        npcLine.Id,
                        inputToken,
                        outputToken,
                        npcLine.Text,
                        () => npcLine.Conditions.All(c => c.IsSatisfied(Hero.OneToOneConversationHero)),
                        GetCombinedConsequenceDelegate(npcLine.Consequences),
                        conversation.Priority,
                        null
                    );
                }
                // 有下一道对话则添加_next标识
                else
                {
                    // RegisterPlayerLines attached every player line listed in this line's Next to
                    // this token, so those lines become the player's choices after this reply. A
                    // listed player line that failed its own validation is simply absent.
                    var outputToken = npcLine.Id + "_next";

                    if (ModHelper.IsDialogueEditor())
                    {
                        InformationManager.DisplayMessage(new InformationMessage(
                            new TextObject("注册NPC对话: ID={ID}, Input={INPUT}, Output={OUTPUT}, Text={TEXT}")
                                .SetTextVariable("ID", npcLine.Id)
                                .SetTextVariable("INPUT", inputToken)
                                .SetTextVariable("OUTPUT", outputToken)
                                .SetTextVariable("TEXT", npcLine.Text)
                                .ToString(),
                            Colors.Green));
                    }
                    
                    // This branch registers exactly like the one above; only the output token
                    // differs.
                    starter.AddDialogLine(
                        npcLine.Id,
                        inputToken,
                        outputToken,
                        npcLine.Text,
                        () => npcLine.Conditions.All(c => c.IsSatisfied(Hero.OneToOneConversationHero)),
                        GetCombinedConsequenceDelegate(npcLine.Consequences),
                        conversation.Priority,
                        null
                    );
                }
            }
        }

        /// <summary>
        /// 验证对话行
        /// </summary>
        /// <param name="line"></param>
        /// <param name="conversation"></param>
        /// <param name="lineType"></param>
        /// <returns></returns>
        private bool ValidateLine(ConversationLine line, CustomConversation conversation, string lineType)
        {
            // A missing id fails before any other check.
            if (string.IsNullOrEmpty(line.Id))
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    new TextObject("{=DE_invalid_line_id}{LINE_TYPE} ID is missing!")
                        .SetTextVariable("LINE_TYPE", lineType).ToString(),
                    Colors.Red));
                return false;
            }

            // 检查是否为玩家对话
            var isPlayerLine = conversation.PlayerLines.Any(l => l.Id == line.Id);

            // 如果有Next属性，检查NPC和玩家对话的规则
            if (line.Next != null && line.Next.Count > 0)
            {
                // 检查所有Next ID是否存在
                var allLines = conversation.PlayerLines.Concat(conversation.NpcLines);
                // A line counts as a player line when any player line has the same id, so an NPC
                // line sharing an id with a player line is treated as a player line. Each Next id
                // must exist in either list and be of the other kind, so player and NPC lines
                // alternate.
                foreach (var nextId in line.Next)
                {
                    var nextLine = allLines.FirstOrDefault(l => l.Id == nextId);
                    if (nextLine == null)
                    {
                        InformationManager.DisplayMessage(new InformationMessage(
                            new TextObject("{=DE_invalid_next}{LINE_TYPE} {ID} 的下一句 {NEXT} 无效！")
                                .SetTextVariable("LINE_TYPE", lineType)
                                .SetTextVariable("ID", line.Id)
                                .SetTextVariable("NEXT", nextId).ToString(),
                            Colors.Red));
                        return false;
                    }

                    // 检查NPC和玩家对话的类型是否匹配
                    var nextIsPlayerLine = conversation.PlayerLines.Any(l => l.Id == nextId);
                    // This is true when both are player lines or both are NPC lines, and either
                    // case is rejected.
                    if ((isPlayerLine && nextIsPlayerLine) || (!isPlayerLine && !nextIsPlayerLine))
                    {
                        InformationManager.DisplayMessage(new InformationMessage(
                            new TextObject("{=DE_invalid_next_type}{LINE_TYPE} {ID} 的下一句 {NEXT} 类型错误！")
                                .SetTextVariable("LINE_TYPE", lineType)
                                .SetTextVariable("ID", line.Id)
                                .SetTextVariable("NEXT", nextId).ToString(),
                            Colors.Red));
                        return false;
                    }
                }

                // 玩家对话的next只能有一个
                if (isPlayerLine && line.Next.Count > 1)
                {
                    // This runs after the loop, so a player line with several Next ids reports a
                    // missing or same-kind target before this rule.
                    InformationManager.DisplayMessage(new InformationMessage(
                        new TextObject("{=DE_invalid_player_link}{LINE_TYPE} {ID} 只能连接一个下一句！")
                            .SetTextVariable("LINE_TYPE", lineType)
                            .SetTextVariable("ID", line.Id).ToString(),
                        Colors.Red));
                    return false;
                }
            }
            // 如果有endType属性，检查是否与类型匹配
            else if (!string.IsNullOrEmpty(line.EndType))
            {
                // EndType is checked only when Next is empty. A line with both is accepted here,
                // and GetOutputToken then follows Next and ignores EndType. A line with neither
                // passes and gets the type default.
                if (!_typeTokenMap[conversation.Type].validOutputs.Contains(line.EndType))
                {
                    InformationManager.DisplayMessage(new InformationMessage(
                        new TextObject("{=DE_invalid_end_type}{LINE_TYPE} {ID} 的终止方式 {END_TYPE} 对于类型 {TYPE} 无效！")
                            .SetTextVariable("LINE_TYPE", lineType)
                            .SetTextVariable("ID", line.Id)
                            .SetTextVariable("END_TYPE", line.EndType)
                            .SetTextVariable("TYPE", conversation.Type).ToString(),
                        Colors.Red));
                    return false;
                }
            }

            // On true, the caller registers the line.
            return true;
        }

        /// <summary>
        /// 获取输出Token
        /// </summary>
        /// <param name="line"></param>
        /// <param name="conversation"></param>
        /// <returns></returns>
        private string GetOutputToken(ConversationLine line, CustomConversation conversation)
        {
            // 如果是Next引用，直接使用目标ID
            if (line.Next != null && line.Next.Count > 0)
            {
                // Only the first Next id is used. ValidateLine limits player lines to one, and NPC
                // lines that have Next never reach this method.
                return line.Next[0];
            }

            // 如果是终止方式，检查是否有效
            if (!string.IsNullOrEmpty(line.EndType))
            {
                // An EndType outside the type's list falls back to its first entry. For example,
                // close_window on a prisoner conversation yields defeated_lord_answer.
                return _typeTokenMap[conversation.Type].validOutputs.Contains(line.EndType)
                    ? line.EndType
                    : _typeTokenMap[conversation.Type].validOutputs.First();
            }

            // 如果都没有，使用类型默认输出
            return _typeTokenMap[conversation.Type].validOutputs.First();
        }

        /// <summary>
        /// 获取组合后果委托
        /// </summary>
        /// <param name="consequences"></param>
        /// <returns></returns>
        private ConversationSentence.OnConsequenceDelegate GetCombinedConsequenceDelegate(List<DialogueConsequence> consequences)
        {
            // Returning null means the sentence is registered with no consequence.
            if (consequences == null || !consequences.Any())
                return null;

            // 过滤掉None类型，并转换为可执行的委托
            var validConsequences = consequences
                .Where(c => c.Type != "None" && !string.IsNullOrEmpty(c.Type))
                .ToList();

            if (!validConsequences.Any())
                return null;

            var delegates = new List<ConversationSentence.OnConsequenceDelegate>();

            foreach (var consequence in validConsequences)
            {
                try
                {
                    // A non-null Value is passed as "Type:Value", otherwise Type alone is passed.
                    // For example, Type "X" with Value "5" gives "X:5", and an empty Value gives
                    // "X:".
                    var consequenceDelegate = _consequenceHandler.GetConsequenceDelegate(consequence.Value != null ? 
                        $"{consequence.Type}:{consequence.Value}" : consequence.Type);
                    // A null delegate from the handler is dropped without a message.
                    if (consequenceDelegate != null)
                        delegates.Add(consequenceDelegate);
                }
                catch (Exception ex)
                {
                    // A failed lookup reports the error and drops only this consequence, so the
                    // line keeps its other consequences.
                    InformationManager.DisplayMessage(new InformationMessage(
                        new TextObject("{=DE_invalid_consequence}无法处理后果 {TYPE}: {ERROR}")
                            .SetTextVariable("TYPE", consequence.Type)
                            .SetTextVariable("ERROR", ex.Message)
                            .ToString(),
                        Colors.Red));
                }
            }

            // All lookups failed or returned null, so no consequence is attached.
            if (!delegates.Any())
                return null;

            // Runs the collected delegates in list order. Each runs in its own try, so an
            // exception in one is reported and the rest still run.
            return () =>
            {
                foreach (var del in delegates)
                {
                    try
                    {
                        del?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        InformationManager.DisplayMessage(new InformationMessage(
                            new TextObject("{=DE_consequence_error}执行后果时出错: {ERROR}")
                                .SetTextVariable("ERROR", ex.Message)
                                .ToString(),
                            Colors.Red));
                    }
                }
            };
        }
    }
}
