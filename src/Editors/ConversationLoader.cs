/*
 * Reads every XML file in the current module's Dialogues folder as a Conversations document and
 * gathers all their conversations into one list; a file that fails to load is reported on screen
 * and skipped.
 */
using DialogueEditor.XmlModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace DialogueEditor.Editors
{
    public class ConversationLoader
    {
        public string ModDialoguesPath => Path.Combine(DialogueEditor.Helpers.ModHelper.GetCurrentModulePath(), "Dialogues");
        public List<CustomConversation> LoadedConversations { get; private set; }

        public void LoadConversations()
        {
            // A new list is made on each call, so calling again replaces earlier results rather
            // than adding duplicates.
            LoadedConversations = new List<CustomConversation>();
            // Creating the folder first keeps GetFiles from throwing on a first run; an empty
            // folder just yields an empty list.
            if (!Directory.Exists(ModDialoguesPath)) Directory.CreateDirectory(ModDialoguesPath);
            string[] files = Directory.GetFiles(ModDialoguesPath, "*.xml");
            foreach (string file in files)
            {
                // Each file is handled on its own, so one unreadable file leaves conversations
                // from the other files in place.
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(Conversations));
                    using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read))
                    {
                        Conversations conversations = (Conversations)serializer.Deserialize(stream);
                        LoadedConversations.AddRange(conversations.ConversationList);
                    }
                }
                catch (Exception e)
                {
                    // Shows the failing file path and the exception message in red.
                    InformationManager.DisplayMessage(new InformationMessage(new TextObject("{=DE_load_failed}加载对话XML {FILE} 出错: {ERROR}").SetTextVariable("FILE", file).SetTextVariable("ERROR", e.Message).ToString(), TaleWorlds.Library.Colors.Red));
                }
            }
        }
    }
}
