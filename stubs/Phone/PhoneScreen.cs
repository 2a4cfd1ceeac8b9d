// Stand-in for the phone's display: the tab bar and the top page as numbered text lines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AiForms.Renderers;

using Rg.Plugins.Popup.Services;
using XF.Material.Forms.UI.Dialogs;

using Xamarin.Forms;

using ixlaZo.Controls;

namespace Phone
{
    public sealed partial class PhoneHost
    {
        /// <summary>One numbered line of the screen.</summary>
        sealed class Shown
        {
            public BindableObject View;
            public string Kind;
            public string Text;
            public Action Tap;
        }

        // Font Awesome glyphs the app shows, by name.
        static readonly Dictionary<char, string> Icons = new Dictionary<char, string>
        {
            ['\uF04B'] = "play",
            ['\uF04D'] = "stop",
            ['\uF240'] = "battery full",
            ['\uF241'] = "battery 3/4",
            ['\uF242'] = "battery 1/2",
            ['\uF243'] = "battery 1/4",
            ['\uF244'] = "battery empty",
        };

        List<Shown> views = new List<Shown>();
        object[] printedState = new object[0];
        DatePicker dateDialog;

        /// <summary>What makes the screen worth printing again: the top page and the stacks.</summary>
        object[] State() => MaterialDialog.OpenDialogs.Cast<object>()
            .Concat(PopupNavigation.Instance.PopupStack)
            .Concat(App.MainPage?.Navigation.ModalStack ?? new Page[0])
            .Append(Leaf(App.MainPage))
            .Append((App.MainPage as TabbedPage)?.CurrentPage)
            .Append(dateDialog)
            .ToArray();

        static Page Leaf(Page page)
        {
            while ((page as IPageContainer<Page>)?.CurrentPage is Page inner)
                page = inner;
            return page;
        }

        string Render()
        {
            printedState = State();
            views = new List<Shown>();
            var screen = new StringBuilder();
            if (ServiceRunning)
                screen.AppendLine($"[{ServiceLine}]");
            if (App.MainPage is TabbedPage tabs)
                screen.AppendLine("tabs: " + string.Join("  ", tabs.Children.Select((tab, i) => tab == tabs.CurrentPage ? $"[{i} {tab.Title}]" : $"{i} {tab.Title}")));

            Page top;
            string layer;
            var dialogs = MaterialDialog.OpenDialogs;
            var popups = PopupNavigation.Instance.PopupStack;
            var modals = App.MainPage?.Navigation.ModalStack ?? new Page[0];
            if (dialogs.Count > 0)
                (top, layer) = (dialogs[dialogs.Count - 1], "dialog");
            else if (popups.Count > 0)
                (top, layer) = (popups[popups.Count - 1], "popup");
            else if (modals.Count > 0)
                (top, layer) = (Leaf(modals[modals.Count - 1]), "modal page");
            else
                (top, layer) = (Leaf(App.MainPage), "page");

            if (dateDialog != null)
            {
                screen.AppendLine("== choose a date ==");
                Add(dateDialog, "date", dateDialog.Date.ToString("yyyy-MM-dd"), null);
            }
            else if (top != null)
            {
                var title = string.IsNullOrEmpty(top.Title) ? (NavigationPage.GetTitleView(top) as Label)?.Text : top.Title;
                screen.AppendLine(string.IsNullOrEmpty(title) ? $"== {layer} {top.GetType().Name} ==" : $"== {title} == ({layer} {top.GetType().Name})");
                Walk(top);
            }
            for (var i = 0; i < views.Count; i++)
            {
                var shown = views[i];
                var marks = (shown.View as VisualElement)?.IsEnabled == false ? " (disabled)" : shown.Tap != null && !(shown.View is Button) ? " [tap]" : "";
                screen.AppendLine($"{i + 1,3} {shown.Kind}: {shown.Text.Replace("\n", "\n      ")}{marks}");
            }
            return screen.ToString().TrimEnd();
        }

        void Add(BindableObject view, string kind, string text, Action tap) =>
            views.Add(new Shown { View = view, Kind = kind, Text = Readable(text), Tap = tap });

