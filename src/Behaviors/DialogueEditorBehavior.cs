/*
 * Campaign behavior that keeps no save data and does all its work once per session launch, handing
 * the loader's results to the conversation registrar.
 */
using DialogueEditor.Editors;
using DialogueEditor.Managers;
using DialogueEditor.Registers;
using TaleWorlds.CampaignSystem;

namespace DialogueEditor.Behaviors
{
    public class DialogueEditorBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents()
        {
            // A non-serialized listener is not written to saves, so the subscription lasts only
            // for this running session.
            CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, OnSessionLaunched);
        }

        public override void SyncData(IDataStore dataStore)
        {
        }

        // 战役会话启动：添加编辑器菜单，加载并注册已保存的对话
        private void OnSessionLaunched(CampaignGameStarter starter)
        {
            new DialogueMenuManager().AddDialogueEditorMenus(starter);

            var loader = new ConversationLoader();
            // This must run first, because the registrar is given LoadedConversations read from
            // this same loader.
            loader.LoadConversations();
            new ConversationRegistrar().RegisterConversations(starter, loader.LoadedConversations);
        }
    }
}
