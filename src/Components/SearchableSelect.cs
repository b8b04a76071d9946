/*
 * Renders a drop-down picker over a list of id/name pairs, with a search box that narrows the list
 * and with keyboard and mouse navigation. The parent supplies Items and binds SelectedId through
 * SelectedIdChanged. Clicking the trigger opens or closes the panel, and picking an item writes
 * the id back and closes it. Open state, search text and the highlighted row live in private
 * fields that the event handlers change, and each change re-renders the tree built by hand in
 * BuildRenderTree. OnKeyDown rebuilds the same filtered list as the render, so its row index
 * points at the row the user sees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DalmeRex.Services;

namespace DalmeRex.Components
{
    public class SearchableSelect : ComponentBase
    {
        [Inject] private SecurityService SecurityService { get; set; } = null!;

        [Parameter] public List<(int ID, string Name)> Items { get; set; } = new List<(int ID, string Name)>();
        /// <summary>
        /// Ids above zero count as a selection; zero or below shows Placeholder.
        /// </summary>
        [Parameter] public int SelectedId { get; set; }
        [Parameter] public EventCallback<int> SelectedIdChanged { get; set; }
        [Parameter] public string Placeholder { get; set; } = "اختر...";
        [Parameter] public string SearchPlaceholder { get; set; } = "ابحث بالاسم...";

        private bool _isOpen = false;
        private string _search = "";
        /// <summary>
        /// Indexes the currently filtered list, not Items. It is reset to 0 on open and when the
        /// search is cleared.
        /// </summary>
        private int _activeIndex = 0;
        /// <summary>
        /// Set by the element reference capture on the search input, which exists only while the
        /// panel is open.
        /// </summary>
        private ElementReference _searchRef;

        /// <summary>
        /// Emitted as raw markup at the end of every render, after the wrapper div.
        /// </summary>
        private const string Styles = @"<style>
    .ss-wrapper { position:relative; width:100%; direction:rtl; }
    .ss-trigger { width:100%; padding:12px 16px; border-radius:12px; border:2px solid #f1f5f9; font-weight:700; background:#fafafa; transition:0.25s; color:var(--primary,#0a5f5f); display:flex; align-items:center; justify-content:space-between; cursor:pointer; font-family:inherit; font-size:0.9rem; gap:10px; box-sizing:border-box; min-height:48px; user-select:none; }
    .ss-trigger:hover { border-color:var(--primary,#0a5f5f); background:white; }
    .ss-trigger-open { border-color:var(--primary,#0a5f5f); background:white; box-shadow:0 0 0 4px rgba(0,128,128,0.07); border-radius:12px 12px 0 0; }
    .ss-placeholder { color:#94a3b8; font-weight:600; }
    .ss-value { color:var(--primary,#0a5f5f); font-weight:800; }
    .ss-arrow { color:#94a3b8; font-size:1rem; transition:transform 0.2s; flex-shrink:0; }
    .ss-arrow-open { transform:rotate(180deg); color:var(--primary,#0a5f5f); }
    .ss-overlay { position:fixed; inset:0; z-index:9980; background:transparent; }
    .ss-dropdown { position:absolute; top:100%; right:0; left:0; z-index:9981; background:white; border:2px solid var(--primary,#0a5f5f); border-top:none; border-radius:0 0 14px 14px; box-shadow:0 12px 30px rgba(0,0,0,0.12); overflow:hidden; animation:ssSlideDown 0.18s ease; }
    @keyframes ssSlideDown { from{opacity:0;transform:translateY(-8px)} to{opacity:1;transform:translateY(0)} }
    .ss-search-wrap { display:flex; align-items:center; gap:8px; padding:10px 14px; border-bottom:1px solid #f1f5f9; background:#f8fafc; }
    .ss-search-icon { font-size:0.9rem; opacity:0.6; flex-shrink:0; }
    .ss-search-input { flex:1; border:none; outline:none; background:transparent; font-family:inherit; font-size:0.88rem; font-weight:700; color:#1e293b; direction:rtl; min-width:0; }
    .ss-search-input::placeholder { color:#94a3b8; font-weight:500; }
    .ss-clear-btn { border:none; background:#f1f5f9; border-radius:50%; width:20px; height:20px; font-size:0.65rem; cursor:pointer; color:#64748b; display:flex; align-items:center; justify-content:center; flex-shrink:0; padding:0; }
    .ss-list { max-height:220px; overflow-y:auto; scrollbar-width:thin; }
    .ss-item { padding:10px 16px; cursor:pointer; font-size:0.88rem; font-weight:700; color:#334155; transition:background 0.15s; display:flex; align-items:center; justify-content:space-between; direction:rtl; }
    .ss-item:hover,.ss-item-active { background:#f0fdf4; color:var(--primary,#0a5f5f); }
    .ss-item-selected { background:#ecfdf5; color:var(--primary,#0a5f5f); font-weight:900; }
    .ss-item-selected.ss-item-active { background:#d1fae5; }
    .ss-checkmark { color:#10b981; font-size:0.85rem; margin-right:auto; margin-left:4px; }
    .ss-empty { padding:18px; text-align:center; color:#94a3b8; font-size:0.85rem; font-weight:600; }
    mark.ss-highlight { background:#fef08a; border-radius:3px; padding:0 2px; font-style:normal; }
</style>";

        /// <summary>
        /// Sequence numbers are fixed per source position. Loop rows reuse 40 to 46 for every item,
        /// so the renderer matches rows by position when the filtered list changes.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "ss-wrapper");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", _isOpen ? "ss-trigger ss-trigger-open" : "ss-trigger");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleOpen));
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", SelectedId > 0 ? "ss-value" : "ss-placeholder");
            // FirstOrDefault on a value tuple returns (0, null) when no item has the id, so the
            // null Name falls back to Placeholder instead of rendering blank.
            if (SelectedId > 0)
                builder.AddContent(7, Items.FirstOrDefault(i => i.ID == SelectedId).Name ?? Placeholder);
            else
                builder.AddContent(8, Placeholder);
            builder.CloseElement();
            builder.AddMarkupContent(9, "\n        ");
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "ss-arrow " + (_isOpen ? "ss-arrow-open" : ""));
            builder.AddMarkupContent(12, "&#9660;");
            builder.CloseElement();
            builder.CloseElement();

            // The panel is built only while open, so the search input and _searchRef exist only
            // then.
            if (_isOpen)
            {
                // A full-screen transparent layer one z-index below the dropdown. A click anywhere
                // outside the panel lands on it and closes the picker.
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "ss-overlay");
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
                builder.CloseElement();
                builder.AddMarkupContent(16, "\n        ");

                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "ss-dropdown");

                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "ss-search-wrap");
                builder.AddMarkupContent(21, "<span class=\"ss-search-icon\">&#128269;</span>\n                ");
                builder.OpenElement(22, "input");
                builder.AddAttribute(23, "class", "ss-search-input");
                builder.AddAttribute(24, "type", "text");
                builder.AddAttribute(25, "placeholder", SearchPlaceholder);
                builder.AddAttribute(26, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
                builder.AddAttribute(27, "autocomplete", "off");
                // The value attribute and the binder on oninput form a two-way binding. Each
                // keystroke stores the text in _search and triggers a re-render, and
                // SetUpdatesAttributeName tells the renderer that this event updates the value
                // attribute.
                builder.AddAttribute(28, "value", BindConverter.FormatValue(_search));
                builder.AddAttribute(29, "oninput", EventCallback.Factory.CreateBinder(this, value => _search = value, _search));
                builder.SetUpdatesAttributeName("value");
                builder.AddElementReferenceCapture(30, value => _searchRef = value);
                builder.CloseElement();
                if (!string.IsNullOrEmpty(_search))
                {
                    builder.OpenElement(31, "button");
                    builder.AddAttribute(32, "class", "ss-clear-btn");
                    builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSearch));
                    // Stops the clear click from bubbling past the button to the enclosing
                    // elements.
                    builder.AddEventStopPropagationAttribute(34, "onclick", true);
                    builder.AddMarkupContent(35, "&#10005;");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(36, "\n            ");

                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "ss-list");
                // With a blank query this is Items itself; otherwise it is a new list of the
                // entries that SearchHelper.FuzzyContains accepts.
                var filtered = string.IsNullOrWhiteSpace(_search)
                    ? Items
                    : Items.Where(i => SearchHelper.FuzzyContains(i.Name, _search)).ToList();
                if (!filtered.Any())
                {
                    builder.AddMarkupContent(39, "<div class=\"ss-empty\">لا توجد نتائج للبحث</div>");
                }
                else
                {
                    for (int idx = 0; idx < filtered.Count; idx++)
                    {
                        var item = filtered[idx];
                        // The for-loop variable is shared across iterations, so the hover lambda
                        // captures this per-row copy rather than the final idx.
                        var localIdx = idx;
                        // When _activeIndex lies beyond the filtered count, no row is marked
                        // active.
                        var isActive = localIdx == _activeIndex;
                        var isSelected = item.ID == SelectedId;
                        builder.OpenElement(40, "div");
                        builder.AddAttribute(41, "class", GetItemClass(isActive, isSelected));
                        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectItem(item.ID)));
                        // Hover moves the keyboard highlight too, so pressing Enter after hovering
                        // picks the hovered row.
                        builder.AddAttribute(43, "onmouseover", EventCallback.Factory.Create<MouseEventArgs>(this, () => _activeIndex = localIdx));
                        if (!string.IsNullOrWhiteSpace(_search))
                            builder.AddContent(44, HighlightMatch(item.Name, _search));
                        else
                            builder.AddContent(45, item.Name);
                        if (isSelected)
                            builder.AddMarkupContent(46, "<span class=\"ss-checkmark\">&#10003;</span>");
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(47, "\n\n");
            builder.AddMarkupContent(48, Styles);
        }

        private void ToggleOpen()
        {
            // Opening starts with an empty query and the first row highlighted.
            _isOpen = !_isOpen;
            if (_isOpen)
            {
                _search = "";
                _activeIndex = 0;
                // Not awaited, so the handler returns, the panel renders and captures _searchRef,
                // and the delayed focus runs afterwards.
                FocusSearchAsync();
            }
        }

        /// <summary>
        /// _activeIndex is left as is here, because ToggleOpen resets it on the next open.
        /// </summary>
        private void Close() { _isOpen = false; _search = ""; }

        private void ClearSearch()
        {
            _search = "";
            _activeIndex = 0;
        }

        private async Task SelectItem(int id)
        {
            // Set locally before the callback, so the trigger shows the new name even if the
            // parent does not pass the value back.
            SelectedId = id;
            await SelectedIdChanged.InvokeAsync(id);
            // Once the awaited callback returns, the event's completion re-renders this component
            // with the panel closed and the query empty.
            _isOpen = false;
            _search = "";
        }

        private async Task FocusSearchAsync()
        {
            // The delay gives the render that follows the opening click time to create the input.
            // Focus failures are swallowed, so a missing or detached element simply leaves focus
            // where it was.
            await Task.Delay(80);
            try { await _searchRef.FocusAsync(); }
            catch { /* ignore focus errors */ }
        }

        private async Task OnKeyDown(KeyboardEventArgs e)
        {
            // This uses the same filter as the render, so _activeIndex maps onto the rows on
            // screen.
            var filtered = string.IsNullOrWhiteSpace(_search)
                ? Items
                : Items.Where(i => SearchHelper.FuzzyContains(i.Name, _search)).ToList();

            switch (e.Key)
            {
                case "ArrowDown":
                    // Clamped to the last row: with 3 rows, pressing down at index 2 gives
                    // Math.Min(3, 2) = 2. With no rows the result is -1, which the Enter range
                    // check then ignores.
                    _activeIndex = Math.Min(_activeIndex + 1, filtered.Count - 1);
                    break;
                case "ArrowUp":
                    _activeIndex = Math.Max(_activeIndex - 1, 0);
                    break;
                case "Enter":
                    // Enter selects only while the index falls inside the filtered list; otherwise
                    // the key does nothing.
                    if (_activeIndex >= 0 && _activeIndex < filtered.Count)
                        await SelectItem(filtered[_activeIndex].ID);
                    break;
                case "Escape":
                    Close();
                    break;
            }
        }

        /// <summary>
        /// Example: a row that is both active and selected gets "ss-item ss-item-selected
        /// ss-item-active", which the stylesheet paints a darker green than either class alone.
        /// </summary>
        private string GetItemClass(bool isActive, bool isSelected)
        {
            var cls = "ss-item";
            if (isSelected) cls += " ss-item-selected";
            if (isActive) cls += " ss-item-active";
            return cls;
        }

        /// <summary>
        /// Marks only the first case-insensitive literal occurrence of the query. For name "Cairo"
        /// and search "ai", IndexOf gives 1, producing "C", a mark around "ai", then "ro". A name
        /// the fuzzy filter accepts without containing the exact text is shown unmarked.
        /// </summary>
        private RenderFragment HighlightMatch(string name, string search)
        {
            return builder =>
            {
                var idx = name.IndexOf(search, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) { builder.AddContent(0, name); return; }
                builder.AddContent(1, name.Substring(0, idx));
                builder.OpenElement(2, "mark");
                builder.AddAttribute(3, "class", "ss-highlight");
                builder.AddContent(4, name.Substring(idx, search.Length));
                builder.CloseElement();
                builder.AddContent(5, name.Substring(idx + search.Length));
            };
        }
    }
}
