// Stand-in for the Android renderer and touch screen: the page on top as plain text (no layout, each
// visible element in order) and the user's touches, sent through Xamarin.Forms' own entry points.
// Everything here runs on the app's main thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Host;
using Xamarin.Forms;

namespace AndroidHost
{
    /// <summary>One piece of a line: its text and the element it shows.</summary>
    sealed record Token(string Text, object Target);

    /// <summary>The screen as it was drawn: its lines (each a list of tokens) and the list rows by number.</summary>
    sealed class Screen
    {
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        static readonly ConditionalWeakTable<WebView, string[]> webPages = new ConditionalWeakTable<WebView, string[]>();

        public readonly List<List<Token>> Lines = new List<List<Token>>();
        public readonly List<(ListView List, int Index, Cell Cell)> Rows = new List<(ListView, int, Cell)>();
        /// <summary>A spinner runs or a web page loads.</summary>
        public bool Busy;

        public string Text => string.Join(Environment.NewLine, Lines.Select(l => string.Join("  ", l.Select(t => t.Text))));

        public static Page TopPage(bool throughMenu = true)
        {
            var main = Application.Current?.MainPage;
            if (main == null)
                return null;
            var page = main.Navigation.ModalStack.LastOrDefault() ?? main;
            while (true)
            {
                switch (page)
                {
                    case FlyoutPage f:
                        page = f.IsPresented && throughMenu ? f.Flyout : f.Detail;
                        break;
                    case NavigationPage n:
                        page = n.CurrentPage;
                        break;
                    case CarouselPage c:
                        page = c.CurrentPage;
                        break;
                    case TabbedPage t:
                        page = t.CurrentPage;
                        break;
                    default:
                        return page;
                }
            }
        }

        /// <summary>The menu (flyout) page on the way to the page on top, if any.</summary>
        public static FlyoutPage Menu()
        {
            Page page = Application.Current?.MainPage;
            while (page != null && !(page is FlyoutPage))
                page = page is NavigationPage n ? n.CurrentPage : null;
            return (FlyoutPage)page;
        }

        public static Screen Draw()
        {
            var s = new Screen();
            var page = TopPage();
            if (page == null)
            {
                s.Line(new Token("(no page yet)", null));
                return s;
            }
            var menu = Menu();
            s.Line(new Token("== " + (string.IsNullOrEmpty(page.Title) ? "" : page.Title + " ") + "(" + page.GetType().Name + (menu != null && menu.IsPresented ? ", menu open" : "") + ") ==", page));
            // A page of any other type shows only its heading line here, while on a device it
            // draws its own content.
            if (page is ContentPage cp && cp.Content != null)
                s.Add(s.Draw(cp.Content));
            foreach (var a in Phone.Alerts)
                s.Line(new Token("(alert) " + a, a));
            return s;
        }

        void Line(params Token[] tokens) => Lines.Add(tokens.ToList());

        void Add(IEnumerable<List<Token>> lines) => Lines.AddRange(lines);

        static List<List<Token>> One(string text, object target) => new List<List<Token>> { new List<Token> { new Token(text, target) } };

        static readonly List<List<Token>> None = new List<List<Token>>();

        /// <summary>Lines side by side: on one line when each is at most one line.</summary>
        static List<List<Token>> Join(IEnumerable<List<List<Token>>> parts)
        {
            var list = parts.Where(p => p.Count > 0).ToList();
            if (list.Count > 1 && list.All(p => p.Count == 1))
                return new List<List<Token>> { list.SelectMany(p => p[0]).ToList() };
            return list.SelectMany(p => p).ToList();
        }

        /// <summary>An element's lines; what is drawn faint (opacity or text alpha under a half) is marked "(faded)".</summary>
        List<List<Token>> Draw(Element e)
        {
            if (e == null || e is VisualElement ve && !ve.IsVisible)
                return None;
            var lines = Shape(e);
            if (e is VisualElement v && v.Opacity < 0.5 || e is Label l && l.TextColor.A >= 0 && l.TextColor.A < 0.5)
                return lines.Select(line => line.Select(t => t with { Text = t.Text + " (faded)" }).ToList()).ToList();
            return lines;
        }

