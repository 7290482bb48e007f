/*
 * Registers the dialogue editor's campaign menus and handles the delete and export prompts that
 * those menus open. AddDialogueEditorMenus is the entry point: when ModHelper.IsDialogueEditor()
 * allows it, it builds one DialogueMenuHelper and registers the main menu, the edit menu and the
 * creation menu in that order. Most options forward to one shared ConversationEditor, so whatever
 * that editor keeps is shared across all three menus. Deletion reloads the shared
 * ConversationLoader, lets the player pick conversations, removes their XML files and reloads
 * again. Export asks for a name and passes it to a new ModExporter, whose result comes back
 * through HandleExportResult.
 */
using DialogueEditor.Editors;
using DialogueEditor.Helpers;
using DialogueEditor.XmlModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace DialogueEditor.Managers
{
    /// <summary>
    /// Lives as long as the caller keeps it; its two fields are built once and reused by every menu
    /// callback registered here.
    /// </summary>
    public class DialogueMenuManager
    {
        /// <summary>
        /// One editor instance is bound into every editing option, so an option in one menu works
        /// on the conversation state that another option left there.
        /// </summary>
        private readonly ConversationEditor _conversationEditor;
        /// <summary>
        /// Shared by the delete flow; LoadConversations refreshes its LoadedConversations list and
        /// gives the folder where conversation files are deleted.
        /// </summary>
        private readonly ConversationLoader _conversationLoader = new ConversationLoader();

        public DialogueMenuManager()
        {
            _conversationEditor = new ConversationEditor();
        }

        /// <summary>
        /// Returns at once unless ModHelper.IsDialogueEditor() is true, and then registers no
        /// menus.
        /// </summary>
        public void AddDialogueEditorMenus(CampaignGameStarter starter)
        {
            if (!ModHelper.IsDialogueEditor())
                return;

            // A single helper wraps the starter, so all three menus are registered on the same
            // campaign starter.
            var helper = new DialogueMenuHelper(starter);
            AddMainMenu(helper);
            AddEditConversationMenu(helper);
            AddConversationCreationMenu(helper);
        }

        private void AddMainMenu(DialogueMenuHelper helper)
        {
            helper.Add("dialogue_editor_menu", new TextObject("{=DE_welcome}欢迎使用对话编辑器！\n在这里，您可以创建全新的NPC对话。\n保存对话后，请重新加载存档以应用更改。").ToString());
            // Adds the entry point to the "town" menu; choosing it moves to
            // "dialogue_editor_menu", which the previous line registers.
            helper.AddContinueOption("town", "dialogue_editor", new TextObject("{=DE_open_editor}打开对话编辑器").ToString(), "dialogue_editor_menu", GameMenuOption.LeaveType.Submenu, 3);
            // The lambda starts a new conversation of type "normal" through the shared editor
            // before the submenu is left.
            helper.AddBasicOption("dialogue_editor_menu", "create_conversation", new TextObject("{=DE_create}创建新对话").ToString(), GameMenuOption.LeaveType.Submenu, args => _conversationEditor.InitializeConversation("normal"));
            helper.AddBasicOption("dialogue_editor_menu", "edit_conversation", new TextObject("{=DE_edit_conversation}编辑已有对话").ToString(), GameMenuOption.LeaveType.Conversation, _conversationEditor.OpenConversationSelector);
            helper.AddBasicOption("dialogue_editor_menu", "delete_conversation", new TextObject("{=DE_delete_conversation}删除对话").ToString(), GameMenuOption.LeaveType.Conversation, PromptForDeleteConversation);
            helper.AddBasicOption("dialogue_editor_menu", "export_mod", new TextObject("{=DE_export_mod}导出为 Mod").ToString(), GameMenuOption.LeaveType.Conversation, PromptForExport);
            // Lets the player go back from the editor's main menu to "town".
            helper.AddResumeOption("dialogue_editor_menu", "town");
        }

        private void AddEditConversationMenu(DialogueMenuHelper helper)
        {
            helper.Add("edit_conversation_menu", new TextObject("{=DE_edit_conversation_menu}选择要编辑的对话\n以下是所有已保存的对话列表，选择一个进行编辑。").ToString());
            // Uses the same selector callback as the main menu's "edit_conversation" option.
            helper.AddBasicOption("edit_conversation_menu", "select_conversation", new TextObject("{=DE_select_conversation}选择对话").ToString(), GameMenuOption.LeaveType.Conversation, _conversationEditor.OpenConversationSelector);
            // Returns to the editor's main menu, not to the town.
            helper.AddResumeOption("edit_conversation_menu", "dialogue_editor_menu");
        }

        private void AddConversationCreationMenu(DialogueMenuHelper helper)
        {
            helper.Add("conversation_creation_menu", new TextObject("{=DE_create_conversation}创建或编辑对话\n添加玩家或NPC回复，设置条件，连接对话，或编辑现有对话以构建对话流。完成后保存为XML文件。然后重新加载存档即可生效！").ToString());
            helper.AddBasicOption("conversation_creation_menu", "add_player_line", new TextObject("{=DE_add_player}添加玩家对话").ToString(), GameMenuOption.LeaveType.Conversation, _conversationEditor.OpenPlayerLineEditor);
            helper.AddBasicOption("conversation_creation_menu", "add_npc_line", new TextObject("{=DE_add_npc}添加NPC回复").ToString(), GameMenuOption.LeaveType.Conversation, _conversationEditor.OpenNpcLineEditor);
            helper.AddBasicOption("conversation_creation_menu", "set_conditions", new TextObject("{=DE_set_conditions}设置条件").ToString(), GameMenuOption.LeaveType.Conversation, _conversationEditor.OpenConditionEditor);
            helper.AddBasicOption("conversation_creation_menu", "set_consequences", new TextObject("{=DE_set_consequences}设置后果").ToString(), GameMenuOption.LeaveType.Conversation, _conversationEditor.OpenConsequenceEditor);
            helper.AddBasicOption("conversation_creation_menu", "link_line", new TextObject("{=DE_link_line}连接对话").ToString(), GameMenuOption.LeaveType.Conversation, _conversationEditor.OpenLineLinkEditor);
            helper.AddBasicOption("conversation_creation_menu", "edit_line", new TextObject("{=DE_edit_line}编辑对话").ToString(), GameMenuOption.LeaveType.Conversation, _conversationEditor.OpenEditLineEditor);
            helper.AddBasicOption("conversation_creation_menu", "change_type", new TextObject("{=DE_change_type}更改对话类型").ToString(), GameMenuOption.LeaveType.Conversation, _conversationEditor.OpenConversationTypeEditor);
            // Saving goes through the editor's name prompt, so the conversation gets its name at
            // save time.
            helper.AddBasicOption("conversation_creation_menu", "save", new TextObject("{=DE_save}保存对话").ToString(), GameMenuOption.LeaveType.Conversation, _conversationEditor.PromptForConversationName);
            // Like the edit menu, it leads back to "dialogue_editor_menu".
            helper.AddResumeOption("conversation_creation_menu", "dialogue_editor_menu");
        }

        /// <summary>
        /// The inquiry has only a confirm handler; cancel passes null and does nothing.
        /// </summary>
        private void PromptForExport(MenuCallbackArgs args)
        {
            InformationManager.ShowTextInquiry(new TextInquiryData(
                new TextObject("{=DE_enter_mod_name}输入 Mod 名称").ToString(),
                new TextObject("{=DE_mod_name_prompt}请输入导出的 Mod 名称（例如 MyDialogueMod）。").ToString(),
                true, false,
                new TextObject("{=DE_confirm}确认").ToString(), new TextObject("{=DE_cancel}取消").ToString(),
                modName =>
                {
                    // Blank or whitespace-only names are stopped here, before a ModExporter is
                    // built.
                    if (string.IsNullOrWhiteSpace(modName))
                    {
                        ShowErrorMessage(new TextObject("{=DE_empty_mod_name}Mod 名称不能为空！").ToString());
                        return;
                    }
                    // A fresh exporter is built for each export, and every outcome, success or
                    // failure, reaches HandleExportResult.
                    new ModExporter().ExportMod(modName, HandleExportResult);
                },
                null));
        }

        private void HandleExportResult(bool success, string message)
        {
            // Green for success and red for failure; the message text comes from ModExporter.
            InformationManager.DisplayMessage(new InformationMessage(message, success ? Colors.Green : Colors.Red));
        }

        private void PromptForDeleteConversation(MenuCallbackArgs args)
        {
            // Reloading first makes the list match the files now on disk, not an earlier load.
            _conversationLoader.LoadConversations();
            var conversations = _conversationLoader.LoadedConversations;
            
            if (!conversations.Any())
            {
                ShowErrorMessage(new TextObject("{=DE_no_conversations}没有可删除的对话！").ToString());
                return;
            }

            // Each element keeps the CustomConversation itself as its identifier, which
            // HandleConversationDeletion reads back, and it shows the Id when Name is null.
            var elements = conversations.Select(c => new InquiryElement(c, c.Name ?? c.Id, null)).ToList();
            
            // The player may pick from one conversation up to all of them.
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                new TextObject("{=DE_select_conversations}选择要删除的对话").ToString(),
                new TextObject("{=DE_choose_conversations_delete}选择要删除的对话（可多选）。").ToString(),
                elements,
                true,
                1,
                elements.Count,
                new TextObject("{=DE_confirm}确认").ToString(),
                new TextObject("{=DE_cancel}取消").ToString(),
                selected => HandleConversationDeletion(selected),
                null,
                "",
                true), true);
        }

        private void HandleConversationDeletion(List<InquiryElement> selected)
        {
            // OfType keeps only identifiers that are CustomConversation objects and drops nulls.
            var conversations = selected.Select(e => e.Identifier).OfType<CustomConversation>().ToList();
            
            if (!conversations.Any())
            {
                ShowErrorMessage(new TextObject("{=DE_no_conversations_selected}未选择任何对话！").ToString());
                return;
            }

            // If a delete throws, files removed before it stay deleted, and the reload below is
            // skipped.
            try
            {
                DeleteSelectedConversations(conversations);
                // Refreshes the loader so its list no longer holds the removed conversations.
                _conversationLoader.LoadConversations();
            }
            catch (System.UnauthorizedAccessException ex)
            {
                ShowErrorMessage(new TextObject("{=DE_access_denied}访问被拒绝：{ERROR}")
                    .SetTextVariable("ERROR", ex.Message).ToString());
            }
            catch (IOException ex)
            {
                ShowErrorMessage(new TextObject("{=DE_io_error}文件操作失败：{ERROR}")
                    .SetTextVariable("ERROR", ex.Message).ToString());
            }
            catch (System.Exception ex)
            {
                ShowErrorMessage(new TextObject("{=DE_delete_failed}删除失败：{ERROR}")
                    .SetTextVariable("ERROR", ex.Message).ToString());
            }
        }

        /// <summary>
        /// Conversations are handled in selection order, and each one gets its own success message.
        /// </summary>
        private void DeleteSelectedConversations(List<CustomConversation> conversations)
        {
            foreach (var conversation in conversations)
            {
                // The file is found by Id, not by Name: Id "intro" maps to
                // ModDialoguesPath/intro.xml.
                var filePath = Path.Combine(_conversationLoader.ModDialoguesPath, $"{conversation.Id}.xml");
                // A conversation whose file is already gone is skipped without any message.
                if (!File.Exists(filePath)) continue;

                File.Delete(filePath);
                ShowSuccessMessage(new TextObject("{=DE_delete_success}对话 {NAME} 已成功删除！")
                    .SetTextVariable("NAME", conversation.Name ?? conversation.Id).ToString());
            }
        }

        private void ShowErrorMessage(string message)
        {
            InformationManager.DisplayMessage(new InformationMessage(message, Colors.Red));
        }

        private void ShowSuccessMessage(string message)
        {
            InformationManager.DisplayMessage(new InformationMessage(message, Colors.Green));
        }
    }
}
