// 骑马与砍杀2：霸主（Mount & Blade II: Bannerlord）的替身：TaleWorlds.Library、Localization、ObjectSystem、ModuleManager、MountAndBlade 中 mod 调用的部分。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace TaleWorlds.Library
{
    public static class BasePath
    {
        // 游戏目录，由启动器或测试设置
        public static string Name { get; set; } = ".";
    }

    /// <summary>
    /// Inheriting List&lt;T&gt; leaves this list writable, while the game's MBReadOnlyList offers
    /// no way to add or remove items.
    /// </summary>
    public class MBReadOnlyList<T> : List<T>
    {
        public MBReadOnlyList() { }
        public MBReadOnlyList(IEnumerable<T> items) : base(items) { }
    }

    public class MBList<T> : MBReadOnlyList<T>
    {
    }

    /// <summary>
    /// Has no alpha channel, unlike the game's Color.
    /// </summary>
    public readonly record struct Color(float Red, float Green, float Blue);

    public static class Colors
    {
        public static readonly Color Red = new(1f, 0f, 0f);
        public static readonly Color Green = new(0f, 1f, 0f);
        public static readonly Color Yellow = new(1f, 1f, 0f);
        public static readonly Color White = new(1f, 1f, 1f);
    }

    public readonly record struct Vec2(float x, float y)
    {
        public float Distance(Vec2 other) => MathF.Sqrt((x - other.x) * (x - other.x) + (y - other.y) * (y - other.y));
        public override string ToString() => $"({x}, {y})";
    }

    public class InformationMessage
    {
        public InformationMessage(string information, Color color)
        {
            Information = information;
            Color = color;
        }

        public string Information { get; }
        public Color Color { get; }
    }

    public class TextInquiryData
    {
        public TextInquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown,
            string affirmativeText, string negativeText, Action<string> affirmativeAction, Action negativeAction,
            bool shouldInputBeObfuscated = false, Func<string, Tuple<bool, string>> textCondition = null,
            string soundEventPath = "", string defaultInputText = "")
        {
            TitleText = titleText;
            Text = text;
            AffirmativeAction = affirmativeAction;
            NegativeAction = negativeAction;
            DefaultInputText = defaultInputText;
        }

        public string TitleText { get; }
        public string Text { get; }
        public string DefaultInputText { get; }
        public Action<string> AffirmativeAction { get; }
        public Action NegativeAction { get; }
    }

    public class InquiryData
    {
        public InquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown,
            string affirmativeText, string negativeText, Action affirmativeAction, Action negativeAction)
        {
            TitleText = titleText;
            Text = text;
            AffirmativeText = affirmativeText;
            NegativeText = negativeText;
            AffirmativeAction = affirmativeAction;
            NegativeAction = negativeAction;
        }

        public string TitleText { get; }
        public string Text { get; }
        public string AffirmativeText { get; }
        public string NegativeText { get; }
        public Action AffirmativeAction { get; }
        public Action NegativeAction { get; }
    }

    public static class InformationManager
    {
        // 替身自身的状态：已显示的消息，与当前弹窗（同一时间只有一个，新弹窗替换旧弹窗）
        public static List<InformationMessage> Messages { get; } = new();
        public static object ActiveInquiry { get; private set; }

        public static void DisplayMessage(InformationMessage message) => Messages.Add(message);

        public static void ShowTextInquiry(TextInquiryData data, bool pauseGameActiveState = false, bool prioritize = false) => ActiveInquiry = data;

        public static void ShowInquiry(InquiryData data, bool pauseGameActiveState = false, bool prioritize = false) => ActiveInquiry = data;

        internal static void ShowMultiSelection(MultiSelectionInquiryData data) => ActiveInquiry = data;

        public static void Reset()
        {
            Messages.Clear();
            ActiveInquiry = null;
        }

        // 回答当前弹窗：先关闭，再执行其确认或取消动作（动作中弹出的新弹窗成为当前弹窗）
        public static void AnswerText(string text) => Close<TextInquiryData>().AffirmativeAction?.Invoke(text);

        public static void Answer(bool affirmative)
        {
            var data = Close<InquiryData>();
            (affirmative ? data.AffirmativeAction : data.NegativeAction)?.Invoke();
        }

        public static void AnswerSelection(List<InquiryElement> selected)
        {
            var data = (MultiSelectionInquiryData)ActiveInquiry;
            if (selected.Count < data.MinSelectableOptionCount || selected.Count > data.MaxSelectableOptionCount)
                throw new InvalidOperationException($"须选择 {data.MinSelectableOptionCount} 到 {data.MaxSelectableOptionCount} 项");
            Close<MultiSelectionInquiryData>().AffirmativeAction?.Invoke(selected);
        }

        public static void CancelInquiry()
        {
            var data = ActiveInquiry;
            ActiveInquiry = null;
            switch (data)
            {
                case TextInquiryData text: text.NegativeAction?.Invoke(); break;
                case InquiryData inquiry: inquiry.NegativeAction?.Invoke(); break;
                case MultiSelectionInquiryData multi: multi.NegativeAction?.Invoke(new List<InquiryElement>()); break;
            }
        }

        private static T Close<T>() where T : class
        {
            var data = ActiveInquiry as T ?? throw new InvalidOperationException("当前没有这种弹窗");
            ActiveInquiry = null;
            return data;
        }
    }
}

namespace TaleWorlds.Localization
{
    public class TextObject
    {
        private static readonly Regex IdPrefix = new(@"^\{=[^}]*\}");
        private static readonly Regex Variable = new(@"\{([A-Za-z_][A-Za-z0-9_.]*)\}");
        private readonly string _text;
        private readonly Dictionary<string, object> _variables = new();

        public TextObject(string text = "")
        {
            // The {=id} prefix is stripped and the text is used as written, with no lookup of a
            // translation by that id as the game does.
            _text = IdPrefix.Replace(text ?? "", "");
        }

        public TextObject SetTextVariable(string tag, string value) { _variables[tag] = value; return this; }
        public TextObject SetTextVariable(string tag, TextObject value) { _variables[tag] = value; return this; }
        public TextObject SetTextVariable(string tag, int value) { _variables[tag] = value; return this; }
        public TextObject SetTextVariable(string tag, float value) { _variables[tag] = value; return this; }

        // 未设置的变量显示为空
        public override string ToString() =>
            Variable.Replace(_text, m => _variables.TryGetValue(m.Groups[1].Value, out var v) ? v?.ToString() ?? "" : "");
    }
}

namespace TaleWorlds.ObjectSystem
{
    public abstract class MBObjectBase
    {
        public string StringId { get; set; }
    }

    public class MBObjectManager
    {
        private readonly List<MBObjectBase> _objects = new();

        public T Register<T>(T obj) where T : MBObjectBase
        {
            _objects.Add(obj);
            return obj;
        }

        public T GetObject<T>(string objectName) where T : MBObjectBase =>
            _objects.OfType<T>().FirstOrDefault(o => o.StringId == objectName);

        public MBReadOnlyList<T> GetObjectTypeList<T>() where T : MBObjectBase => new(_objects.OfType<T>());

        public void Unregister(MBObjectBase obj) => _objects.Remove(obj);
    }
}

namespace TaleWorlds.ModuleManager
{
    public static class ModuleHelper
    {
        public static string GetModuleFullPath(string moduleId) =>
            Path.Combine(BasePath.Name, "Modules", moduleId) + Path.DirectorySeparatorChar;
    }
}

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnBeforeInitialModuleScreenSetAsRoot() { }

        protected internal virtual void OnGameStart(Game game, IGameStarter gameStarterObject) { }
    }
}