        List<List<Token>> Shape(Element e)
        {
            switch (e)
            {
                case Label l:
                    var text = (l.FormattedText?.ToString() ?? l.Text)?.Replace("\r\n", "\n");
                    // An icon font's glyph (private use area) is a picture, not text.
                    if (string.IsNullOrWhiteSpace(text) || text.All(c => c >= '\uE000' && c <= '\uF8FF'))
                        return None;
                    return One(text, l);
                case Button b:
                    return string.IsNullOrEmpty(b.Text) ? None : One("[" + b.Text + "]" + (b.IsEnabled ? "" : " (disabled)"), b);
                case Entry en:
                    return One("{" + en.Placeholder + ": " + (en.IsPassword ? new string('*', en.Text?.Length ?? 0) : en.Text) + "}", en);
                case Editor ed:
                    return One("{" + ed.Placeholder + ": " + ed.Text + "}", ed);
                case Switch sw:
                    return One(sw.IsToggled ? "(on)" : "(off)", sw);
                case ActivityIndicator ai:
                    Busy |= ai.IsRunning;
                    return ai.IsRunning ? One("(busy)", ai) : None;
                case Image im:
                    return im.Source == null ? None : One("<" + ImageName(im.Source) + ">", im);
                case WebView wv:
                    return Web(wv);
                case ListView lv:
                    return List(lv);
                case TableView tv:
                    return Table(tv);
                case ScrollView sv:
                    // All of the scroll view's content is drawn at once, while a device shows only
                    // the part scrolled into view.
                    return Draw(sv.Content);
                case ContentView cv:
                    return Draw(cv.Content);
                case Grid g:
                    return Children(g, g.Children.OrderBy(Grid.GetRow).ThenBy(Grid.GetColumn).GroupBy(Grid.GetRow).Select(r => Join(r.Select(Draw))));
                case StackLayout st when st.Orientation == StackOrientation.Horizontal:
                    return Children(st, new[] { Join(st.Children.Select(Draw)) });
                case Layout layout:
                    return Children(layout, layout.Children.OfType<Element>().Select(Draw));
                default:
                    return None;
            }
        }

        /// <summary>A layout's lines; a text-less button laid over the rest (a content button) makes it all one button.</summary>
        static List<List<Token>> Children(Layout layout, IEnumerable<List<List<Token>>> lines)
        {
            var all = lines.SelectMany(l => l).ToList();
            var overlay = layout.Children.OfType<Button>().FirstOrDefault(b => string.IsNullOrEmpty(b.Text) && b.IsVisible);
            if (overlay == null || all.Count == 0)
                return all;
            return One("[" + string.Join(" ", all.SelectMany(l => l).Select(t => t.Text)) + "]" + (overlay.IsEnabled ? "" : " (disabled)"), overlay);
        }

        static string ImageName(ImageSource source) => source switch
        {
            FileImageSource f => f.File,
            UriImageSource u => u.Uri?.ToString(),
            _ => "image",
        };

        List<List<Token>> Cell(Cell c) => c switch
        {
            SwitchCell sc => One(sc.Text + "  " + (sc.On ? "(on)" : "(off)"), sc),
            EntryCell ec => One(ec.Label + " {" + ec.Placeholder + ": " + ec.Text + "}", ec),
            TextCell tc => One(tc.Text + (string.IsNullOrEmpty(tc.Detail) ? "" : "  " + tc.Detail), tc),
            ViewCell vc => Draw(vc.View),
            _ => None,
        };

        List<List<Token>> List(ListView lv)
        {
            var lines = new List<List<Token>>();
            if (lv.Header is View header)
                lines.AddRange(Draw(header));
            var cells = lv.TemplatedItems;
            // Every templated row is drawn and numbered here, not only the rows that fit on a
            // device's screen, so no row needs scrolling to be reached.
            for (int i = 0; i < cells.Count; i++)
            {
                var rows = Cell(cells[i]);
                if (rows.Count == 0)
                    continue;
                Rows.Add((lv, i, cells[i]));
                rows[0].Insert(0, new Token(Rows.Count + ".", cells[i]));
                lines.AddRange(rows);
            }
            if (lv.Footer is View footer)
                lines.AddRange(Draw(footer));
            return lines;
        }

        List<List<Token>> Table(TableView tv)
        {
            var lines = new List<List<Token>>();
            if (!string.IsNullOrEmpty(tv.Root?.Title))
                lines.AddRange(One("== " + tv.Root.Title + " ==", tv));
            foreach (var section in tv.Root ?? Enumerable.Empty<TableSection>())
            {
                if (!string.IsNullOrEmpty(section.Title))
                    lines.AddRange(One("-- " + section.Title + " --", tv));
                foreach (var c in section)
                    lines.AddRange(Cell(c));
            }
            return lines;
        }

        /// <summary>A web view with its URL and the page's text. Like Android's web view, it loads its page
        /// (from this machine only: any other host fails at once) and then tells the app it navigated.</summary>
        List<List<Token>> Web(WebView wv)
        {
            var url = (wv.Source as UrlWebViewSource)?.Url;
            if (!webPages.TryGetValue(wv, out var page) || page[0] != url)
            {
                page = new[] { url, null };
                webPages.AddOrUpdate(wv, page);
                Load(wv, page);
            }
            Busy |= page[1] == null;
            var lines = One("<web " + url + ">" + (page[1] == null ? " (loading)" : ""), wv);
            if (!string.IsNullOrEmpty(page[1]))
                lines.AddRange(One(page[1], wv));
            return lines;
        }

