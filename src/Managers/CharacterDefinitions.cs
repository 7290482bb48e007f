using TaleWorlds.Core;
using TaleWorlds.Library;

namespace DialogueEditor.Managers
{
    /// <summary>
    /// 角色定义常量类
    /// </summary>
    public static class CharacterDefinitions
    {
        /// <summary>
        /// 默认英雄技能列表
        /// </summary>
        public static readonly MBList<SkillObject> DefaultHeroSkills = new()
        {
            DefaultSkills.OneHanded,
            DefaultSkills.TwoHanded,
            DefaultSkills.Polearm,
            DefaultSkills.Bow,
            DefaultSkills.Crossbow,
            DefaultSkills.Throwing,
            DefaultSkills.Riding,
            DefaultSkills.Athletics,
            DefaultSkills.Crafting,
            DefaultSkills.Scouting,
            DefaultSkills.Tactics,
            DefaultSkills.Roguery,
            DefaultSkills.Charm,
            DefaultSkills.Leadership,
            DefaultSkills.Trade,
            DefaultSkills.Steward,
            DefaultSkills.Medicine,
            DefaultSkills.Engineering
        };
    }
}
