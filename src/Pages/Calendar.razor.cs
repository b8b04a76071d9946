/*
 * Shows class sessions as a month grid, a Saturday-first week strip or a single-day timeline, and
 * builds the markup by hand with RenderTreeBuilder. OnInitializedAsync loads every session,
 * teacher and student once. After that, each filter change, navigation step or view switch updates
 * ViewDate, ViewMode or a filter id and then calls BuildCalendar. BuildCalendar refills
 * CalendarDays for the current layout, recomputes the header totals in UpdateStats and refreshes
 * the sidebar list through SelectDate. BuildRenderTree only reads that shared state, except in the
 * day layout, which filters AllSessions itself; all filtering runs in memory, and a filter id of 0
 * means no restriction.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DalmeRex.Components;
using DalmeRex.Data;
using DalmeRex.Data.Models;
using DalmeRex.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Globalization;

namespace DalmeRex.Pages
{
    /// <summary>
    /// The page is reached at /calendar and takes no parameters, so all of its state lives in the
    /// private fields below and lasts only as long as this component instance.
    /// </summary>
    [Route("/calendar")]
    public class Calendar : ComponentBase
    {
        /// <summary>
        /// SettingsService is read during rendering to turn each session's currency into a symbol,
        /// while the student, teacher and session services are called only once, from
        /// OnInitializedAsync.
        /// </summary>
        [Inject] private SettingsService SettingsService { get; set; } = null!;
        [Inject] private StudentService StudentService { get; set; } = null!;
        [Inject] private TeacherService TeacherService { get; set; } = null!;
        [Inject] private SessionService SessionService { get; set; } = null!;
        [Inject] private SecurityService SecurityService { get; set; } = null!;
        /// <summary>
        /// ViewDate anchors the displayed period: any day inside the month shown, any day inside
        /// the week shown, or the single day shown. Navigation moves it by one month, seven days or
        /// one day, and it starts at midnight today, so its time part stays zero.
        /// </summary>
        private DateTime ViewDate = DateTime.Today;
        /// <summary>
        /// SelectedDate is the day whose sessions fill the sidebar. Clicking a cell sets it, and
        /// navigation never changes it. Switching to Day view copies it into ViewDate, so the
        /// timeline opens on the last clicked day.
        /// </summary>
        private DateTime SelectedDate = DateTime.Today;
        /// <summary>
        /// AllSessions is the unfiltered list loaded in OnInitializedAsync and assigned nowhere
        /// else in this class, so every filtered view, count and sidebar list below is derived from
        /// this one in-memory copy.
        /// </summary>
        private List<ClassSession> AllSessions = new();
        /// <summary>
        /// BuildCalendar clears and refills CalendarDays: 42 cells in Month view, 7 in Week view
        /// and 1 in Day view. The month and week branches of BuildRenderTree iterate it directly.
        /// </summary>
        private List<CalendarDayModel> CalendarDays = new();
        /// <summary>
        /// SelectedSessions holds the sessions of SelectedDate that pass both filters, in list
        /// order rather than time order; the sidebar sorts them when it renders.
        /// </summary>
        private List<ClassSession> SelectedSessions = new();
        /// <summary>
        /// Teachers and Students are read only to fill the two filter dropdowns, each prefixed with
        /// an id-0 entry that stands for everyone.
        /// </summary>
        private List<Teacher> Teachers = new();
        private List<Student> Students = new();

        /// <summary>
        /// UpdateStats sets both totals for the current view: the whole calendar month in Month
        /// view (not the spill-over cells of the 42-day grid), the Saturday-to-Friday week in Week
        /// view, or the single day. The hours are shown with one decimal.
        /// </summary>
        private int StatsTotalSessions { get; set; }
        private double StatsTotalHours { get; set; }

        /// <summary>
        /// The header label changes with ViewMode: month and year in Month view, a week range in
        /// Week view, and a full date in Day view, which is also what any unrecognised mode falls
        /// through to.
        /// </summary>
        private string NavigationLabel
        {
            get
            {
                // Month and day names come from the Egyptian Arabic culture, so the same ar-EG
                // culture has to be used wherever dates are formatted in this page for the labels
                // to match.
                var culture = new CultureInfo("ar-EG");
                if (ViewMode == "Month")
                    return ViewDate.ToString("MMMM yyyy", culture);
                
                // The week range runs from GetStartOfWeek(ViewDate), a Saturday, to six days
                // later, a Friday, the same seven days that BuildCalendar and UpdateStats use.
                if (ViewMode == "Week")
                {
                    var ws = GetStartOfWeek(ViewDate);
                    var we = ws.AddDays(6);
                    // Three formats avoid repeating parts: a week inside one month prints the
                    // month once after both day numbers, a week across two months of one year
                    // prints both months but the year once, and a week that starts in late
                    // December and ends in early January prints both full dates.
                    if (ws.Month == we.Month)
                        return $"أسبوع {ws.Day} - {we.Day} {ws.ToString("MMMM yyyy", culture)}";
                    else if (ws.Year == we.Year)
                        return $"أسبوع {ws.Day} {ws.ToString("MMMM", culture)} - {we.Day} {we.ToString("MMMM yyyy", culture)}";
                    else
                        return $"أسبوع {ws.ToString("dd MMM yyyy", culture)} - {we.ToString("dd MMM yyyy", culture)}";
                }

                return ViewDate.ToString("dd MMMM yyyy", culture);
            }
        }

        /// <summary>
        /// Each sequence number is a fixed literal, and elements emitted inside loops reuse the
        /// same numbers on every pass, which is what Blazor's diffing expects. A new element needs
        /// its own literal that is never computed at runtime. The method always emits the header,
        /// the filter bar and one of three layouts chosen by ViewMode, plus a sidebar unless the
        /// view is Day.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // This root div is closed by the last CloseElement before the PageStyles markup, so
            // the style block is rendered as a sibling after the page rather than inside it.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "calendar-page animate-up");

            // Header: title, navigation, view mode and stats
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "calendar-header-premium");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "style", "display:flex; flex-direction:column; gap:8px;");
            builder.AddMarkupContent(6, "<h2 style=\"margin:0; font-weight:900; color:white; font-size:1.6rem; display:flex; align-items:center; gap:12px;\"><div style=\"background:rgba(255,255,255,0.2); padding:10px; border-radius:12px;\"><svg width=\"24\" height=\"24\"><path d=\"M19 4h-1V2h-2v2H8V2H6v2H5c-1.11 0-1.99.9-1.99 2L3 20c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zm0 16H5V10h14v10zm0-12H5V6h14v2z\" fill=\"currentColor\"></path></svg></div>\n                تقويم الحلقات\n            </h2>\n            ");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "style", "display:flex; gap:15px; align-items:center; flex-wrap:wrap; margin-top:10px;");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "month-selector");
            builder.OpenElement(11, "button");
            // The callbacks are created with this component as receiver, so Blazor re-renders the
            // page after NavigatePrev and the other handlers return; none of the handlers call
            // StateHasChanged themselves.
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigatePrev));
            builder.AddAttribute(13, "class", "month-btn");
            builder.AddMarkupContent(14, "<svg width=\"18\" height=\"18\" viewBox=\"0 0 24 24\"><path d=\"M15.41 7.41L14 6l-6 6 6 6 1.41-1.41L10.83 12z\" fill=\"currentColor\"></path></svg>");
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n                    ");
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "month-text");
            builder.AddContent(18, NavigationLabel);
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n                    ");
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateNext));
            builder.AddAttribute(22, "class", "month-btn");
            builder.AddMarkupContent(23, "<svg width=\"18\" height=\"18\" viewBox=\"0 0 24 24\"><path d=\"M10 6L8.59 7.41 13.17 12l-4.58 4.59L10 18l6-6z\" fill=\"currentColor\"></path></svg>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(24, "\n\n                ");

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "view-mode-selector");
            builder.OpenElement(27, "button");
            // Only the button whose mode equals ViewMode gets the active class. The comparison is
            // exact and case-sensitive, matching the literals passed to ChangeViewMode.
            builder.AddAttribute(28, "class", "view-mode-btn " + (ViewMode == "Day" ? "active" : ""));
            // The lambda fixes the mode string for each button, so all three view-mode buttons
            // share ChangeViewMode.
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeViewMode("Day")));
            builder.AddMarkupContent(30, "يوم");
            builder.CloseElement();
            builder.AddMarkupContent(31, "\n                    ");
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "class", "view-mode-btn " + (ViewMode == "Week" ? "active" : ""));
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeViewMode("Week")));
            builder.AddMarkupContent(35, "أسبوع");
            builder.CloseElement();
            builder.AddMarkupContent(36, "\n                    ");
            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "class", "view-mode-btn " + (ViewMode == "Month" ? "active" : ""));
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeViewMode("Month")));
            builder.AddMarkupContent(40, "شهر");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(41, "\n        \n        ");

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "style", "display:flex; gap:20px; align-items:center;");
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "stats-pill");
            builder.AddMarkupContent(46, "<div class=\"stats-sub\">إجمالي الحلقات</div>\n                  ");
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "stats-main");
            // The stats pills read StatsTotalSessions and StatsTotalHours as UpdateStats last left
            // them. Before OnInitializedAsync finishes, both show zero.
            builder.AddContent(49, StatsTotalSessions);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(50, "\n             ");
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "stats-pill");
            builder.AddMarkupContent(53, "<div class=\"stats-sub\">ساعات التدريس</div>\n                  ");
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "stats-main");
            builder.AddContent(56, StatsTotalHours.ToString("N1"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(57, "\n\n    \n    ");

            // Filters
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "calendar-filters card-premium animate-up");
            builder.AddAttribute(60, "style", "margin-bottom:20px; padding:15px 25px; display:flex; gap:25px; align-items:center; flex-wrap:wrap; position: relative; z-index: 100;");
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "style", "display:flex; align-items:center; gap:12px; flex:1; flex-wrap:wrap;");
            builder.AddMarkupContent(63, "<span style=\"font-weight:800; color:var(--primary); font-size:0.85rem; white-space:nowrap;\">تصفية حسب:</span>\n             \n             \n             ");

            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "filter-group searchable-filter-group");
            builder.AddMarkupContent(66, "<svg width=\"16\" height=\"16\" style=\"color:#94a3b8; flex-shrink:0;\"><path d=\"M12 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm0 2c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z\" fill=\"currentColor\"></path></svg>\n                 ");
            // SelectedId is passed one way. The new id comes back through SelectedIdChanged, and
            // OnTeacherFilterChanged stores it and rebuilds the calendar before the next render
            // passes it back down.
            builder.OpenComponent<SearchableSelect>(67);
            builder.AddAttribute(68, "Items", TeacherFilterItems);
            builder.AddAttribute(69, "SelectedId", FilterTeacherId);
            builder.AddAttribute(70, "SelectedIdChanged", EventCallback.Factory.Create<int>(this, OnTeacherFilterChanged));
            builder.AddAttribute(71, "Placeholder", "كل المعلمين");
            builder.AddAttribute(72, "SearchPlaceholder", "ابحث باسم المعلم...");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(73, "\n\n             \n             ");

            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "filter-group searchable-filter-group");
            builder.AddMarkupContent(76, "<svg width=\"16\" height=\"16\" style=\"color:#94a3b8; flex-shrink:0;\"><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 3c1.66 0 3 1.34 3 3s-1.34 3-3 3-3-1.34-3-3 1.34-3 3-3zm0 14.2c-2.5 0-4.71-1.28-6-3.22.03-1.99 4-3.08 6-3.08s5.97 1.09 6 3.08c-1.29 1.94-3.5 3.22-6 3.22z\" fill=\"currentColor\"></path></svg>\n                 ");
            builder.OpenComponent<SearchableSelect>(77);
            // The item lists start with (0, label) entries built in OnInitializedAsync, so picking
            // the first entry sets the filter id to 0, which every query here treats as no filter.
            builder.AddAttribute(78, "Items", StudentFilterItems);
            builder.AddAttribute(79, "SelectedId", FilterStudentId);
            builder.AddAttribute(80, "SelectedIdChanged", EventCallback.Factory.Create<int>(this, OnStudentFilterChanged));
            builder.AddAttribute(81, "Placeholder", "كل الطلاب");
            builder.AddAttribute(82, "SearchPlaceholder", "ابحث باسم الطالب...");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(83, "\n         ");

            builder.OpenElement(84, "button");
            // Reset clears both filter ids to 0 and rebuilds. It leaves the view mode, ViewDate
            // and SelectedDate as they are.
            builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFilters));
            builder.AddAttribute(86, "class", "reset-btn");
            builder.AddMarkupContent(87, "إعادة تعيين");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(88, "\n\n    ");

            builder.OpenElement(89, "div");
            // The layout class is derived from the mode string, for example Month gives
            // calendar-layout month-layout.
            builder.AddAttribute(90, "class", "calendar-layout " + ViewMode.ToLower() + "-layout");

            // The weekday header runs from Saturday to Friday. It must stay in the same order as
            // the Saturday-first offset in BuildCalendar, or the names will not sit above the
            // right dates.
            if (ViewMode == "Month")
            {
                builder.OpenElement(91, "div");
                builder.AddAttribute(92, "class", "calendar-grid-container card-premium");
                builder.AddMarkupContent(93, "<div class=\"calendar-days-header\"><div>السبت</div>\n                    <div>الأحد</div>\n                    <div>الاثنين</div>\n                    <div>الثلاثاء</div>\n                    <div>الأربعاء</div>\n                    <div>الخميس</div>\n                    <div>الجمعة</div></div>\n                ");
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "class", "calendar-grid");

                // The 42 cells fill a seven-column grid as six rows, so the same number of rows
                // renders whatever weekday the month starts on.
                foreach (var day in CalendarDays)
                {
                    builder.OpenElement(96, "div");
                    // Cells outside ViewDate's month are dimmed through other-month. The today and
                    // selected checks use exact DateTime equality, which holds because cell dates,
                    // DateTime.Today and SelectedDate all carry a zero time part.
                    builder.AddAttribute(97, "class", "calendar-day " + (day.IsCurrentMonth ? "" : "other-month") + " " + (day.Date == DateTime.Today ? "today" : "") + " " + (SelectedDate == day.Date ? "selected" : ""));
                    // The foreach variable is a fresh variable on each pass in C#, so each cell's
                    // click handler selects that cell's own date.
                    builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectDate(day.Date)));
                    builder.OpenElement(99, "div");
                    builder.AddAttribute(100, "class", "day-number");
                    builder.AddContent(101, day.Date.Day);
                    builder.CloseElement();
                    builder.AddMarkupContent(102, "\n                            ");
                    builder.OpenElement(103, "div");
                    builder.AddAttribute(104, "class", "day-sessions");

                    // At most two chips per cell, the two earliest by start time; the rest are
                    // summarised in the count below.
                    foreach (var session in day.Sessions.OrderBy(x => x.SessionDate).Take(2))
                    {
                        builder.OpenElement(105, "div");
                        // The chip's colour class is the lowercased enum name, for example
                        // Attended gives attended. PageStyles defines colours only for attended,
                        // absent, scheduled and cancelled, so any other status keeps the chip's
                        // base style.
                        builder.AddAttribute(106, "class", "session-chip-mini " + session.Status.ToString().ToLower());
                        // The tooltip joins the student and teacher names; a missing Student or
                        // Teacher yields an empty part rather than an exception because of the
                        // null-conditional access.
                        builder.AddAttribute(107, "title", session.Student?.FullName + " (مع: " + session.Teacher?.FullName + ")");
                        builder.OpenElement(108, "span");
                        builder.AddAttribute(109, "class", "session-mini-time");
                        builder.AddContent(110, session.SessionDate.ToString("HH:mm"));
                        builder.CloseElement();
                        builder.AddMarkupContent(111, "\n                                        ");
                        builder.OpenElement(112, "span");
                        builder.AddAttribute(113, "class", "session-mini-name");
                        // Only the first space-separated word of the student's name fits on a
                        // chip; a null name renders nothing.
                        builder.AddContent(114, session.Student?.FullName?.Split(' ').FirstOrDefault());
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    // For example, a day with five sessions shows the two earliest chips followed
                    // by "+3".
                    if (day.Sessions.Count > 2)
                    {
                        builder.OpenElement(115, "div");
                        builder.AddAttribute(116, "class", "session-more");
                        builder.AddContent(117, "+");
                        builder.AddContent(118, day.Sessions.Count - 2);
                        builder.AddMarkupContent(119, " حلقة");
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }
            else if (ViewMode == "Week")
            {
                builder.OpenElement(120, "div");
                builder.AddAttribute(121, "class", "calendar-grid-container card-premium week-container");
                builder.OpenElement(122, "div");
                builder.AddAttribute(123, "class", "calendar-grid week-grid");

                // In Week view BuildCalendar adds exactly seven cells starting on Saturday, so
                // Take(7) walks the whole week. These cells never get the other-month class, even
                // when the week crosses into another month.
                foreach (var day in CalendarDays.Take(7))
                {
                    builder.OpenElement(124, "div");
                    builder.AddAttribute(125, "class", "calendar-day week-day " + (day.Date == DateTime.Today ? "today" : "") + " " + (SelectedDate == day.Date ? "selected" : ""));
                    builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectDate(day.Date)));
                    builder.OpenElement(127, "div");
                    builder.AddAttribute(128, "class", "day-number-header");
                    builder.OpenElement(129, "span");
                    builder.AddAttribute(130, "class", "day-name-mini");
                    // The abbreviated weekday name comes from the ar-EG culture, matching the
                    // other date labels on the page.
                    builder.AddContent(131, day.Date.ToString("ddd", new CultureInfo("ar-EG")));
                    builder.CloseElement();
                    builder.AddMarkupContent(132, "\n                                ");
                    builder.OpenElement(133, "span");
                    builder.AddAttribute(134, "class", "day-num-val");
                    builder.AddContent(135, day.Date.Day);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(136, "\n                            ");
                    builder.OpenElement(137, "div");
                    builder.AddAttribute(138, "class", "day-sessions vertical-sessions");

                    // Unlike the month cells, week cells list every session of the day in time
                    // order, or a placeholder when the day has none.
                    if (!day.Sessions.Any())
                    {
                        builder.AddMarkupContent(139, "<div class=\"no-sessions-text\">لا توجد حلقات</div>");
                    }
                    else
                    {
                        foreach (var session in day.Sessions.OrderBy(x => x.SessionDate))
                        {
                            builder.OpenElement(140, "div");
                            builder.AddAttribute(141, "class", "session-chip-detailed " + session.Status.ToString().ToLower());
                            builder.AddAttribute(142, "title", session.Student?.FullName + " (مع: " + session.Teacher?.FullName + ")");
                            builder.OpenElement(143, "span");
                            builder.AddAttribute(144, "class", "session-chip-time");
                            builder.AddContent(145, session.SessionDate.ToString("HH:mm"));
                            builder.CloseElement();
                            builder.AddMarkupContent(146, "\n                                            ");
                            builder.OpenElement(147, "span");
                            builder.AddAttribute(148, "class", "session-chip-name");
                            builder.AddContent(149, session.Student?.FullName?.Split(' ').FirstOrDefault());
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                    }

                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Day view
                builder.OpenElement(150, "div");
                builder.AddAttribute(151, "class", "calendar-grid-container card-premium day-container");
                builder.OpenElement(152, "div");
                builder.AddAttribute(153, "class", "day-timeline-header");
                builder.OpenElement(154, "h3");
                builder.AddAttribute(155, "style", "margin:0; font-weight:800; color:var(--primary);");
                builder.AddMarkupContent(156, "الحصص المجدولة ليوم ");
                builder.AddContent(157, ViewDate.ToString("dd MMMM yyyy", new CultureInfo("ar-EG")));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(158, "\n                ");
                builder.OpenElement(159, "div");
                builder.AddAttribute(160, "class", "day-timeline-content");

                // The day timeline filters AllSessions directly with the same teacher and student
                // predicates as BuildCalendar plus ViewDate's calendar date. It does not read the
                // single cell that BuildCalendar put in CalendarDays.
                var daySessions = AllSessions
                    .Where(s => (FilterTeacherId == 0 || s.TeacherId == FilterTeacherId) &&
                                (FilterStudentId == 0 || s.StudentId == FilterStudentId) &&
                                s.SessionDate.Date == ViewDate.Date)
                    .OrderBy(s => s.SessionDate)
                    .ToList();

                // An empty day shows a placeholder message that points the user to navigation or
                // the filters.
                if (!daySessions.Any())
                {
                    builder.AddMarkupContent(161, "<div style=\"padding:60px 20px; text-align:center; color:#cbd5e1;\"><svg width=\"64\" height=\"64\" viewBox=\"0 0 24 24\" style=\"margin-bottom:15px; opacity:0.5;\"><path d=\"M19 4h-1V2h-2v2H8V2H6v2H5c-1.11 0-1.99.9-1.99 2L3 20c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zm0 16H5V10h14v10zm0-12H5V6h14v2z\" fill=\"currentColor\"></path></svg>\n                            <h3 style=\"color:#64748b; margin:0 0 8px 0; font-weight:800;\">لا توجد حلقات مجدولة اليوم</h3>\n                            <p style=\"color:#94a3b8; font-size:0.85rem; margin:0;\">استخدم الملاحة أو غير الفلترة لعرض أيام أخرى</p></div>");
                }
                else
                {
                    builder.OpenElement(162, "div");
                    builder.AddAttribute(163, "class", "timeline-visual");

                    foreach (var session in daySessions)
                    {
                        // The status class is computed once per session and reused for the
                        // timeline node and the status tag.
                        var statusClass = session.Status.ToString().ToLower();

                        builder.OpenElement(164, "div");
                        builder.AddAttribute(165, "class", "timeline-row");

                        builder.OpenElement(166, "div");
                        builder.AddAttribute(167, "class", "timeline-time");
                        builder.OpenElement(168, "span");
                        builder.AddAttribute(169, "class", "time-txt");
                        // The timeline uses a 12-hour clock with the ar-EG AM/PM designator, while
                        // the month, week and sidebar chips use 24-hour HH:mm.
                        builder.AddContent(170, session.SessionDate.ToString("hh:mm tt", new CultureInfo("ar-EG")));
                        builder.CloseElement();
                        builder.AddMarkupContent(171, "\n                                        ");
                        builder.OpenElement(172, "span");
                        builder.AddAttribute(173, "class", "duration-txt");
                        builder.AddMarkupContent(174, "🕒 ");
                        // GetFormattedDuration turns fractional hours into Arabic hour and minute
                        // text, so 1.5 renders as one hour and thirty minutes.
                        builder.AddContent(175, GetFormattedDuration(session.DurationHours));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(176, "\n                                    ");

                        builder.OpenElement(177, "div");
                        builder.AddAttribute(178, "class", "timeline-bar");
                        builder.OpenElement(179, "div");
                        builder.AddAttribute(180, "class", "timeline-node " + statusClass);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(181, "\n                                    ");

                        builder.OpenElement(182, "div");
                        builder.AddAttribute(183, "class", "timeline-card card-premium animate-up");
                        builder.OpenElement(184, "div");
                        builder.AddAttribute(185, "style", "display:flex; justify-content:space-between; align-items:start; flex-wrap:wrap; gap:10px;");
                        builder.OpenElement(186, "div");
                        builder.OpenElement(187, "h4");
                        builder.AddAttribute(188, "style", "margin:0 0 5px 0; font-weight:900; color:var(--text-primary);");
                        builder.AddContent(189, session.Student?.FullName);
                        builder.CloseElement();
                        builder.AddMarkupContent(190, "\n                                                ");
                        builder.OpenElement(191, "div");
                        builder.AddAttribute(192, "style", "display:flex; gap:15px; font-size:0.8rem; font-weight:700; color:#64748b;");
                        builder.OpenElement(193, "span");
                        builder.AddMarkupContent(194, "معلم: ");
                        builder.AddContent(195, session.Teacher?.FullName);
                        builder.CloseElement();
                        // The topic span is added only when Topic has text; null and empty are
                        // both skipped.
                        if (!string.IsNullOrEmpty(session.Topic))
                        {
                            builder.OpenElement(196, "span");
                            builder.AddAttribute(197, "style", "color:var(--primary);");
                            builder.AddMarkupContent(198, "الموضوع: ");
                            builder.AddContent(199, session.Topic);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(200, "\n                                            ");

                        builder.OpenElement(201, "div");
                        builder.AddAttribute(202, "style", "display:flex; align-items:center; gap:10px;");
                        builder.OpenElement(203, "span");
                        builder.AddAttribute(204, "class", "session-status-tag " + statusClass);
                        builder.AddContent(205, TranslateStatus(session.Status));
                        builder.CloseElement();
                        builder.AddMarkupContent(206, "\n                                                ");
                        builder.OpenElement(207, "span");
                        builder.AddAttribute(208, "class", "price-tag-large");
                        // This figure is the session's HourlyRate with two decimals. It is not
                        // multiplied by DurationHours.
                        builder.AddContent(209, session.HourlyRate.ToString("N2"));
                        builder.AddContent(210, " ");
                        builder.OpenElement(211, "small");
                        builder.AddAttribute(212, "style", "font-size: 0.7rem;");
                        // The currency symbol is looked up per session, so sessions in different
                        // currencies can appear side by side on one day.
                        builder.AddContent(213, SettingsService.GetCurrencySymbol(session.Currency));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            // The sidebar appears only in Month and Week views. In Day view the timeline already
            // lists the day's sessions, so the layout has a single column.
            if (ViewMode != "Day")
            {
                // Sidebar with the sessions of the selected day
                builder.OpenElement(214, "div");
                builder.AddAttribute(215, "class", "calendar-sidebar card-premium");
                builder.OpenElement(216, "div");
                builder.AddAttribute(217, "class", "sidebar-header");
                builder.OpenElement(218, "h4");
                builder.AddAttribute(219, "style", "margin:0; font-weight:900; color:var(--primary);");
                builder.AddMarkupContent(220, "حلقات يوم ");
                // The heading shows SelectedDate, not ViewDate. After navigating, it can name a
                // day outside the month or week now on screen until another cell is clicked.
                builder.AddContent(221, SelectedDate.ToString("dd MMMM yyyy", new CultureInfo("ar-EG")));
                builder.CloseElement();
                builder.AddMarkupContent(222, "\n                    ");
                builder.OpenElement(223, "p");
                builder.AddAttribute(224, "style", "margin:5px 0 0; font-size:0.8rem; color:#64748b;");
                // The count uses the same filtered list as the cards below it, so the count and
                // the cards always agree.
                builder.AddContent(225, SelectedSessions.Count);
                builder.AddMarkupContent(226, " حلقة عرض النتائج");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(227, "\n                \n                ");

                builder.OpenElement(228, "div");
                builder.AddAttribute(229, "class", "sidebar-sessions-list");

                if (!SelectedSessions.Any())
                {
                    builder.AddMarkupContent(230, "<div style=\"padding:40px; text-align:center; color:#cbd5e1;\"><svg width=\"48\" height=\"48\" viewBox=\"0 0 24 24\" style=\"margin-bottom:15px; opacity:0.5;\"><path d=\"M19 4h-1V2h-2v2H8V2H6v2H5c-1.11 0-1.99.9-1.99 2L3 20c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zm0 16H5V10h14v10zm0-12H5V6h14v2z\" fill=\"currentColor\"></path></svg>\n                            <p style=\"font-weight:700;\">لا توجد حلقات في هذا اليوم</p></div>");
                }
                else
                {
                    // SelectedSessions is stored in list order, so the cards are sorted by start
                    // time here.
                    foreach (var session in SelectedSessions.OrderBy(x => x.SessionDate))
                    {
                        builder.OpenElement(231, "div");
                        builder.AddAttribute(232, "class", "session-item-card animate-up");

                        builder.OpenElement(233, "div");
                        builder.AddAttribute(234, "class", "session-card-left");
                        builder.OpenElement(235, "div");
                        builder.AddAttribute(236, "class", "session-time-bubble");
                        builder.AddContent(237, session.SessionDate.ToString("HH:mm"));
                        builder.CloseElement();
                        builder.AddMarkupContent(238, "\n                                    ");
                        builder.OpenElement(239, "div");
                        builder.AddAttribute(240, "class", "session-status-tag " + session.Status.ToString().ToLower());
                        builder.AddContent(241, TranslateStatus(session.Status));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(242, "\n                                ");

                        builder.OpenElement(243, "div");
                        builder.AddAttribute(244, "class", "session-card-info");
                        builder.OpenElement(245, "div");
                        builder.AddAttribute(246, "class", "student-name");
                        builder.AddContent(247, session.Student?.FullName);
                        builder.CloseElement();
                        builder.AddMarkupContent(248, "\n                                    ");
                        builder.OpenElement(249, "div");
                        builder.AddAttribute(250, "class", "teacher-name");
                        builder.AddMarkupContent(251, "مع: ");
                        builder.AddContent(252, session.Teacher?.FullName);
                        builder.CloseElement();
                        builder.AddMarkupContent(253, "\n                                    ");
                        builder.OpenElement(254, "div");
                        builder.AddAttribute(255, "class", "session-footer");
                        builder.OpenElement(256, "span");
                        builder.AddMarkupContent(257, "🕒 ");
                        builder.AddContent(258, GetFormattedDuration(session.DurationHours));
                        builder.CloseElement();
                        builder.AddMarkupContent(259, "\n                                        ");
                        builder.OpenElement(260, "span");
                        builder.AddAttribute(261, "class", "price-tag");
                        builder.AddContent(262, session.HourlyRate.ToString("N2"));
                        builder.AddContent(263, " ");
                        builder.OpenElement(264, "small");
                        builder.AddContent(265, SettingsService.GetCurrencySymbol(session.Currency));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.CloseElement();
                    }
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(266, "\n\n");
            // The stylesheet is emitted as raw markup on every render. A style element applies to
            // the whole document, so these class rules also reach the SearchableSelect children
            // through the searchable-filter-group selectors.
            builder.AddMarkupContent(267, PageStyles);
        }

        /// <summary>
        /// Blazor renders once when the first await yields, so the page first appears with empty
        /// lists, a Month layout with no cells and zero totals. It fills in when BuildCalendar runs
        /// at the end of this method and the framework re-renders.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // The three loads run one after another, and each awaits before the next starts.
            AllSessions = await SessionService.GetAllSessionsAsync();
            Teachers = await TeacherService.GetAllTeachersAsync();
            Students = await StudentService.GetAllStudentsAsync();
            
            // Id 0 is the "everyone" entry, which matches the rule in every filter predicate that
            // an id of 0 lets all sessions through.
            TeacherFilterItems = new List<(int, string)> { (0, "كل المعلمين") };
            TeacherFilterItems.AddRange(Teachers.Select(t => (t.Id, t.FullName)));
            
            StudentFilterItems = new List<(int, string)> { (0, "كل الطلاب") };
            StudentFilterItems.AddRange(Students.Select(s => (s.Id, s.FullName)));

            // Building once here fills CalendarDays, the totals and the sidebar for today in Month
            // view before the second render.
            BuildCalendar();
        }
        
        /// <summary>
        /// ViewMode holds one of three literals: Month, Week or Day. Every check compares exact
        /// strings, and any value other than Month or Week takes the Day branches.
        /// </summary>
        private string ViewMode = "Month";
        
        /// <summary>
        /// Either id being 0 disables that filter. When both are set, a session must match both
        /// teacher and student to appear.
        /// </summary>
        private int FilterTeacherId;
        private int FilterStudentId;
        private List<(int Id, string Name)> TeacherFilterItems = new();
        private List<(int Id, string Name)> StudentFilterItems = new();

        /// <summary>
        /// Storing the id before rebuilding matters, because BuildCalendar, UpdateStats and
        /// SelectDate all read FilterTeacherId.
        /// </summary>
        private void OnTeacherFilterChanged(int id)
        {
            FilterTeacherId = id;
            BuildCalendar();
        }

        /// <summary>
        /// The student filter follows the same store-then-rebuild order as the teacher filter.
        /// </summary>
        private void OnStudentFilterChanged(int id)
        {
            FilterStudentId = id;
            BuildCalendar();
        }

        /// <summary>
        /// Rebuilds with the current filter ids as they stand, without changing either id.
        /// </summary>
        private void OnFilterChanged()
        {
            BuildCalendar();
        }

        /// <summary>
        /// Resetting both ids to 0 and rebuilding restores the full unfiltered calendar for the
        /// same period.
        /// </summary>
        private void ResetFilters()
        {
            FilterTeacherId = 0;
            FilterStudentId = 0;
            BuildCalendar();
        }

        /// <summary>
        /// The offset is the number of days since the most recent Saturday: Saturday gives 6 - 6 =
        /// 0, Sunday gives 0 - 6 + 7 = 1, and Friday gives 5 - 6 + 7 = 6.
        /// </summary>
        private DateTime GetStartOfWeek(DateTime date)
        {
            // Week starts on Saturday (DayOfWeek: Sunday=0, Monday=1, ..., Saturday=6)
            int offset = (int)date.DayOfWeek - 6; // Saturday corresponds to (int)DayOfWeek = 6
            // Every weekday except Saturday makes the offset negative, so adding 7 brings it into
            // the range 0 to 6.
            if (offset < 0)
                offset += 7;
            // Taking .Date drops any time part, so the week start can be compared with session
            // dates and cell dates by equality.
            return date.AddDays(-offset).Date;
        }

        /// <summary>
        /// Totals use the same teacher and student filters as the grid, but their date range
        /// follows the period in the header rather than the cells on screen.
        /// </summary>
        private void UpdateStats()
        {
            var filteredAll = AllSessions
                .Where(s => (FilterTeacherId == 0 || s.TeacherId == FilterTeacherId) && 
                            (FilterStudentId == 0 || s.StudentId == FilterStudentId))
                .ToList();

            if (ViewMode == "Month")
            {
                // Matching on both Month and Year keeps only the calendar month. Sessions in the
                // dimmed leading and trailing cells of the 42-day grid are shown but not counted.
                var monthSessions = filteredAll
                    .Where(s => s.SessionDate.Month == ViewDate.Month && s.SessionDate.Year == ViewDate.Year)
                    .ToList();
                StatsTotalSessions = monthSessions.Count;
                StatsTotalHours = monthSessions.Sum(s => s.DurationHours);
            }
            else if (ViewMode == "Week")
            {
                // The week is the half-open range from Saturday up to, but not including, the next
                // Saturday, which covers exactly the seven days shown.
                var start = GetStartOfWeek(ViewDate);
                var end = start.AddDays(7);
                var weekSessions = filteredAll
                    .Where(s => s.SessionDate.Date >= start && s.SessionDate.Date < end)
                    .ToList();
                StatsTotalSessions = weekSessions.Count;
                StatsTotalHours = weekSessions.Sum(s => s.DurationHours);
            }
            else
            {
                // The day total counts sessions on ViewDate's calendar date, whatever their time
                // of day.
                var daySessions = filteredAll
                    .Where(s => s.SessionDate.Date == ViewDate.Date)
                    .ToList();
                StatsTotalSessions = daySessions.Count;
                StatsTotalHours = daySessions.Sum(s => s.DurationHours);
            }
        }

        /// <summary>
        /// Every state change funnels through here. It applies both filters once, refills
        /// CalendarDays for ViewMode, then updates the totals and re-selects SelectedDate so the
        /// sidebar reflects the new filters.
        /// </summary>
        private void BuildCalendar()
        {
            var filteredSessions = AllSessions
                .Where(s => (FilterTeacherId == 0 || s.TeacherId == FilterTeacherId) && 
                            (FilterStudentId == 0 || s.StudentId == FilterStudentId))
                .ToList();

            // The list is cleared in place rather than replaced, so each build starts from zero
            // cells before the current mode adds its 42, 7 or 1.
            CalendarDays.Clear();

            if (ViewMode == "Month")
            {
                // Only the year and month of ViewDate matter here; its day part is ignored when
                // the grid's first day is built.
                DateTime firstDayOfMonth = new DateTime(ViewDate.Year, ViewDate.Month, 1);
                // Arab format: Saturday is first day. System.DayOfWeek: Sunday=0, Monday=1, ..., Saturday=6
                int startOffset = ((int)firstDayOfMonth.DayOfWeek + 1) % 7;
                // The offset, computed as (DayOfWeek + 1) % 7, counts back to the Saturday on or
                // before the 1st: Saturday gives 0, Sunday 1, Tuesday 3 and Friday 6. A month
                // starting on a Tuesday therefore opens on the Saturday before it, with three days
                // of the previous month.
                DateTime startDate = firstDayOfMonth.AddDays(-startOffset);

                // Forty-two cells always suffice: the largest lead-in is 6 days, and 6 + 31 = 37.
                // The remaining cells run into the next month.
                for (int i = 0; i < 42; i++)
                {
                    var date = startDate.AddDays(i);
                    // Matching on .Date puts a session in its cell whatever its time of day.
                    var daySessions = filteredSessions.Where(s => s.SessionDate.Date == date.Date).ToList();

                    // IsCurrentMonth compares only the month number. That is enough because a
                    // 42-day grid cannot reach the same month in another year.
                    CalendarDays.Add(new CalendarDayModel
                    {
                        Date = date,
                        IsCurrentMonth = date.Month == ViewDate.Month,
                        Sessions = daySessions
                    });
                }
            }
            else if (ViewMode == "Week")
            {
                // Week cells start at the Saturday on or before ViewDate, which is the same range
                // the header label and UpdateStats use.
                DateTime startOfWeek = GetStartOfWeek(ViewDate);
                for (int i = 0; i < 7; i++)
                {
                    var date = startOfWeek.AddDays(i);
                    var daySessions = filteredSessions.Where(s => s.SessionDate.Date == date.Date).ToList();

                    // Week cells are all marked IsCurrentMonth, and the week layout never renders
                    // the other-month class anyway.
                    CalendarDays.Add(new CalendarDayModel
                    {
                        Date = date,
                        IsCurrentMonth = true,
                        Sessions = daySessions
                    });
                }
            }
            else
            {
                // Day view
                var date = ViewDate.Date;
                // Day view stores a single cell for ViewDate's date, although the timeline in
                // BuildRenderTree filters AllSessions on its own.
                var daySessions = filteredSessions.Where(s => s.SessionDate.Date == date).ToList();

                CalendarDays.Add(new CalendarDayModel
                {
                    Date = date,
                    IsCurrentMonth = true,
                    Sessions = daySessions
                });
            }

            // Totals come after the cells, and re-selecting SelectedDate last refreshes the
            // sidebar list under the current filter ids without moving the selection.
            UpdateStats();
            SelectDate(SelectedDate);
        }

        /// <summary>
        /// SelectDate is called from cell clicks and at the end of every rebuild. It applies the
        /// teacher and student filters to AllSessions and keeps only sessions on the given calendar
        /// date.
        /// </summary>
        private void SelectDate(DateTime date)
        {
            SelectedDate = date;
            var filteredSessions = AllSessions
                .Where(s => (FilterTeacherId == 0 || s.TeacherId == FilterTeacherId) && 
                            (FilterStudentId == 0 || s.StudentId == FilterStudentId))
                .ToList();
            SelectedSessions = filteredSessions.Where(s => s.SessionDate.Date == date.Date).ToList();
        }

        /// <summary>
        /// Each step matches the current view: one month, one week or one day back. AddMonths
        /// clamps the day to the target month's length, so stepping back a month from the 31st of
        /// March lands on the last day of February.
        /// </summary>
        private void NavigatePrev()
        {
            if (ViewMode == "Month")
                ViewDate = ViewDate.AddMonths(-1);
            else if (ViewMode == "Week")
                ViewDate = ViewDate.AddDays(-7);
            else
                ViewDate = ViewDate.AddDays(-1);
                
            BuildCalendar();
        }

        /// <summary>
        /// Mirrors NavigatePrev in the forward direction, with the same clamping on month steps,
        /// before rebuilding.
        /// </summary>
        private void NavigateNext()
        {
            if (ViewMode == "Month")
                ViewDate = ViewDate.AddMonths(1);
            else if (ViewMode == "Week")
                ViewDate = ViewDate.AddDays(7);
            else
                ViewDate = ViewDate.AddDays(1);
                
            BuildCalendar();
        }

        /// <summary>
        /// Only Day view re-anchors ViewDate, onto SelectedDate. Week and Month keep the current
        /// ViewDate, so the week shown is the one containing ViewDate, which need not contain the
        /// selected day.
        /// </summary>
        private void ChangeViewMode(string mode)
        {
            ViewMode = mode;
            if (ViewMode == "Day")
            {
                ViewDate = SelectedDate;
            }
            BuildCalendar();
        }

        /// <summary>
        /// The two absence outcomes carry the same labels as on the Reports page. Any status not
        /// listed falls through to the default arm and shows the same label as Scheduled.
        /// </summary>
        private string TranslateStatus(SessionStatus status) => status switch
        {
            SessionStatus.Attended => "حضر",
            SessionStatus.Absent => "غائب",
            SessionStatus.Scheduled => "مجدولة",
            SessionStatus.Cancelled => "ملغاة",
            SessionStatus.AbsentRefund => "غياب (مسترجع)",
            SessionStatus.AbsentDeduct => "غياب (مخصوم)",
            _ => "مجدولة"
        };

        /// <summary>
        /// Hours are split into a whole part and rounded minutes: 1.5 gives 1 and 30, 0.75 gives 0
        /// hours and 45 minutes, so only minutes are shown, and 2.0 gives 2 and 0, so only hours
        /// are shown.
        /// </summary>
        private string GetFormattedDuration(double hours)
        {
            int h = (int)hours;
            // The fractional hours are converted to minutes and rounded to the nearest whole
            // minute, so 1.25 hours yields 15.
            int m = (int)Math.Round((hours - h) * 60);
            if (h == 0) return $"{m} دقيقة";
            if (m == 0) return $"{h} ساعة";
            return $"{h} س و {m} د";
        }

        /// <summary>
        /// The colour rules for chips, timeline nodes and status tags cover only the attended,
        /// absent, scheduled and cancelled class names. These are the lowercased enum names that
        /// the rendering code adds.
        /// </summary>
        private const string PageStyles =
            "<style>\n" +
            "    .calendar-page { display: flex; flex-direction: column; gap: 20px; height: 100%; }\n" +
            "    .calendar-header-premium { background: var(--islamic-green); padding: 25px 35px; border-radius: 25px; color: white; display: flex; justify-content: space-between; align-items: center; box-shadow: 0 10px 30px rgba(0,0,0,0.1); margin-bottom: 20px; }\n" +
            "    .month-selector { display: flex; align-items: center; gap: 10px; background: rgba(255,255,255,0.1); padding: 6px; border-radius: 12px; }\n" +
            "    .month-btn { width: 32px; height: 32px; border-radius: 8px; border: none; background: transparent; color: white; cursor: pointer; display: flex; align-items: center; justify-content: center; transition: 0.2s; }\n" +
            "    .month-btn:hover { background: rgba(255,255,255,0.15); color: var(--accent); }\n" +
            "    .month-text { font-weight: 800; font-size: 1rem; min-width: 140px; text-align: center; }\n" +
            "\n" +
            "    .view-mode-selector { display: flex; gap: 4px; background: rgba(255,255,255,0.1); padding: 4px; border-radius: 12px; }\n" +
            "    .view-mode-btn { border: none; background: transparent; color: rgba(255,255,255,0.8); font-weight: 800; font-size: 0.85rem; padding: 6px 16px; border-radius: 8px; cursor: pointer; transition: 0.25s; }\n" +
            "    .view-mode-btn:hover { color: white; background: rgba(255,255,255,0.08); }\n" +
            "    .view-mode-btn.active { color: var(--primary, #0a5f5f); background: white; box-shadow: 0 4px 10px rgba(0,0,0,0.1); }\n" +
            "\n" +
            "    .stats-pill { text-align: left; border-left: 1px solid rgba(255,255,255,0.1); padding-left: 20px; }\n" +
            "    .stats-main { font-weight: 900; font-size: 1.4rem; line-height: 1; color: var(--accent); }\n" +
            "    .stats-sub { font-size: 0.7rem; font-weight: 700; opacity: 0.8; margin-top: 4px; }\n" +
            "\n" +
            "    .calendar-filters .filter-group { display: flex; align-items: center; gap: 10px; background: #f8fafc; padding: 0 15px; border-radius: 12px; border: 1px solid #e2e8f0; }\n" +
            "    .reset-btn { background: #f1f5f9; border: none; padding: 10px 20px; border-radius: 10px; font-weight: 800; color: #64748b; font-size: 0.8rem; cursor: pointer; transition: 0.2s; }\n" +
            "    .reset-btn:hover { background: #e2e8f0; color: #ef4444; }\n" +
            "\n" +
            "    /* Custom styles for SearchableSelect inside filter-group to make it borderless & transparent */\n" +
            "    .searchable-filter-group { min-width: 260px; position: relative; }\n" +
            "    .searchable-filter-group .ss-wrapper { width: 100%; }\n" +
            "    .searchable-filter-group .ss-trigger { border: none !important; background: transparent !important; padding: 0 !important; min-height: auto !important; height: 38px !important; box-shadow: none !important; }\n" +
            "    .searchable-filter-group .ss-trigger-open { border-radius: 12px !important; }\n" +
            "    .searchable-filter-group .ss-arrow { font-size: 0.8rem !important; }\n" +
            "\n" +
            "    .calendar-layout { display: flex; flex-direction: row; gap: 20px; flex: 1; min-height: 0; flex-wrap: wrap; align-items: stretch; }\n" +
            "    \n" +
            "    .calendar-grid-container { flex: 1 1 700px; min-width: 0; display: flex; flex-direction: column; background: white; border-radius: 20px; border: 1px solid #f1f5f9; box-shadow: 0 4px 15px rgba(0,0,0,0.02); overflow: hidden; }\n" +
            "    \n" +
            "    @media (min-width: 768px) {\n" +
            "        .calendar-grid-container { min-width: 700px; }\n" +
            "    }\n" +
            "\n" +
            "    .calendar-days-header { display: grid; grid-template-columns: repeat(7, 1fr); background: #f8fafc; border-bottom: 1px solid #f1f5f9; }\n" +
            "    .calendar-days-header div { padding: 12px 5px; text-align: center; font-weight: 800; color: #64748b; font-size: 0.75rem; }\n" +
            "\n" +
            "    .calendar-grid { display: grid; grid-template-columns: repeat(7, 1fr); flex: 1; min-height: 500px; }\n" +
            "    .calendar-day { border: 0.5px solid #f1f5f9; padding: 8px; min-width: 0; cursor: pointer; transition: 0.2s; background: white; position: relative; display: flex; flex-direction: column; }\n" +
            "    .calendar-day:hover { background: #f0fdfa; z-index: 5; box-shadow: inset 0 0 0 2px var(--islamic-green); }\n" +
            "    \n" +
            "    .calendar-day.other-month { background: #fcfcfc; opacity: 0.4; }\n" +
            "    .calendar-day.today { background: #f0fdfa; }\n" +
            "    .calendar-day.selected { background: #f0f9ff; box-shadow: inset 0 0 0 2px var(--primary); z-index: 6; }\n" +
            "    \n" +
            "    .day-number { font-weight: 900; color: #475569; font-size: 0.8rem; margin-bottom: 4px; }\n" +
            "    .calendar-day.today .day-number { background: var(--islamic-green); color: white; border-radius: 4px; padding: 2px 6px; width: fit-content; }\n" +
            "\n" +
            "    .day-sessions { display: flex; flex-direction: column; gap: 3px; overflow: hidden; }\n" +
            "    \n" +
            "    /* Session chips inside month view grid with color themes and transitions */\n" +
            "    .session-chip-mini { font-size: 0.6rem; font-weight: 800; padding: 3px 6px; border-radius: 6px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; max-width: 100%; display: flex; align-items: center; justify-content: space-between; gap: 4px; border-right: 3px solid; box-shadow: 0 1px 2px rgba(0,0,0,0.02); transition: 0.2s; }\n" +
            "    .session-chip-mini:hover { transform: scale(1.02); }\n" +
            "    .session-mini-time { font-size: 0.55rem; opacity: 0.9; font-weight: 900; flex-shrink: 0; }\n" +
            "    .session-mini-name { font-weight: 900; overflow: hidden; text-overflow: ellipsis; white-space: nowrap; flex: 1; text-align: right; }\n" +
            "\n" +
            "    .session-chip-mini.attended { background: #ecfdf5; color: #065f46; border-right-color: #10b981; }\n" +
            "    .session-chip-mini.absent { background: #fef2f2; color: #991b1b; border-right-color: #ef4444; }\n" +
            "    .session-chip-mini.scheduled { background: #eff6ff; color: #1e40af; border-right-color: #3b82f6; }\n" +
            "    .session-chip-mini.cancelled { background: #f8fafc; color: #475569; border-right-color: #94a3b8; }\n" +
            "    \n" +
            "    .calendar-sidebar { width: 380px; flex-shrink: 0; display: flex; flex-direction: column; border-radius: 20px; border: 1px solid #f1f5f9; background: white; overflow: hidden; }\n" +
            "\n" +
            "    /* Week view styles */\n" +
            "    .week-grid { display: grid; grid-template-columns: repeat(7, 1fr); gap: 10px; padding: 15px; background: #f8fafc; }\n" +
            "    .week-day { min-height: 480px; border-radius: 12px; border: 1px solid #e2e8f0 !important; background: white; display: flex; flex-direction: column; overflow: hidden; padding: 0 !important; }\n" +
            "    .week-day:hover { transform: translateY(-2px); box-shadow: 0 8px 20px rgba(0,0,0,0.05); }\n" +
            "    .day-number-header { display: flex; align-items: center; justify-content: space-between; padding: 10px 14px; background: #f1f5f9; border-bottom: 1px solid #e2e8f0; }\n" +
            "    .day-name-mini { font-weight: 800; color: #64748b; font-size: 0.75rem; }\n" +
            "    .day-num-val { font-weight: 900; color: #1e293b; font-size: 0.95rem; }\n" +
            "    .week-day.today .day-number-header { background: rgba(16, 185, 129, 0.1); }\n" +
            "    .week-day.today .day-num-val { background: var(--islamic-green); color: white; border-radius: 6px; padding: 2px 6px; }\n" +
            "    \n" +
            "    .vertical-sessions { display: flex; flex-direction: column; gap: 8px; padding: 12px; overflow-y: auto; flex: 1; min-height: 0; }\n" +
            "    .no-sessions-text { text-align: center; color: #94a3b8; font-size: 0.75rem; font-weight: 700; margin: 30px 0; font-style: italic; }\n" +
            "    \n" +
            "    /* Horizontal Row session chip to fit time & name comfortably next to each other */\n" +
            "    .session-chip-detailed { display: flex; flex-direction: row; align-items: center; justify-content: space-between; gap: 4px; padding: 6px 8px; border-radius: 8px; font-size: 0.7rem; font-weight: 800; border-right: 3px solid; text-align: right; cursor: pointer; transition: 0.2s; box-shadow: 0 1px 3px rgba(0,0,0,0.02); }\n" +
            "    .session-chip-detailed:hover { transform: scale(1.02); box-shadow: 0 4px 8px rgba(0,0,0,0.05); }\n" +
            "    \n" +
            "    .session-chip-detailed.attended { background: #ecfdf5; color: #065f46; border-right-color: #10b981; }\n" +
            "    .session-chip-detailed.absent { background: #fef2f2; color: #991b1b; border-right-color: #ef4444; }\n" +
            "    .session-chip-detailed.scheduled { background: #eff6ff; color: #1e40af; border-right-color: #3b82f6; }\n" +
            "    .session-chip-detailed.cancelled { background: #f8fafc; color: #475569; border-right-color: #94a3b8; }\n" +
            "    \n" +
            "    .session-chip-time { font-size: 0.65rem; opacity: 0.9; font-weight: 900; flex-shrink: 0; }\n" +
            "    .session-chip-name { font-weight: 900; overflow: hidden; text-overflow: ellipsis; white-space: nowrap; flex: 1; text-align: right; }\n" +
            "\n" +
            "    /* Day view timeline styles */\n" +
            "    .day-container { background: white; padding: 20px; display: flex; flex-direction: column; }\n" +
            "    .day-timeline-header { padding: 10px 0 20px; border-bottom: 2px solid #f1f5f9; margin-bottom: 20px; }\n" +
            "    .day-timeline-content { flex: 1; overflow-y: auto; padding-right: 5px; }\n" +
            "    \n" +
            "    .timeline-visual { display: flex; flex-direction: column; position: relative; padding-right: 20px; }\n" +
            "    .timeline-visual::before { content: \"\"; position: absolute; top: 0; bottom: 0; right: 86px; width: 2px; background: #e2e8f0; }\n" +
            "    \n" +
            "    .timeline-row { display: flex; align-items: center; margin-bottom: 15px; position: relative; }\n" +
            "    .timeline-time { width: 75px; text-align: left; padding-left: 10px; display: flex; flex-direction: column; gap: 4px; flex-shrink: 0; }\n" +
            "    .time-txt { font-weight: 900; color: var(--primary); font-size: 0.85rem; }\n" +
            "    .duration-txt { font-size: 0.65rem; font-weight: 800; color: #94a3b8; }\n" +
            "    \n" +
            "    .timeline-bar { width: 22px; display: flex; justify-content: center; position: relative; z-index: 2; flex-shrink: 0; margin-right: -12px; margin-left: 12px; }\n" +
            "    .timeline-node { width: 12px; height: 12px; border-radius: 50%; background: #cbd5e1; border: 3px solid white; box-shadow: 0 0 0 3px #cbd5e1; transition: 0.2s; }\n" +
            "    .timeline-node.attended { background: #10b981; box-shadow: 0 0 0 3px #dcfce7; }\n" +
            "    .timeline-node.absent { background: #ef4444; box-shadow: 0 0 0 3px #fee2e2; }\n" +
            "    .timeline-node.scheduled { background: #3b82f6; box-shadow: 0 0 0 3px #dbeafe; }\n" +
            "    .timeline-node.cancelled { background: #94a3b8; box-shadow: 0 0 0 3px #f1f5f9; }\n" +
            "    \n" +
            "    .timeline-card { flex: 1; background: white; border: 1px solid #e2e8f0; border-radius: 16px; padding: 15px 20px; transition: 0.25s; }\n" +
            "    .timeline-card:hover { transform: translateX(-4px); box-shadow: 0 8px 20px rgba(0,0,0,0.06); border-color: var(--primary-light); }\n" +
            "    \n" +
            "    .price-tag-large { font-weight: 900; color: var(--accent); font-size: 1.1rem; }\n" +
            "\n" +
            "    @media (max-width: 1200px) {\n" +
            "        .calendar-sidebar { width: 100%; height: auto; min-height: 400px; flex-grow: 1; }\n" +
            "    }\n" +
            "    .sidebar-header { padding: 25px; border-bottom: 1px solid #f1f5f9; background: white; }\n" +
            "    .sidebar-sessions-list { flex: 1; overflow-y: auto; padding: 15px; display: flex; flex-direction: column; gap: 12px; background: #f8fafc; }\n" +
            "\n" +
            "    .session-item-card { background: white; padding: 18px; border-radius: 20px; border: 1px solid #f1f5f9; display: flex; gap: 15px; position: relative; transition: 0.3s cubic-bezier(0.4, 0, 0.2, 1); }\n" +
            "    .session-item-card:hover { transform: translateY(-3px); box-shadow: 0 10px 25px rgba(0,0,0,0.05); border-color: var(--primary-light); }\n" +
            "    \n" +
            "    .session-card-left { display: flex; flex-direction: column; gap: 8px; align-items: center; border-left: 1px solid #f1f5f9; padding-left: 15px; min-width: 80px; }\n" +
            "    .session-time-bubble { font-weight: 900; color: var(--primary); font-size: 1rem; background: #f8fafc; padding: 4px 10px; border-radius: 8px; }\n" +
            "    \n" +
            "    .session-card-info { flex: 1; display: flex; flex-direction: column; gap: 4px; }\n" +
            "    .session-card-info .student-name { font-weight: 900; color: var(--text-primary); font-size: 0.95rem; }\n" +
            "    .session-card-info .teacher-name { font-weight: 700; color: #64748b; font-size: 0.8rem; }\n" +
            "    \n" +
            "    .session-footer { display: flex; justify-content: space-between; align-items: center; margin-top: 10px; padding-top: 10px; border-top: 1px dashed #f1f5f9; }\n" +
            "    .session-footer span { font-size: 0.75rem; font-weight: 800; color: #94a3b8; }\n" +
            "    .price-tag { color: var(--accent) !important; font-size: 0.85rem !important; }\n" +
            "\n" +
            "    .session-status-tag { font-size: 0.6rem; font-weight: 900; padding: 3px 8px; border-radius: 10px; text-transform: uppercase; }\n" +
            "    .session-status-tag.attended { background: #dcfce7; color: #166534; }\n" +
            "    .session-status-tag.absent { background: #fee2e2; color: #991b1b; }\n" +
            "    .session-status-tag.scheduled { background: #e0e7ff; color: #3730a3; }\n" +
            "    .session-status-tag.cancelled { background: #f1f5f9; color: #475569; }\n" +
            "</style>";

        /// <summary>
        /// CalendarDayModel is one grid cell: the cell's date at midnight, whether it falls in
        /// ViewDate's month, and the filtered sessions on that date. BuildCalendar rebuilds all of
        /// them on each change.
        /// </summary>
        public class CalendarDayModel
        {
            public DateTime Date { get; set; }
            public bool IsCurrentMonth { get; set; }
            public List<ClassSession> Sessions { get; set; } = new();
        }
    }
}
