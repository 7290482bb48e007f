/*
 * Checks that a conversation's line links are complete, then writes it as XML to a file in the
 * module's Dialogues folder. The outcome goes to the caller's callback as a success flag and a
 * localized message, and a failed check returns before any file is touched.
 */
using DialogueEditor.XmlModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using TaleWorlds.Localization;

namespace DialogueEditor.Editors
{
    public static class ConversationSaver
    {
        /// <summary>
        /// Resolved once, when the class is first used.
        /// </summary>
        private static readonly string ModDialoguesPath = Path.Combine(TaleWorlds.ModuleManager.ModuleHelper.GetModuleFullPath("DialogueEditor"), "Dialogues");

        public static void Save(CustomConversation conversation, Action<bool, string> callback)
        {
            if (conversation == null) { callback(false, new TextObject("{=DE_no_conversation}没有对话可保存！").ToString()); return; }

            foreach (var line in conversation.PlayerLines)
            {
                // A line with no next line must have an end type, or the flow would dead-end.
                if (line.Next.Count == 0 && string.IsNullOrEmpty(line.EndType)) { callback(false, new TextObject("{=DE_invalid_flow}玩家对话 {TEXT} 缺少下一句或终止方式！").SetTextVariable("TEXT", line.Text).ToString()); return; }
                // Player lines may link to at most one next line.
                if (line.Next.Count > 1) { callback(false, new TextObject("{=DE_invalid_player_link}玩家对话 {TEXT} 只能连接一个下一句！").SetTextVariable("TEXT", line.Text).ToString()); return; }
            }
            foreach (var line in conversation.NpcLines)
            {
                // NPC lines may link to several next lines.
                if (line.Next.Count == 0 && string.IsNullOrEmpty(line.EndType)) { callback(false, new TextObject("{=DE_invalid_flow}NPC回复 {TEXT} 缺少下一句或终止方式！").SetTextVariable("TEXT", line.Text).ToString()); return; }
            }

            // The file is named by Id, so saving the same Id again replaces the earlier file.
            string filePath = Path.Combine(ModDialoguesPath, conversation.Id + ".xml");
            XmlSerializer serializer = new XmlSerializer(typeof(Conversations));
            // The single conversation is wrapped in the Conversations root type before
            // serializing.
            Conversations saved = new Conversations { ConversationList = new List<CustomConversation> { conversation } };
            // FileMode.Create truncates an existing file, and any exception's message is passed to
            // the callback.
            try { if (!Directory.Exists(ModDialoguesPath)) Directory.CreateDirectory(ModDialoguesPath); using (FileStream stream = new FileStream(filePath, FileMode.Create)) { serializer.Serialize(stream, saved); } callback(true, new TextObject("{=DE_save_success}对话已保存至 {FILE_PATH}！").SetTextVariable("FILE_PATH", filePath).ToString()); }
            catch (Exception e) { callback(false, new TextObject("{=DE_save_failed}保存对话失败: {ERROR}").SetTextVariable("ERROR", e.Message).ToString()); }
        }
    }
}
