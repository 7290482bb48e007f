/*
 * Shows a localized text as a green in-game information message.
 */
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace DialogueEditor.Helpers
{
    public static class LogHelper
    {
        public static void StartMessage(TextObject message)
        {
            InformationManager.DisplayMessage(new InformationMessage(message.ToString(), Colors.Green));
        }
    }
}
