/*
 * Starts a session and checks the module's load message, that the game opens on the town menu, and
 * that picking the editor option switches to the editor menu with its five options in order.
 */
using System.Linq;
using TaleWorlds.CampaignSystem;
using Xunit;

namespace DialogueEditor.Tests
{
    public class StartTests
    {
        [Fact]
        public void ModuleStartsOnTheGameAndAddsTheEditorToTheTownMenu()
        {
            using var game = new GameSession();

            Assert.Contains("对话编辑器已加载！ 作者：示例作者！ QQ群：123456789", game.Messages);
            Assert.Equal("town", Campaign.Current.CurrentMenu.StringId);
            game.Pick("打开对话编辑器");

            Assert.Equal("dialogue_editor_menu", Campaign.Current.CurrentMenu.StringId);
            Assert.Equal(new[] { "创建新对话", "编辑已有对话", "删除对话", "导出为 Mod", "返回" },
                Campaign.Current.CurrentMenu.Options.Select(o => o.Text));
        }
    }
}
