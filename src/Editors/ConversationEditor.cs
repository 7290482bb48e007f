/*
 * Runs an in-game, menu-driven editor for one branching conversation at a time. The player can add
 * player and NPC lines, attach conditions and consequences, link lines to each other or to an
 * ending token, and save or reload conversations as XML. Every step goes through engine popups
 * whose confirm callbacks change the current conversation in place and often open the next popup,
 * so control moves as a chain of callbacks rather than through return values. The current
 * conversation and a set of linked line ids are shared by all public entry points. One of
 * InitializeConversation, OpenConversationSelector or adding a line must create the conversation
 * before the other editors will do anything, and saving checks every line before the saver runs.
 */
using DialogueEditor.Conditions;
using DialogueEditor.Helpers;
using DialogueEditor.XmlModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace DialogueEditor.Editors
{
    /// <summary>
    /// Keeps editing state across popup callbacks. The conversation is replaced on initialize or
    /// load, and dropped after a successful save.
    /// </summary>
    public class ConversationEditor
    {
        /// <summary>
        /// The conversation being edited. It is null until it is initialized, loaded or a first
        /// line is added, and null again after a successful save. Most entry points check it and
        /// show an error instead of going on.
        /// </summary>
        private CustomConversation _currentConversation;
        /// <summary>
        /// The line most recently created by AddLine. It is written here and cleared on save, but
        /// not read.
        /// </summary>
        private ConversationLine _currentLine;
        /// <summary>
        /// Ids of lines linked in this session, either as a link source or as a target. It is
        /// rebuilt from Next lists on load and cleared on reset or when global linking ends. Every
        /// path that sets _currentConversation also sets this, so it is non-null whenever a
        /// conversation exists.
        /// </summary>
        private HashSet<string> _linkedLineIds;
        /// <summary>
        /// Maps a conversation type to its starting token and to the end tokens a line may use as
        /// EndType. Indexing it with any type other than "normal" or "prisoner" throws, so Type
        /// must stay one of these two keys wherever the type editor or LinkNextLine reads it.
        /// </summary>
        private readonly Dictionary<string, (string inputToken, List<string> validOutputTokens)> _typeTokenMap = new()
    {
        { "normal", ("hero_main_options", new List<string> { "hero_leave", "hero_main_options", "close_window" }) },
        { "prisoner", ("defeated_lord_answer", new List<string> { "defeated_lord_answer" }) }
    };

        /// <summary>
        /// The Dialogues folder under the current module, evaluated once when the class is first
        /// used. LoadAllConversations reads every *.xml file found here.
        /// </summary>
        private static readonly string ModDialoguesPath = Path.Combine(ModHelper.GetCurrentModulePath(), "Dialogues");

        // 初始化对话
        public void InitializeConversation(string type)
        {
            // The id uses a fresh GUID, so a new conversation does not reuse a saved one's id.
            // InputToken is not set here; only the type editor assigns it.
            _currentConversation = new CustomConversation { Id = $"conv_{Guid.NewGuid()}", Type = type };
            _linkedLineIds = new HashSet<string>();
            // The menu is switched only after the state is ready, so the menu's options can rely
            // on a non-null conversation.
            GameMenu.SwitchToMenu("conversation_creation_menu");
        }

        // 打开对话类型编辑器
        public void OpenConversationTypeEditor(MenuCallbackArgs args)
        {
            // Without a conversation there is no current type to show or change, so the method
            // stops after reporting it.
            if (_currentConversation == null)
            {
                ShowErrorMessage("{=DE_no_conversation}当前没有对话！");
                return;
            }

            var typeElements = new List<InquiryElement>
        {
            new InquiryElement("normal", new TextObject("{=DE_normal}普通对话").ToString()),
            new InquiryElement("prisoner", new TextObject("{=DE_prisoner}俘虏对话").ToString())
        };

            ShowMultiSelectionInquiry(
                new TextObject("{=DE_select_type}选择对话类型").ToString(),
                new TextObject("{=DE_choose_type}选择对话类型：普通对话或俘虏对话。当前类型：{CURRENT_TYPE}").SetTextVariable("CURRENT_TYPE", _currentConversation.Type).ToString(),
                typeElements,
                selected =>
                {
                    // The Identifier is the type key string, or null when nothing was confirmed.
                    // Picking the type already in use returns early, so existing end types are
                    // left alone.
                    var newType = selected.FirstOrDefault()?.Identifier as string;
                    if (newType == null || newType == _currentConversation.Type) return;

                    _currentConversation.Type = newType;
                    // The lookup cannot miss, because both popup identifiers are keys of
                    // _typeTokenMap.
                    _currentConversation.InputToken = _typeTokenMap[newType].inputToken;
                    var validOutputTokens = _typeTokenMap[newType].validOutputTokens;

                    // End types valid for the old type may not be valid for the new one. For
                    // example, switching from normal to prisoner: a line ending in "hero_leave" is
                    // not in {"defeated_lord_answer"}, so its EndType is cleared and it counts as
                    // unlinked again. Next lists are not touched.
                    var allLines = _currentConversation.PlayerLines.Concat(_currentConversation.NpcLines);
                    bool endTypeCleared = false;
                    foreach (var line in allLines)
                    {
                        if (!string.IsNullOrEmpty(line.EndType) && !validOutputTokens.Contains(line.EndType))
                        {
                            line.EndType = null;
                            endTypeCleared = true;
                        }
                    }

                    ShowSuccessMessage("{=DE_type_changed}对话类型已更改为：{TYPE}，起始点设为：{INPUT_TOKEN}",
                        ("TYPE", newType),
                        ("INPUT_TOKEN", _currentConversation.InputToken));

                    // The warning appears only when at least one line lost its ending.
                    if (endTypeCleared)
                    {
                        ShowWarningMessage("{=DE_output_cleared}部分对话的结束方式已重置，请通过“连接对话”重新设置！");
                    }
                }
            );
        }

        // 打开对话选择器
        public void OpenConversationSelector(MenuCallbackArgs args)
        {
            // Conversations are read from disk again on every open, so the list reflects what is
            // currently saved.
            var conversations = LoadAllConversations();
            if (!conversations.Any())
            {
                ShowErrorMessage("{=DE_no_conversations}没有找到已保存的对话！");
                GameMenu.SwitchToMenu("dialogue_editor_menu");
                return;
            }

            // The conversation object itself is used as the Identifier, so the confirm callback
            // gets it back without a lookup. Unnamed conversations are shown by Id.
            var elements = conversations.Select(c => new InquiryElement(c, c.Name ?? c.Id)).ToList();
            ShowMultiSelectionInquiry(
                new TextObject("{=DE_select_conversation}选择要编辑的对话").ToString(),
                new TextObject("{=DE_choose_conversation}选择一个对话进行编辑。").ToString(),
                elements,
                selected =>
                {
                    // Only the first selected item is used. A null result leaves the current
                    // conversation unchanged.
                    var conv = selected.FirstOrDefault()?.Identifier as CustomConversation;
                    if (conv == null) return;

                    _currentConversation = conv;
                    // The linked set is rebuilt from the Next targets of every loaded line. Lines
                    // that end with an EndType are not added here.
                    _linkedLineIds = new HashSet<string>(
                        _currentConversation.PlayerLines.Concat(_currentConversation.NpcLines)
                            .Where(l => l.Next != null && l.Next.Count > 0)
                            .SelectMany(l => l.Next)
                    );
                    // Confirming switches to the creation menu, while cancelling returns to the
                    // editor's main menu.
                    ShowSuccessMessage("{=DE_conversation_loaded}已加载对话：{NAME}", ("NAME", conv.Name ?? conv.Id));
                    GameMenu.SwitchToMenu("conversation_creation_menu");
                },
                _ => GameMenu.SwitchToMenu("dialogue_editor_menu")
            );
        }

        // 加载所有对话
        private List<CustomConversation> LoadAllConversations()
        {
            var conversations = new List<CustomConversation>();

            // A missing folder is treated as having no conversations rather than as an error.
            if (!Directory.Exists(ModDialoguesPath))
                return conversations;

            // Each file is read on its own. A file that fails to open or parse reports its path
            // and the exception message and is skipped, so the remaining files still load.
            foreach (var file in Directory.GetFiles(ModDialoguesPath, "*.xml"))
            {
                try
                {
                    using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read))
                    {
                        // Each file's root is the Conversations wrapper and may hold several
                        // conversations. All of them are merged into one flat list.
                        var serializer = new XmlSerializer(typeof(XmlModel.Conversations));
                        var conversationList = (XmlModel.Conversations)serializer.Deserialize(stream);
                        conversations.AddRange(conversationList.ConversationList);
                    }
                }
                catch (Exception ex)
                {
                    ShowErrorMessage("{=DE_load_failed}加载对话XML {FILE} 出错：{ERROR}", ("FILE", file), ("ERROR", ex.Message));
                }
            }

            return conversations;
        }

        // 提示输入对话名称
        public void PromptForConversationName(MenuCallbackArgs args)
        {
            // Naming is the first step of saving, so the same missing-conversation check applies
            // here.
            if (_currentConversation == null)
            {
                ShowErrorMessage("{=DE_no_conversation}没有对话可保存！");
                return;
            }

            // The popup is prefilled with the current name, so renaming starts from the existing
            // value.
            ShowTextInquiry(
                new TextObject("{=DE_enter_name}输入对话名称").ToString(),
                new TextObject("{=DE_name_prompt}请输入对话的名称（用于标识和显示）。").ToString(),
                name =>
                {
                    // An empty or whitespace name is rejected and nothing is saved. The popup is
                    // not reopened.
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        ShowErrorMessage("{=DE_empty_name}对话名称不能为空！");
                        return;
                    }
                    _currentConversation.Name = name;
                    // Saving runs only after a valid name is set. SaveConversation may still
                    // refuse because of invalid lines, and the new name stays set either way.
                    SaveConversation(args); // 保存对话
                },
                _currentConversation.Name
            );
        }

        // 打开玩家对话编辑器
        public void OpenPlayerLineEditor(MenuCallbackArgs args)
        {
            // The description is empty. The entered text goes straight to AddLine, which does the
            // validation.
            ShowTextInquiry(
                new TextObject("{=DE_enter_text}输入玩家对话内容").ToString(),
                "",
                text => AddLine(text, true)
            );
        }

        // 打开NPC回复编辑器
        public void OpenNpcLineEditor(MenuCallbackArgs args)
        {
            ShowTextInquiry(
                new TextObject("{=DE_enter_text}输入NPC回复内容").ToString(),
                "",
                text => AddLine(text, false)
            );
        }

        // 添加对话行
        private void AddLine(string text, bool isPlayerLine)
        {
            // Empty or whitespace text is rejected before any conversation is created, so a failed
            // add leaves the state unchanged.
            if (string.IsNullOrWhiteSpace(text))
            {
                ShowErrorMessage("{=DE_empty_text}对话内容不能为空！");
                return;
            }

            // Adding a line with no conversation quietly creates a "normal" one, so the line
            // editors work even before InitializeConversation.
            EnsureConversationInitialized();

            // The "player_" or "npc_" id prefix is how all later code tells line kinds apart. Each
            // line starts with one "None" condition and one "None" consequence, which already
            // satisfies the non-empty consequence check at save time.
            var line = new ConversationLine
            {
                Id = $"{(isPlayerLine ? "player" : "npc")}_{Guid.NewGuid()}",
                Text = text,
                Conditions = new List<DialogueCondition> { new DialogueCondition { Type = "None" } },
                Consequences = new List<DialogueConsequence> { new DialogueConsequence { Type = "None" } }
            };

            // These are the conversation's own lists, so the new line is what gets saved and
            // linked later.
            var lines = isPlayerLine ? _currentConversation.PlayerLines : _currentConversation.NpcLines;
            lines.Add(line); // 直接修改原始列表

            _currentLine = line;
            ShowSuccessMessage(
                isPlayerLine ? "{=DE_player_line_added}玩家对话已添加：{TEXT}" : "{=DE_npc_line_added}NPC回复已添加：{TEXT}",
                ("TEXT", text));
            // After every add, the current player and NPC line counts are shown.
            ShowDebugMessage();
        }

        // 打开条件编辑器
        public void OpenConditionEditor(MenuCallbackArgs args)
        {
            // The condition editor gets a null return callback. ShowEditOptions passes a callback
            // instead, so it comes back to its own menu.
            SelectLineForEditing(
                new TextObject("{=DE_select_line}选择要设置条件的对话").ToString(),
                new TextObject("{=DE_choose_line}选择一句对话以设置触发条件。").ToString(),
                line => new ConditionEditor(line).ShowConditionTypeMenu(null));
        }

        // 打开后果编辑器
        public void OpenConsequenceEditor(MenuCallbackArgs args)
        {
            // This works the same as the condition entry point, but opens the consequence editor
            // for the chosen line.
            SelectLineForEditing(
                new TextObject("{=DE_select_line}选择要设置后果的对话").ToString(),
                new TextObject("{=DE_choose_line}选择一句对话以设置触发后果。").ToString(),
                line => new ConsequenceEditor(line).ShowConsequenceTypeMenu(null));
        }

        // 打开连接编辑器
        public void OpenLineLinkEditor(MenuCallbackArgs args)
        {
            // Without a conversation there are no lines to count or link.
            if (_currentConversation == null)
            {
                ShowErrorMessage("{=DE_no_conversation}当前没有对话！");
                return;
            }

            // 直接使用原始列表进行编辑
            var unlinkedLines = _currentConversation.PlayerLines.Concat(_currentConversation.NpcLines)
                .Where(l => (l.Next == null || l.Next.Count == 0) && string.IsNullOrEmpty(l.EndType))
                .ToList();

            // The count in the description is the number of lines with no Next targets and no
            // EndType. This is the same test global mode uses to choose which line to link next.
            var modeElements = new List<InquiryElement>
            {
                new InquiryElement("global", new TextObject("{=DE_global_link}全局连接模式（一次性连接所有对话）").ToString()),
                new InquiryElement("single", new TextObject("{=DE_single_link}单行连接模式（逐行连接）").ToString()),
                new InquiryElement("reset", new TextObject("{=DE_reset_links}重置所有连接").ToString())
            };

            ShowMultiSelectionInquiry(
                new TextObject("{=DE_select_link_mode}选择连接模式").ToString(),
                new TextObject("{=DE_choose_link_mode}选择连接方式。当前有 {COUNT} 条未连接对话行。").SetTextVariable("COUNT", unlinkedLines.Count).ToString(),
                modeElements,
                selected =>
                {
                    var mode = selected.FirstOrDefault()?.Identifier as string;
                    // Cancelling, or any identifier other than the three modes, does nothing.
                    if (mode == "global")
                    {
                        StartGlobalLinkMode();
                    }
                    else if (mode == "single")
                    {
                        SelectLineToLink();
                    }
                    else if (mode == "reset")
                    {
                        ResetAllLinks();
                    }
                }
            );
        }

        // 打开编辑现有对话编辑器
        public void OpenEditLineEditor(MenuCallbackArgs args)
        {
            // Any line can be picked here, whatever its link state. The options menu then drives
            // all further edits.
            SelectLineForEditing(
                new TextObject("{=DE_select_line}选择要编辑的对话").ToString(),
                new TextObject("{=DE_choose_line}选择一句对话以编辑其内容、条件、后果或连接。").ToString(),
                line => ShowEditOptions(line));
        }

        // 保存对话
        public void SaveConversation(MenuCallbackArgs args)
        {
            // Validation needs lines, so a missing conversation stops here before the line loops.
            if (_currentConversation == null)
            {
                ShowErrorMessage("{=DE_no_conversation}没有对话可保存！");
                return;
            }

            // 验证玩家对话行
            foreach (var line in _currentConversation.PlayerLines)
            {
                // Checking stops at the first failing line and reports its id. Nothing is written
                // until every player and NPC line passes both checks.
                if (!line.IsValid(isPlayerLine: true))
                {
                    ShowErrorMessage("{=DE_invalid_line}玩家对话行 {ID} 缺少下一句或终止方式，或两者同时存在，或连接了多个下一句！", ("ID", line.Id));
                    return;
                }
                // Each line needs at least one consequence. The default "None" entry added by
                // AddLine counts.
                if (!line.Consequences.Any())
                {
                    ShowErrorMessage("{=DE_invalid_consequence}玩家对话行 {ID} 缺少后果！", ("ID", line.Id));
                    return;
                }
            }

            // 验证NPC回复行
            foreach (var line in _currentConversation.NpcLines)
            {
                // NPC lines are checked with isPlayerLine false. ConversationLine.IsValid holds
                // the rules that differ from player lines.
                if (!line.IsValid(isPlayerLine: false))
                {
                    ShowErrorMessage("{=DE_invalid_line}NPC对话行 {ID} 缺少下一句或终止方式，或两者同时存在！", ("ID", line.Id));
                    return;
                }
                if (!line.Consequences.Any())
                {
                    ShowErrorMessage("{=DE_invalid_consequence}NPC对话行 {ID} 缺少后果！", ("ID", line.Id));
                    return;
                }
            }

            // The saver reports through a callback, and its message is shown green or red. Only
            // success drops the current state, so after a failed save the conversation can be
            // edited and saved again.
            ConversationSaver.Save(_currentConversation, (success, message) =>
            {
                InformationManager.DisplayMessage(new InformationMessage(message, success ? Colors.Green : Colors.Red));
                if (success)
                {
                    // With all three fields cleared, most entry points report that there is no
                    // conversation. Adding a line starts a new "normal" conversation.
                    _currentConversation = null;
                    _currentLine = null;
                    _linkedLineIds = null;
                }
            });
        }

        // 显示编辑选项
        private void ShowEditOptions(ConversationLine selectedLine)
        {
            // The "done" entry only shows a message. Cancelling the popup just closes it.
            var editElements = new List<InquiryElement>
            {
                new InquiryElement("edit_text", new TextObject("{=DE_edit_text}编辑对话内容").ToString()),
                new InquiryElement("edit_conditions", new TextObject("{=DE_edit_conditions}编辑条件").ToString()),
                new InquiryElement("edit_consequence", new TextObject("{=DE_edit_consequence}编辑后果").ToString()),
                new InquiryElement("edit_link", new TextObject("{=DE_edit_link}编辑连接").ToString()),
                new InquiryElement("done", new TextObject("{=DE_done}完成编辑").ToString())
            };

            ShowMultiSelectionInquiry(
                new TextObject("{=DE_edit_options}编辑选项").ToString(),
                new TextObject("{=DE_choose_edit}选择要编辑的内容：对话文本、条件、后果或连接。").ToString(),
                editElements,
                selected =>
                {
                    // Text, condition and consequence edits all reopen this menu afterwards, which
                    // makes a loop that ends with "done" or cancel. Link editing does not come
                    // back here.
                    var action = selected.FirstOrDefault()?.Identifier as string;
                    switch (action)
                    {
                        case "edit_text":
                            EditLineText(selectedLine);
                            break;
                        case "edit_conditions":
                            new ConditionEditor(selectedLine).ShowConditionTypeMenu(() => ShowEditOptions(selectedLine));
                            break;
                        case "edit_consequence":
                            new ConsequenceEditor(selectedLine).ShowConsequenceTypeMenu(() => ShowEditOptions(selectedLine));
                            break;
                        case "edit_link":
                            EditLineLink(selectedLine);
                            break;
                        case "done":
                            ShowSuccessMessage("{=DE_edit_complete}对话编辑完成！");
                            break;
                    }
                }
            );
        }

        // 编辑对话文本
        private void EditLineText(ConversationLine selectedLine)
        {
            // The line kind comes from the id prefix, and the label is passed into the {LineType}
            // variable of both the title and the success message.
            var lineType = selectedLine.Id.StartsWith("npc_") ? "NPC回复" : "玩家对话";
            ShowTextInquiry(
                new TextObject("{=DE_edit_text}编辑{LineType}内容").SetTextVariable("LineType", lineType).ToString(),
                new TextObject("{=DE_current_text}当前内容：{TEXT}").SetTextVariable("TEXT", selectedLine.Text).ToString(),
                text =>
                {
                    // Empty text is rejected without reopening anything, so the previous text
                    // stays.
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        ShowErrorMessage("{=DE_empty_text}对话内容不能为空！");
                        return;
                    }
                    selectedLine.Text = text;
                    ShowSuccessMessage("{=DE_text_updated}{LineType}内容已更新：{TEXT}", ("LineType", lineType), ("TEXT", text));
                    ShowEditOptions(selectedLine);
                },
                selectedLine.Text
            );
        }

        // 编辑对话连接
        private void EditLineLink(ConversationLine selectedLine)
        {
            // Link candidates come from GetAvailableLines, so only lines spoken by the other side
            // are offered.
            var nextElements = GetAvailableLines(selectedLine);
            LinkNextLine(selectedLine, nextElements, isGlobalMode: false);
        }

        // 获取可用的对话行列表
        private List<InquiryElement> GetAvailableLines(ConversationLine currentLine)
        {
            // With null, every line is returned, player lines first and then NPC lines; this is
            // used to pick a line to edit. With a line, only the opposite kind is returned: a
            // "player_" line gets NPC lines and any other line gets player lines, so links always
            // alternate between speakers.
            if (currentLine == null)
            {
                return _currentConversation.PlayerLines
                        .Select(l => new InquiryElement(l, $"{l.Text}（玩家对话）"))
                        .Concat(_currentConversation.NpcLines
                            .Select(l => new InquiryElement(l, $"{l.Text}（NPC回复）")))
                        .ToList();
            }
            else
            {
                return (currentLine.Id.StartsWith("player_")
                    ? _currentConversation.NpcLines
                            .Select(l => new InquiryElement(l, $"{l.Text}（NPC回复）"))
                    : _currentConversation.PlayerLines
                            .Select(l => new InquiryElement(l, $"{l.Text}（玩家对话）")))
                    .ToList();
            }

        }

        // 重置所有连接
        private void ResetAllLinks()
        {
            // Reset clears every line's Next and EndType, so it needs a conversation to walk.
            if (_currentConversation == null)
            {
                ShowErrorMessage("{=DE_no_conversation}当前没有对话！");
                return;
            }

            // 直接操作原始列表
            foreach (var line in _currentConversation.PlayerLines.Concat(_currentConversation.NpcLines))
            {
                // Next may be null, hence the conditional call. Lists are emptied rather than
                // replaced, while every EndType is cleared.
                line.Next?.Clear();
                line.EndType = null;
            }
            // After this, every line counts as unlinked, so a following global pass visits all of
            // them.
            _linkedLineIds.Clear();
            ShowSuccessMessage("{=DE_links_reset}所有对话连接已重置，请重新连接对话行！");
        }

        private void StartGlobalLinkMode()
        {
            // The first unlinked line is taken in player-then-NPC order. Each later step in
            // LinkNextLine scans again for the next one, so the walk ends when none are left or
            // the user completes or cancels.
            var unlinkedLines = _currentConversation.PlayerLines.Concat(_currentConversation.NpcLines)
                .Where(l => (l.Next == null || l.Next.Count == 0) && string.IsNullOrEmpty(l.EndType))
                .ToList();

            if (!unlinkedLines.Any())
            {
                ShowSuccessMessage("{=DE_all_linked}所有对话行已连接完成！");
                return;
            }

            var startLine = unlinkedLines.First();
            ShowWarningMessage("{=DE_global_link_start}开始全局连接模式，从 {LineType} 开始：{TEXT}",
                ("LineType", startLine.Id.StartsWith("npc_") ? "NPC回复" : "玩家对话"),
                ("TEXT", startLine.Text));
            var nextElements = GetAvailableLines(startLine);
            // The walk starts with the first unlinked line and passes isGlobalMode true, so a
            // "complete" option is offered.
            LinkNextLine(startLine, nextElements, isGlobalMode: true);
        }

        private void SelectLineToLink()
        {
            // Any line can be picked, including one that is already linked. Confirming replaces
            // its old links or end type.
            SelectLineForEditing(
                new TextObject("{=DE_select_line}选择要连接的对话").ToString(),
                new TextObject("{=DE_choose_line}选择一句对话以设置其下一句或终止方式。").ToString(),
                line =>
                {
                    ShowWarningMessage("{=DE_line_selected}已选择{LineType}：{TEXT}",
                        ("LineType", line.Id.StartsWith("npc_") ? "NPC回复" : "玩家对话"),
                        ("TEXT", line.Text));
                    var nextElements = GetAvailableLines(line);
                    LinkNextLine(line, nextElements, isGlobalMode: false);
                });
        }

        private void LinkNextLine(ConversationLine selectedLine, List<InquiryElement> lines, bool isGlobalMode, bool keepLinks = false)
        {
            // This flag decides the selection limit: at most one target for a player line, any
            // number for other lines.
            var isPlayerLine = selectedLine.Id.StartsWith("player_");
            // Rebuilt from the Next lists on every call, so it includes links made moments earlier
            // in this chain. It is used to hide lines that are already a link target, together
            // with the selected line itself, so each line is offered as a target only while
            // nothing points to it yet.
            var linkedLineIds = _currentConversation.PlayerLines.Concat(_currentConversation.NpcLines)
                .Where(l => l.Next != null && l.Next.Count > 0)
                .SelectMany(l => l.Next)
                .ToHashSet();

            // 过滤自连接和已连接的对话
            var filteredLines = lines.Where(l => l.Identifier != selectedLine && !linkedLineIds.Contains((l.Identifier as ConversationLine)?.Id)).ToList();
            var validOutputTokens = _typeTokenMap[_currentConversation.Type].validOutputTokens;

            // End tokens are added as string identifiers after the line choices. The Any checks
            // avoid duplicates. For example, a normal conversation adds hero_leave,
            // hero_main_options and close_window, while a prisoner conversation adds only
            // defeated_lord_answer.
            if (_currentConversation.Type == "normal")
            {
                if (!filteredLines.Any(l => (l.Identifier as string) == "hero_leave"))
                    filteredLines.Add(new InquiryElement("hero_leave", new TextObject("{=DE_end_hero_leave}结束对话（英雄离开）").ToString()));
                if (!filteredLines.Any(l => (l.Identifier as string) == "hero_main_options"))
                    filteredLines.Add(new InquiryElement("hero_main_options", new TextObject("{=DE_end_hero_main_options}结束对话（返回主对话）").ToString()));
                if (!filteredLines.Any(l => (l.Identifier as string) == "close_window"))
                    filteredLines.Add(new InquiryElement("close_window", new TextObject("{=DE_end_close_window}结束对话（关闭窗口）").ToString()));
            }
            else if (_currentConversation.Type == "prisoner")
            {
                if (!filteredLines.Any(l => (l.Identifier as string) == "defeated_lord_answer"))
                    filteredLines.Add(new InquiryElement("defeated_lord_answer", new TextObject("{=DE_end_defeated_lord_answer}结束对话（回到俘虏界面）").ToString()));
            }

            // "complete" is offered only during global linking, to end the walk early.
            if (isGlobalMode)
            {
                filteredLines.Add(new InquiryElement("complete", new TextObject("{=DE_complete_link}完成全局连接").ToString()));
            }

            // The number of lines still lacking both Next and EndType, shown so the user can see
            // what remains.
            var unlinkedCount = _currentConversation.PlayerLines.Concat(_currentConversation.NpcLines)
                .Count(l => (l.Next == null || l.Next.Count == 0) && string.IsNullOrEmpty(l.EndType));

            ShowMultiSelectionInquiry(
                new TextObject("{=DE_select_next}选择下一句或终止方式").ToString(),
                new TextObject("{=DE_choose_next}为 {LineType}（{TEXT}）选择下一句或终止方式。剩余未连接对话行：{COUNT}。")
                    .SetTextVariable("LineType", isPlayerLine ? "玩家对话" : "NPC回复")
                    .SetTextVariable("TEXT", selectedLine.Text)
                    .SetTextVariable("COUNT", unlinkedCount).ToString(),
                filteredLines,
                nextSelected =>
                {
                    // The label is taken from the npc_ prefix, while isPlayerLine uses player_.
                    // The two agree for ids made by AddLine.
                    var lineType = selectedLine.Id.StartsWith("npc_") ? "NPC回复" : "玩家对话";

                    // 验证选项合法性
                    if (!nextSelected.Any())
                    {
                        ShowErrorMessage("{=DE_no_selection}必须选择至少一个下一句或终止方式！");
                        LinkNextLine(selectedLine, GetAvailableLines(selectedLine), isGlobalMode, keepLinks);
                        return;
                    }

                    // 清空终止方式；首次选择替换原有连接，NPC回复继续选择时逐次添加
                    if (!keepLinks) selectedLine.Next.Clear();
                    // On the first pass (keepLinks false) existing links are replaced. Follow-up
                    // passes for NPC lines keep them and add more. Any earlier end type is dropped
                    // in both cases.
                    selectedLine.EndType = null;

                    // Line targets and string tokens are separated here. If both are picked, the
                    // first string wins and the line targets are discarded by the branch below.
                    var selectedLines = nextSelected
                        .Where(i => i.Identifier is ConversationLine)
                        .Select(i => i.Identifier as ConversationLine)
                        .ToList();
                    var endType = nextSelected.FirstOrDefault(i => i.Identifier is string)?.Identifier as string;

                    if (endType != null)
                    {
                        // "complete" returns before the global continuation, so any lines still
                        // unlinked stay that way until a later pass.
                        if (endType == "complete" && isGlobalMode)
                        {
                            ShowSuccessMessage("{=DE_global_link_complete}全局连接完成！未连接的对话行需稍后处理。");
                            _linkedLineIds.Clear();
                            return;
                        }
                        // 设置终止方式
                        selectedLine.Next.Clear();
                        selectedLine.EndType = endType;
                        // Only the source line's id is recorded, because an end token has no
                        // target line.
                        _linkedLineIds.Add(selectedLine.Id);
                        ShowSuccessMessage("{=DE_end_set}{LineType}终止方式已设置为：{END_TYPE}", ("LineType", lineType), ("END_TYPE", endType));
                    }
                    else if (selectedLines.Any())
                    {
                        // 设置连接
                        foreach (var next in selectedLines)
                        {
                            // Next stores ids, not line references. Each target is also recorded
                            // in the shared set.
                            selectedLine.Next.Add(next.Id);
                            _linkedLineIds.Add(next.Id);
                        }
                        _linkedLineIds.Add(selectedLine.Id);
                        ShowSuccessMessage("{=DE_link_success}{LineType}已连接到：{NEXT_TEXT}", ("LineType", lineType), ("NEXT_TEXT", string.Join(", ", selectedLines.Select(l => l.Text))));
                    }

                    // 全局连接模式下，尝试连接下一句
                    if (isGlobalMode)
                    {
                        // The lines are scanned again after this step. For example, with unlinked
                        // lines A, B and C, linking A to B removes A from the list, but B stays
                        // because it has neither Next nor EndType, so the next prompt is for B.
                        var remainingUnlinkedLines = _currentConversation.PlayerLines.Concat(_currentConversation.NpcLines)
                            .Where(l => (l.Next == null || l.Next.Count == 0) && string.IsNullOrEmpty(l.EndType))
                            .ToList();

                        if (remainingUnlinkedLines.Any())
                        {
                            var nextLine = remainingUnlinkedLines.First();
                            ShowWarningMessage("{=DE_continue_link}继续连接 {LineType}：{TEXT}",
                                ("LineType", nextLine.Id.StartsWith("npc_") ? "NPC回复" : "玩家对话"),
                                ("TEXT", nextLine.Text));
                            // The next step opens as a new popup from inside this callback. The
                            // chain goes on through callbacks, not through a loop in this method.
                            LinkNextLine(nextLine, GetAvailableLines(nextLine), isGlobalMode: true);
                        }
                        else
                        {
                            // With every line linked, the session set is no longer needed and is
                            // cleared.
                            ShowSuccessMessage("{=DE_global_link_complete}全局连接完成！所有对话行已连接。");
                            _linkedLineIds.Clear();
                        }
                    }
                    // 非全局模式下，NPC回复继续打开连接选择
                    else if (!isPlayerLine)
                    {
                        // In single mode, non-player lines reopen with keepLinks true, so each
                        // confirm adds more targets or switches to an end type. This repeats until
                        // the user cancels.
                        LinkNextLine(selectedLine, GetAvailableLines(selectedLine), isGlobalMode: false, keepLinks: true);
                    }
                },
                _ =>
                {
                    // Cancelling in single mode does nothing, and links made on earlier confirms
                    // stay.
                    if (isGlobalMode)
                    {
                        ShowWarningMessage("{=DE_global_link_cancel}全局连接已取消，未连接的对话行需稍后处理。");
                        _linkedLineIds.Clear();
                    }
                },
                min: 0,
                max: isPlayerLine ? 1 : int.MaxValue,
                search: true
            );
        }

        // 辅助方法：确保对话已初始化
        private void EnsureConversationInitialized()
        {
            // This returns at once when a conversation already exists, so it can be called before
            // every add.
            if (_currentConversation != null) return;
            _currentConversation = new CustomConversation { Id = $"conv_{Guid.NewGuid()}", Type = "normal" };
            _linkedLineIds = new HashSet<string>();
        }

        // 辅助方法：选择对话进行编辑
        private void SelectLineForEditing(string title, string description, Action<ConversationLine> onConfirm, Action<List<InquiryElement>> onCancel = null)
        {
            // The selector needs lines, so a missing conversation stops here before any popup.
            if (_currentConversation == null)
            {
                ShowErrorMessage("{=DE_no_conversation}当前没有对话！");
                return;
            }

            // 构造 candidateLines InquiryElement，直接从原始列表获取
            var candidateLines = GetAvailableLines(null);

            // A conversation with no lines yet gets an error instead of an empty popup.
            if (!candidateLines.Any())
            {
                ShowErrorMessage("{=DE_no_lines}请先添加对话！");
                return;
            }

            ShowMultiSelectionInquiry(
                title,
                description,
                candidateLines,
                selected =>
                {
                    // Only the first selected item is used. onCancel is optional and is passed
                    // straight to the popup.
                    var selectedLine = selected.FirstOrDefault()?.Identifier as ConversationLine;
                    if (selectedLine != null)
                    {
                        onConfirm(selectedLine);
                    }
                },
                onCancel
            );
        }

        // 辅助方法：显示多选弹窗
        private void ShowMultiSelectionInquiry(string title, string description, List<InquiryElement> elements, Action<List<InquiryElement>> onConfirm, Action<List<InquiryElement>> onCancel = null, int min = 1, int max = 1, bool search = true)
        {
            // By default exactly one item must be picked, since min and max are both 1. The title
            // and button labels are localized through TextObject, while the description is shown
            // as given.
            MBInformationManager.ShowMultiSelectionInquiry(
                new MultiSelectionInquiryData(
                    new TextObject(title).ToString(),
                    description,
                    elements,
                    true,
                    min,
                    max,
                    new TextObject("{=DE_confirm}确认").ToString(),
                    new TextObject("{=DE_cancel}取消").ToString(),
                    onConfirm,
                    onCancel,
                    "",
                    search
                ),
                true,
                false
            );
        }

        // 辅助方法：显示文本输入弹窗
        private void ShowTextInquiry(string title, string description, Action<string> onConfirm, string defaultText = null)
        {
            // defaultText prefills the input box. An empty entry still reaches onConfirm, which is
            // why each caller checks for whitespace.
            InformationManager.ShowTextInquiry(
                new TextInquiryData(
                    new TextObject(title).ToString(),
                    description,
                    true,
                    false,
                    new TextObject("{=DE_confirm}确认").ToString(),
                    new TextObject("{=DE_cancel}取消").ToString(),
                    onConfirm,
                    null,
                    false,
                    null,
                    "",
                    defaultText
                ),
                false,
                false
            );
        }

        // 辅助方法：显示错误消息
        private void ShowErrorMessage(string message, params (string, string)[] variables)
        {
            // Each variable is set on the TextObject in order. A key appears in the text only if
            // the message has a matching {KEY} placeholder.
            var localizedMessage = new TextObject(message);
            foreach (var (key, value) in variables)
            {
                localizedMessage.SetTextVariable(key, value);
            }
            // Errors are shown in red. The success and warning helpers below differ only in
            // colour.
            InformationManager.DisplayMessage(new InformationMessage(localizedMessage.ToString(), Colors.Red));
        }

        // 辅助方法：显示成功消息
        private void ShowSuccessMessage(string message, params (string, string)[] variables)
        {
            // Shown in green, with the same variable substitution as the error helper.
            var localizedMessage = new TextObject(message);
            foreach (var (key, value) in variables)
            {
                localizedMessage.SetTextVariable(key, value);
            }
            InformationManager.DisplayMessage(new InformationMessage(localizedMessage.ToString(), Colors.Green));
        }

        // 辅助方法：显示警告消息
        private void ShowWarningMessage(string message, params (string, string)[] variables)
        {
            // Shown in yellow. It is used for progress notes during linking as well as for
            // warnings.
            var localizedMessage = new TextObject(message);
            foreach (var (key, value) in variables)
            {
                localizedMessage.SetTextVariable(key, value);
            }
            InformationManager.DisplayMessage(new InformationMessage(localizedMessage.ToString(), Colors.Yellow));
        }

        // 辅助方法：操作后显示调试
        private void ShowDebugMessage()
        {
            // The counts are read straight from the current lists. This is called only after
            // AddLine, when a conversation is sure to exist.
            ShowWarningMessage("{=DE_debug_state}当前对话状态：玩家对话数={PLAYER_COUNT}，NPC回复数={NPC_COUNT}",
                ("PLAYER_COUNT", _currentConversation.PlayerLines.Count.ToString()),
                ("NPC_COUNT", _currentConversation.NpcLines.Count.ToString()));
        }
    }
}
