/*
 * Wraps a campaign game starter to build game menus. Menus get no init callback, and each option's
 * condition only writes the requested leave type into the callback args and returns true, so the
 * option always shows. Continue and resume options switch to a target menu, and basic options run
 * the caller's action.
 */
using System;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.Localization;

namespace DialogueEditor.Helpers
{
    public class DialogueMenuHelper
    {
        private readonly CampaignGameStarter _starter;

        public DialogueMenuHelper(CampaignGameStarter starter)
        {
            _starter = starter;
        }

        // 添加菜单
        public void Add(string menuId, string text)
        {
            _starter.AddGameMenu(menuId, text, null);
        }

        // 在父菜单中添加打开目标菜单的选项
        public void AddContinueOption(string parentMenuId, string optionId, string text, string targetMenuId, GameMenuOption.LeaveType leaveType, int index = -1)
        {
            _starter.AddGameMenuOption(parentMenuId, optionId, text, args => SetLeaveType(args, leaveType), args => GameMenu.SwitchToMenu(targetMenuId), false, index);
        }

        // 添加执行指定动作的选项
        public void AddBasicOption(string menuId, string optionId, string text, GameMenuOption.LeaveType leaveType, Action<MenuCallbackArgs> action)
        {
            _starter.AddGameMenuOption(menuId, optionId, text, args => SetLeaveType(args, leaveType), args => action(args));
        }

        // 添加返回目标菜单的选项
        public void AddResumeOption(string menuId, string targetMenuId)
        {
            // The option id is the menu id plus "_back" and it is added with isLeave set to true,
            // so it serves as the menu's leave option.
            _starter.AddGameMenuOption(menuId, menuId + "_back", new TextObject("{=DE_back}返回").ToString(), args => SetLeaveType(args, GameMenuOption.LeaveType.Leave), args => GameMenu.SwitchToMenu(targetMenuId), true);
        }

        private static bool SetLeaveType(MenuCallbackArgs args, GameMenuOption.LeaveType leaveType)
        {
            args.optionLeaveType = leaveType;
            return true;
        }
    }
}
