/*
 * Registers the dialogue editor's campaign behavior when a campaign game starts, and posts a load
 * message before the first module screen appears if the editor check passes.
 */
using DialogueEditor.Behaviors;
using DialogueEditor.Managers;
using DialogueEditor.Helpers;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Localization;


namespace DialogueEditor
{
    public class SubModule : MBSubModuleBase
    {
        protected override void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
            base.OnGameStart(game, gameStarterObject);
            // Other game types get no behavior.
            if (game.GameType is not Campaign) return;

            // The as-cast gives null for any other starter type, which AddBehaviors skips.
            AddBehaviors(gameStarterObject as CampaignGameStarter);
        }

        private void AddBehaviors(CampaignGameStarter? gameStarterObject)
        {
            if (gameStarterObject != null)
            {
                gameStarterObject.AddBehavior(new DialogueEditorBehavior());
            }
        }

        protected override void OnBeforeInitialModuleScreenSetAsRoot()
        {
            if (ModHelper.IsDialogueEditor())
                LogHelper.StartMessage(new TextObject("对话编辑器已加载！ 作者：示例作者！ QQ群：123456789"));
        }
    }
}