        static async void Load(WebView wv, string[] page)
        {
            var result = WebNavigationResult.Failure;
            string text = "(page not loaded)";
            try
            {
                if (Uri.TryCreate(page[0], UriKind.Absolute, out var uri) && uri.IsLoopback)
                {
                    var html = await http.GetStringAsync(uri);
                    text = Regex.Replace(Regex.Replace(Regex.Replace(html, "<(script|style)[^>]*>.*?</\\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]+>", " "), "\\s+", " ").Trim();
                    text = System.Net.WebUtility.HtmlDecode(text);
                    result = WebNavigationResult.Success;
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
            }
            Phone.Post(() =>
            {
                page[1] = text;
                ((IWebViewController)wv).SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, wv.Source, page[0], result));
            });
        }

        // ---- Touches ----

        /// <summary>The first token whose text is TEXT (or, failing that, holds it) that reacts to a tap, tapped.</summary>
        public string Tap(string text)
        {
            var tokens = Lines.SelectMany(l => l).Where(t => t.Target is Element).ToList();
            var found = tokens.Where(t => Same(t.Text, text)).Concat(tokens.Where(t => t.Text.Contains(text, StringComparison.OrdinalIgnoreCase)))
                .Select(t => (Element)t.Target).ToList();
            if (found.Count == 0)
                return "nothing on the screen reads \"" + text + "\"";
            foreach (var e in found)
            {
                if (e is Button b)
                {
                    // A device gives no sign when a disabled button is tapped; here the command
                    // reports it, and no click is sent.
                    if (!b.IsEnabled)
                        return "the button is disabled";
                    b.SendClicked();
                    return null;
                }
                for (var x = e; x != null && !(x is Page); x = x.Parent)
                {
                    // Only the first tap recognizer is used, and it gets one tap whatever its
                    // NumberOfTapsRequired, so a recognizer that needs a double tap on a device
                    // fires here on one.
                    if (x is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer g)
                    {
                        g.SendTapped(v);
                        return null;
                    }
                    if (x is Cell c)
                    {
                        TapCell(c);
                        return null;
                    }
                }
            }
            return "\"" + text + "\" does not react to a tap";
        }

        static bool Same(string token, string text)
        {
            token = token.Trim();
            if (token.StartsWith("[") && token.EndsWith("]"))
                token = token[1..^1];
            return string.Equals(token.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        void TapCell(Cell c)
        {
            var row = Rows.FirstOrDefault(r => r.Cell == c);
            if (row.List != null)
                row.List.NotifyRowTapped(row.Index, c);
            else if (c.Parent is TableView tv)
                tv.Model.RowSelected(c);
        }

        public string Select(int n)
        {
            if (n < 1 || n > Rows.Count)
                return "no row " + n + " (" + Rows.Count + " rows)";
            var (list, index, cell) = Rows[n - 1];
            list.NotifyRowTapped(index, cell);
            return null;
        }

        /// <summary>Swipes left (to the next page) the first view on the screen that takes that swipe, such as a carousel.</summary>
        public string Swipe()
        {
            foreach (var t in Lines.SelectMany(l => l))
                for (var x = t.Target as Element; x != null && !(x is Page); x = x.Parent)
                    if (x is View v && v.GestureRecognizers.OfType<SwipeGestureRecognizer>().FirstOrDefault(g => g.Direction == SwipeDirection.Left) is SwipeGestureRecognizer g)
                    {
                        g.SendSwiped(v, SwipeDirection.Left);
                        return null;
                    }
            return "nothing on the screen takes a swipe";
        }

        /// <summary>Types into the entry whose placeholder (or label) starts the line; the rest is the text.</summary>
        public string Type(string line)
        {
            var entries = Lines.SelectMany(l => l).Select(t => t.Target).Distinct()
                .Select(t => t switch
                {
                    Entry en => (Name: en.Placeholder, Set: (Action<string>)(s => en.Text = s)),
                    Editor ed => (ed.Placeholder, s => ed.Text = s),
                    EntryCell ec => (string.IsNullOrEmpty(ec.Placeholder) ? ec.Label : ec.Placeholder, s => ec.Text = s),
                    _ => (null, null),
                })
                .Where(e => !string.IsNullOrEmpty(e.Name) && line.StartsWith(e.Name, StringComparison.OrdinalIgnoreCase)
                    && (line.Length == e.Name.Length || line[e.Name.Length] == ' '))
                .OrderByDescending(e => e.Name.Length).ToList();
            if (entries.Count == 0)
                return "no entry here is called like the start of \"" + line + "\"";
            var (name, set) = entries[0];
            set(line.Length > name.Length ? line[(name.Length + 1)..] : "");
            return null;
        }

        /// <summary>Flips the first switch on a line that holds TEXT.</summary>
        public string Toggle(string text)
        {
            foreach (var line in Lines)
            {
                if (!string.Join(" ", line.Select(t => t.Text)).Contains(text, StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (var t in line)
                {
                    if (t.Target is Switch sw)
                    {
                        sw.IsToggled = !sw.IsToggled;
                        return null;
                    }
                    if (t.Target is SwitchCell sc)
                    {
                        sc.On = !sc.On;
                        return null;
                    }
                }
            }
            return "no switch by \"" + text + "\"";
        }
    }
}
