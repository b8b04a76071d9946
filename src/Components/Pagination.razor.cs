/*
 * Renders a pager as a Blazor component built directly through a RenderTreeBuilder. It shows a
 * page-of-total label, a previous button, numbered buttons with ellipsis gaps and a next button,
 * followed by an embedded style block. GetPageNumbers decides which numbers appear and returns
 * negative values as ellipsis markers, which the render loop turns into spans. Every button click
 * goes through ChangePage, which ignores out-of-range or unchanged targets, updates CurrentPage,
 * and then notifies the parent through CurrentPageChanged and OnPageChanged in that order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DalmeRex.Services;

namespace DalmeRex.Components
{
    public class Pagination : ComponentBase
    {
        /// <summary>
        /// Inserted as raw markup inside the previous button, so the icon and its label render as
        /// HTML rather than escaped text.
        /// </summary>
        private const string PreviousButtonContent =
            "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><polyline points=\"13 17 18 12 13 7\"></polyline><polyline points=\"6 17 11 12 6 7\"></polyline></svg>\n                السابق\n            ";

        private const string NextButtonIcon =
            "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><polyline points=\"11 17 6 12 11 7\"></polyline><polyline points=\"18 17 13 12 18 7\"></polyline></svg>";

        /// <summary>
        /// The style block is emitted on every render, even when the pager itself is hidden, so the
        /// classes stay defined whenever the component is present.
        /// </summary>
        private const string PaginationStyles = @"<style>
    .premium-pagination-container {
        display: flex;
        justify-content: space-between;
        align-items: center;
        padding: 20px;
        background: #f8fafc;
        border-top: 1px solid #e2e8f0;
        border-bottom-left-radius: 30px;
        border-bottom-right-radius: 30px;
        flex-wrap: wrap;
        gap: 15px;
    }

    .pagination-info {
        font-size: 0.85rem;
        font-weight: 700;
        color: #64748b;
    }

    .pagination-info span {
        color: var(--primary, #004d40);
        font-weight: 900;
    }

    .pagination-buttons {
        display: flex;
        align-items: center;
        gap: 8px;
    }

    .pag-btn {
        padding: 8px 16px;
        border-radius: 12px;
        border: 2px solid #e2e8f0;
        background: white;
        color: #475569;
        font-weight: 700;
        font-size: 0.85rem;
        cursor: pointer;
        transition: 0.25s ease;
        display: inline-flex;
        align-items: center;
        gap: 6px;
        user-select: none;
    }

    .pag-btn:hover:not(:disabled) {
        border-color: var(--primary, #004d40);
        color: var(--primary, #004d40);
        transform: translateY(-2px);
    }

    .pag-btn:disabled {
        opacity: 0.5;
        cursor: not-allowed;
        background: #f1f5f9;
        border-color: #e2e8f0;
    }

    .pag-btn.num-btn {
        width: 38px;
        height: 38px;
        padding: 0;
        justify-content: center;
        border-radius: 50%;
    }

    .pag-btn.num-btn.active {
        background: var(--primary, #004d40);
        border-color: var(--primary, #004d40);
        color: white;
        box-shadow: 0 4px 12px rgba(0, 77, 64, 0.25);
    }

    .pag-ellipsis {
        padding: 0 4px;
        color: #94a3b8;
        font-weight: 700;
        letter-spacing: 2px;
    }

    .prev-btn svg, .next-btn svg {
        transition: transform 0.2s;
    }

    .prev-btn:hover:not(:disabled) svg {
        transform: translateX(3px);
    }

    .next-btn:hover:not(:disabled) svg {
        transform: translateX(-3px);
    }
</style>";

        [Inject]
        private SecurityService SecurityService { get; set; } = default!;

        /// <summary>
        /// Pages are 1-based. Both this value and TotalPages come from the parent, and the
        /// rendering code does not clamp either one.
        /// </summary>
        [Parameter]
        public int CurrentPage { get; set; } = 1;

        [Parameter]
        public int TotalPages { get; set; } = 1;

        /// <summary>
        /// Paired with CurrentPage, so a parent can use two-way binding on the current page.
        /// </summary>
        [Parameter]
        public EventCallback<int> CurrentPageChanged { get; set; }

        [Parameter]
        public EventCallback<int> OnPageChanged { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // With zero or one page, nothing but the style block is rendered.
            if (TotalPages > 1)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "premium-pagination-container");

                // Page info: "page X of Y"
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "pagination-info");
                builder.AddMarkupContent(4, "\n            الصفحة ");
                builder.OpenElement(5, "span");
                builder.AddContent(6, CurrentPage);
                builder.CloseElement();
                builder.AddMarkupContent(7, " من ");
                builder.OpenElement(8, "span");
                builder.AddContent(9, TotalPages);
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(10, "\n        ");

                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "pagination-buttons");

                // Previous button
                builder.OpenElement(13, "button");
                builder.AddAttribute(14, "class", "pag-btn prev-btn");
                // A false value makes Blazor omit the disabled attribute entirely. On page 1 the
                // button is disabled, and ChangePage would reject page 0 anyway.
                builder.AddAttribute(15, "disabled", CurrentPage == 1);
                // Creating the callback with this as receiver makes the component re-render after
                // the handler completes.
                builder.AddAttribute(16, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangePage(CurrentPage - 1)));
                builder.AddMarkupContent(17, PreviousButtonContent);
                builder.CloseElement();

                // The sequence numbers 18 to 22 repeat on each iteration, which is the usual
                // pattern for loops in hand-written render trees.
                foreach (var pageNumber in GetPageNumbers())
                {
                    // The values -1 and -2 are the ellipsis markers from GetPageNumbers. Real page
                    // numbers are always at least 1.
                    if (pageNumber < 0)
                    {
                        builder.AddMarkupContent(18, "<span class=\"pag-ellipsis\">...</span>");
                    }
                    else
                    {
                        builder.OpenElement(19, "button");
                        // The expression leaves a trailing space on inactive buttons, which has no
                        // effect on class matching.
                        builder.AddAttribute(20, "class", "pag-btn num-btn " + (pageNumber == CurrentPage ? "active" : ""));
                        // Each foreach iteration has its own pageNumber variable, so each lambda
                        // targets its own page.
                        builder.AddAttribute(21, "onclick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangePage(pageNumber)));
                        builder.AddContent(22, pageNumber);
                        builder.CloseElement();
                    }
                }

                // Next button
                builder.OpenElement(23, "button");
                builder.AddAttribute(24, "class", "pag-btn next-btn");
                // If CurrentPage is greater than TotalPages, this check is false and the button
                // stays enabled, but ChangePage still rejects the target page.
                builder.AddAttribute(25, "disabled", CurrentPage == TotalPages);
                builder.AddAttribute(26, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangePage(CurrentPage + 1)));
                builder.AddMarkupContent(27, "\n                التالي\n                ");
                builder.AddMarkupContent(28, NextButtonIcon);
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            // This is added outside the TotalPages check, so it renders regardless of page count.
            builder.AddMarkupContent(29, PaginationStyles);
        }

        private async Task ChangePage(int newPage)
        {
            // The guard keeps clicks on the active page, and on disabled-edge targets, from
            // raising events.
            if (newPage < 1 || newPage > TotalPages || newPage == CurrentPage)
            {
                return;
            }

            // Local state is updated first, so the next render highlights the new page before the
            // parent supplies its value again.
            CurrentPage = newPage;
            // An unassigned EventCallback completes without doing anything, so either callback may
            // be left unset.
            await CurrentPageChanged.InvokeAsync(newPage);
            await OnPageChanged.InvokeAsync(newPage);
        }

        /// <summary>
        /// For example, with TotalPages 10 the results are: CurrentPage 5 gives 1, -1, 4, 5, 6, -2,
        /// 10. CurrentPage 1 gives 1, 2, -2, 10. CurrentPage 10 gives 1, -1, 9, 10. CurrentPage 3
        /// gives 1, 2, 3, 4, -2, 10.
        /// </summary>
        private List<int> GetPageNumbers()
        {
            var pages = new List<int>();
            
            // With five or fewer pages, every number fits, so no ellipsis is produced.
            if (TotalPages <= 5)
            {
                for (int i = 1; i <= TotalPages; i++)
                {
                    pages.Add(i);
                }
            }
            else
            {
                // Always show first page
                pages.Add(1);

                // The lower bound is 2 because page 1 was already added. This keeps the first page
                // from appearing twice when CurrentPage is 1 or 2.
                int startPage = Math.Max(2, CurrentPage - 1);
                // The upper bound is TotalPages - 1 because the last page is appended separately.
                // The window is therefore at most three pages wide, centered on the current page.
                int endPage = Math.Min(TotalPages - 1, CurrentPage + 1);

                // If there's a gap between start of pagination and first displayed number, add ellipsis
                if (startPage > 2)
                {
                    pages.Add(-1); // -1 represents an ellipsis
                }

                for (int i = startPage; i <= endPage; i++)
                {
                    pages.Add(i);
                }

                // If there's a gap before the last page, add ellipsis
                if (endPage < TotalPages - 1)
                {
                    pages.Add(-2); // -2 represents a second ellipsis to keep distinct keys if needed
                }

                // Always show last page
                pages.Add(TotalPages);
            }

            // The list is in ascending display order, with the ellipsis markers placed between the
            // numbers they separate.
            return pages;
        }
    }
}