        void Walk(Element element)
        {
            if (element is DatePicker watched)
            {
                // A hidden date picker opens the phone's date dialog when focused.
                watched.FocusChangeRequested -= OnDateFocus;
                watched.FocusChangeRequested += OnDateFocus;
            }
            if (element is VisualElement visual && Hidden(visual))
                return;
            var tap = element is View view ? TapOf(view) : null;
            switch (element)
            {
                case Label label:
                    var text = LabelText(label);
                    if (!string.IsNullOrEmpty(text) || tap != null)
                        Add(label, "label", text, tap);
                    foreach (var span in label.FormattedText?.Spans ?? Enumerable.Empty<Span>())
                    {
                        var spanTaps = span.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                        if (spanTaps.Count > 0)
                            Add(label, "link", span.Text, () => spanTaps.ForEach(t => t.SendTapped(label)));
                    }
                    return;
                case Button button:
                    Add(button, "button", button.Text + Named(button), () => ((IButtonController)button).SendClicked());
                    return;
                case Entry entry:
                    var typed = entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text;
                    Add(entry, "entry", $"\"{typed}\" ({entry.Placeholder})", tap);
                    return;
                case Picker picker:
                    var items = picker.Items.Select((item, i) => $"\n  {i}{(i == picker.SelectedIndex ? "*" : " ")} {item}");
                    Add(picker, "picker", (picker.Title ?? AutomationProperties.GetName(picker)) + string.Concat(items), tap);
                    return;
                case DatePicker date:
                    Add(date, "date", date.Date.ToString("yyyy-MM-dd"), tap);
                    return;
                case siSnackBar bar:
                    Add(bar, "snackbar", bar.Message, tap);
                    return;
                case ListView list:
                    var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                    for (var i = 0; i < cells.Count; i++)
                    {
                        var (index, cell) = (i, cells[i]);
                        Add(list, "item", CellText(cell), () => list.NotifyRowTapped(index, cell));
                    }
                    if (cells.Count == 0)
                        Add(list, "list", "(empty)", null);
                    return;
                case SettingsView settings:
                    WalkSettings(settings);
                    return;
            }
            if (tap != null)
            {
                Add(element, "tappable", string.Join(" | ", Texts(element)), tap);
                return;
            }
            foreach (var child in ((IElementController)element).LogicalChildren)
                Walk(child);
        }

        void WalkSettings(SettingsView settings)
        {
            foreach (var section in settings.Sections)
            {
                Add(section, "section", section.Title, null);
                foreach (var cell in section.Cells)
                {
                    var command = (cell as CommandCell)?.Command;
                    var text = cell is LabelCell label ? $"{cell.Title?.TrimEnd()}: {label.ValueText}" : cell.Title;
                    Add(cell, "cell", text, command == null ? null : () =>
                    {
                        if (cell.IsEnabled && command.CanExecute(null))
                            command.Execute(null);
                    });
                }
            }
        }

        // Not visible, or only in grid rows of height 0.
        static bool Hidden(VisualElement visual) => !visual.IsVisible
            || visual.Parent is Grid grid && Enumerable.Range(Grid.GetRow(visual), Grid.GetRowSpan(visual))
                .All(row => row < grid.RowDefinitions.Count && grid.RowDefinitions[row].Height.IsAbsolute && grid.RowDefinitions[row].Height.Value == 0);

        // Tap gesture recognizers (AddCommand adds one too).
        static Action TapOf(View view)
        {
            var taps = view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
            return taps.Count == 0 ? null : () => taps.ForEach(t => t.SendTapped(view));
        }

        static string CellText(Cell cell) => cell is TextCell text ? $"{text.Text} | {text.Detail}"
            : cell is ViewCell viewCell ? string.Join(" | ", Texts(viewCell.View))
            : cell.ToString();

        // The visible texts inside element.
        static IEnumerable<string> Texts(Element element)
        {
            if (element is VisualElement visual && Hidden(visual))
                yield break;
            if (element is Label label && !string.IsNullOrEmpty(LabelText(label)))
                yield return LabelText(label);
            else if (element is Button button)
                yield return button.Text;
            foreach (var child in ((IElementController)element).LogicalChildren)
                foreach (var text in Texts(child))
                    yield return text;
        }

        static string LabelText(Label label) => label.FormattedText?.ToString() ?? label.Text;

        static string Named(VisualElement view) =>
            string.IsNullOrEmpty(AutomationProperties.GetName(view)) ? "" : $" ({AutomationProperties.GetName(view)})";

        static string Readable(string text) => string.Concat((text ?? "").Select(c =>
            c < '\uE000' || c > '\uF8FF' ? c.ToString() : Icons.TryGetValue(c, out var name) ? $"[{name}]" : $"[icon {(int)c:x4}]"));

        void OnDateFocus(object sender, VisualElement.FocusRequestArgs request)
        {
            var picker = (DatePicker)sender;
            request.Result = true;
            ((IElementController)picker).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, request.Focus);
            dateDialog = request.Focus ? picker : null;
        }
    }
}
