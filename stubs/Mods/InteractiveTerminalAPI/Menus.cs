// Stand-in for the InteractiveTerminalAPI mod: its menu manager and applications. A mod registers
// a terminal command with the application it opens; the application draws its cursor menu on the
// terminal screen and the player moves the cursor, turns pages, changes counters and submits.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace InteractiveTerminalAPI.UI
{
    public class CursorElement
    {
        public string Name;
        public Action Action;
        public int Counter;
    }

    public class CursorMenu
    {
        public string Title;
        public CursorElement[] elements;
        public int cursorIndex;
        public CursorElement Selected => elements.Length == 0 ? null : elements[cursorIndex];
    }

    /// <summary>The open menu: one per terminal, on its own object, closed by destroying that object.</summary>
    public class InteractiveTerminalManager : MonoBehaviour
    {
        class Command { public TerminalKeyword Keyword; public Func<InteractiveTerminalApplication> Create; }
        static readonly Dictionary<string, Command> Commands = new Dictionary<string, Command>();
        static Terminal _terminal;

        public static InteractiveTerminalManager Instance;
        InteractiveTerminalApplication mainApplication;
        Terminal terminal;

        /// <summary>Typing <paramref name="word"/> on the terminal opens a new application from <paramref name="create"/>.</summary>
        public static void RegisterCommand(string word, Func<InteractiveTerminalApplication> create)
        {
            if (!Commands.TryGetValue(word, out var c))
            {
                var k = ScriptableObject.CreateInstance<TerminalKeyword>();
                k.word = word;
                k.specialKeywordResult = ScriptableObject.CreateInstance<TerminalNode>();
                Commands[word] = c = new Command { Keyword = k };
            }
            c.Create = create;
            if (_terminal != null) Attach(_terminal);
        }

        /// <summary>Adds the registered commands to the terminal's keywords.</summary>
        internal static void Attach(Terminal t)
        {
            _terminal = t;
            if (t == null) return;
            var all = t.terminalNodes.allKeywords;
            t.terminalNodes.allKeywords = all.Concat(Commands.Values.Select(c => c.Keyword).Except(all)).ToArray();
        }

        /// <summary>Opens the menu of the command whose node the terminal just loaded.</summary>
        internal static void Watch()
        {
            if (Instance != null || _terminal == null || !_terminal.terminalInUse) return;
            var c = Commands.Values.FirstOrDefault(x => x.Keyword.specialKeywordResult == _terminal.currentNode);
            if (c == null) return;
            Instance = new GameObject("InteractiveTerminalManager").AddComponent<InteractiveTerminalManager>();
            Instance.terminal = _terminal;
            Instance.mainApplication = c.Create();
            Instance.mainApplication.Open(_terminal);
        }

        void Update()
        {
            if (!terminal.terminalInUse) Destroy(gameObject);
        }

        /// <summary>Back to the terminal's prompt, where the command can be typed again.</summary>
        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (terminal != null) terminal.LoadNewNode(ScriptableObject.CreateInstance<TerminalNode>());
        }
    }

    /// <summary>A cursor menu; submitting runs the selected element's action.</summary>
    public class InteractiveTerminalApplication
    {
        protected Terminal terminal;
        protected CursorMenu currentScreen;
        readonly Stack<CursorMenu> history = new Stack<CursorMenu>();

        public InteractiveTerminalApplication(string title, params CursorElement[] elements)
        {
            currentScreen = new CursorMenu { Title = title, elements = elements };
        }

        internal void Open(Terminal t) { terminal = t; Draw(); }

        public void MoveCursorUp() => Move(-1);
        public void MoveCursorDown() => Move(1);

        void Move(int step)
        {
            int n = currentScreen.elements.Length;
            if (n > 0) currentScreen.cursorIndex = (currentScreen.cursorIndex + step + n) % n;
            Draw();
        }

        public void Submit()
        {
            currentScreen.Selected?.Action?.Invoke();
            Draw();
        }

        /// <summary>Shows another screen; PreviousScreen comes back.</summary>
        public void SwitchScreen(CursorMenu screen)
        {
            history.Push(currentScreen);
            currentScreen = screen;
            Draw();
        }

        protected Action PreviousScreen() => () =>
        {
            if (history.Count == 0) return;
            currentScreen = history.Pop();
            Draw();
        };

        protected void ScreenExit() => UnityEngine.Object.Destroy(InteractiveTerminalManager.Instance.gameObject);

        protected virtual string Header => currentScreen.Title;
        protected virtual string Line(CursorElement e) => e.Name;

        protected void Draw()
        {
            var s = new StringBuilder("\n" + Header + "\n\n");
            foreach (var e in currentScreen.elements)
                s.Append(e == currentScreen.Selected ? "> " : "  ").Append(Line(e)).Append('\n');
            terminal.screenText.text = s.ToString();
            terminal.textAdded = 0;
        }
    }

    /// <summary>The elements split into pages of <c>perPage</c>.</summary>
    public class PageApplication : InteractiveTerminalApplication
    {
        readonly CursorMenu[] pages;
        int page;

        public PageApplication(string title, int perPage, params CursorElement[] elements) : base(title)
        {
            int count = Math.Max(1, (elements.Length + perPage - 1) / perPage);
            pages = Enumerable.Range(0, count).Select(i => new CursorMenu
            { Title = title, elements = elements.Skip(i * perPage).Take(perPage).ToArray() }).ToArray();
            currentScreen = pages[0];
        }

        public void ChangeScreenForward() => Turn(1);
        public void ChangeScreenBackward() => Turn(-1);

        void Turn(int step)
        {
            page = Mathf.Clamp(page + step, 0, pages.Length - 1);
            currentScreen = pages[page];
            Draw();
        }

        protected override string Header => currentScreen == pages[page] ? $"{base.Header}  (page {page + 1}/{pages.Length})" : base.Header;
    }

    /// <summary>Pages whose elements each hold a count the player sets.</summary>
    public class InteractiveCounterApplication : PageApplication
    {
        public InteractiveCounterApplication(string title, int perPage, params CursorElement[] elements) : base(title, perPage, elements) { }

        void IncrementSelectedCounter() => Count(1);
        void DecrementSelectedCounter() => Count(-1);

        void Count(int step)
        {
            var e = currentScreen.Selected;
            if (e != null) e.Counter = Math.Max(0, e.Counter + step);
            Draw();
        }

        protected override string Line(CursorElement e) => $"{e.Name}  [{e.Counter}]";
    }
}
