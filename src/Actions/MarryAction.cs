/*
 * Marries the player's main hero to a given hero through the game's marriage action.
 */
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;

namespace DialogueEditor.Actions
{
    public static class MarryAction
    {
        // 玩家角色与指定英雄结婚
        public static void PlayerMarry(Hero hero)
        {
            MarriageAction.Apply(Hero.MainHero, hero);
        }
    }
}
