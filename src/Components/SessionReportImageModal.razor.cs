/*
 * Renders a modal holding a printable, right-to-left lesson report for one student, either for a
 * single class session or for a list of sessions over a date range, and lets the user save it as
 * an image. On each parameter pass, OnParametersSetAsync loads branding and footer settings, works
 * out which student the report is about, and loads that student and a subscription into fields.
 * BuildRenderTree draws the report only while IsVisible is true, reading those fields together
 * with the parameters. After a render that includes the terms link, OnAfterRenderAsync asks
 * JavaScript to draw a QR code into the footer. The download button passes the capture container's
 * element id to JavaScript to export it.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using DalmeRex.Data.Context;
using DalmeRex.Data.Models;
using DalmeRex.Services;
using System.Threading.Tasks;

namespace DalmeRex.Components
{
    /// <summary>
    /// A modal whose markup is built by hand in BuildRenderTree. The parent drives it through
    /// IsVisible and the report parameters and is told about closing through OnClose. The component
    /// itself never changes IsVisible.
    /// </summary>
    public class SessionReportImageModal : ComponentBase
    {
        /// <summary>
        /// Used for the two JavaScript calls: drawing the QR code and exporting the report element
        /// as an image.
        /// </summary>
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
        [Inject] private SubscriptionService SubService { get; set; } = null!;
        /// <summary>
        /// Supplies the academy branding, contact data and footer switches that
        /// OnParametersSetAsync copies into fields.
        /// </summary>
        [Inject] private SettingsService SettingsService { get; set; } = null!;
        [Inject] private SecurityService SecurityService { get; set; } = null!;

        /// <summary>
        /// When false, BuildRenderTree emits nothing and OnParametersSetAsync loads nothing. The
        /// change from false to true is what marks a newly opened report.
        /// </summary>
        [Parameter]
        public bool IsVisible { get; set; }

        /// <summary>
        /// The session shown by a single-lesson report, and ignored when IsPeriodReport is true. It
        /// can also supply the student id, a preloaded Student, a subscription id and a duration.
        /// </summary>
        [Parameter]
        public ClassSession? Session { get; set; }

        /// <summary>
        /// Selects the layout: true shows the table of PeriodSessions with the FromDate to ToDate
        /// range, false shows the details of Session.
        /// </summary>
        [Parameter]
        public bool IsPeriodReport { get; set; }

        /// <summary>
        /// Sessions listed in a period report. Their order here doesn't decide the table order,
        /// since rendering sorts them by date, but it does decide which session is used as a
        /// fallback for the student and the lesson duration.
        /// </summary>
        [Parameter]
        public List<ClassSession> PeriodSessions { get; set; } = new List<ClassSession>();

        /// <summary>
        /// FromDate and ToDate are only printed in the header of a period report; PeriodSessions
        /// are not filtered by them here.
        /// </summary>
        [Parameter]
        public DateTime FromDate { get; set; }

        [Parameter]
        public DateTime ToDate { get; set; }

        /// <summary>
        /// Explicit student id. Zero or less counts as not given, and the id is then taken from the
        /// sessions.
        /// </summary>
        [Parameter]
        public int StudentId { get; set; }

        /// <summary>
        /// Invoked by the close button. Hiding the modal is left to the parent, which does it by
        /// setting IsVisible to false.
        /// </summary>
        [Parameter]
        public EventCallback OnClose { get; set; }

        /// <summary>
        /// The student the report is about, set in OnParametersSetAsync either from a Student
        /// carried on a session or from the database. Null prints placeholder labels in the student
        /// box and a generic name in the download file name.
        /// </summary>
        private Student? student;
        /// <summary>
        /// Subscription shown in the report: the one linked to the single session when it has one,
        /// otherwise the student's subscription with the latest PaymentDate. Null switches the
        /// subscription box to its no-subscription text and the duration fallback.
        /// </summary>
        private Subscription? latestSub;

        /// <summary>
        /// Default branding used until settings load. A non-null settings object overwrites every
        /// branding and footer field below.
        /// </summary>
        private string academyName = "أكاديمية النور";
        private string academyDescription = "لعلوم القرآن واللغة";
        /// <summary>
        /// Logo and stamp are put directly into an img src, so they hold complete data URLs. An
        /// empty value draws the built-in SVG logo or the drawn circular stamp instead.
        /// </summary>
        private string logoBase64 = "";
        private string stampBase64 = "";
        private string commercialReg = "";
        private string taxReg = "";
        private string academyPhone = "";
        private string academyEmail = "";
        private string termsContent = "";
        private string termsLink = "";

        /// <summary>
        /// Visibility seen in the previous parameter pass. Comparing it with IsVisible detects the
        /// modal being opened.
        /// </summary>
        private bool wasVisible = false;
        /// <summary>
        /// Set by OnParametersSetAsync when the next render will contain the QR container.
        /// OnAfterRenderAsync clears it and draws the code once.
        /// </summary>
        private bool shouldGenerateQr = false;

        /// <summary>
        /// Footer switches derived from settings. They all stay false if settings never load, and
        /// the footer block is then left out.
        /// </summary>
        private bool showReg;
        private bool showPhone;
        private bool showEmail;
        private bool showTerms;

        /// <summary>
        /// Shared inline style of the three label-and-value boxes in the single-lesson details.
        /// </summary>
        private const string InfoBoxStyle = "background:white; border:1px solid #f1f5f9; padding:10px 15px; border-radius:12px; display:flex; justify-content:space-between; align-items:center;";

        /// <summary>
        /// Each Open and Add call carries a sequence number that Blazor's diffing uses to match
        /// output between renders, so a number stays tied to its call site. New calls need unused
        /// numbers, and an existing number should not be moved to a different call. The same
        /// numbers repeat inside the row loop, which is allowed.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Hidden means no elements at all, not a hidden element, so the capture container and
            // QR container exist only while the modal is open.
            if (!IsVisible)
            {
                return;
            }

            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "modal-overlay");
            __builder.AddAttribute(2, "style", "z-index: 9999; position: fixed; top: 0; left: 0; width: 100%; height: 100%; background: rgba(15, 23, 42, 0.6); backdrop-filter: blur(8px); display: flex; align-items: center; justify-content: center; overflow-y: auto; padding: 20px;");
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "modal-content animate-up");
            __builder.AddAttribute(5, "style", "max-width:750px; width:100%; padding: 0; background:none; border:none; box-shadow:none; margin: auto;");

            // Capture area
            __builder.OpenElement(6, "div");
            // Download passes this id to JavaScript. Everything inside this div ends up in the
            // saved image. The action buttons come after it and stay out of the image.
            __builder.AddAttribute(7, "id", "report-capture-container");
            __builder.AddAttribute(8, "style", "padding: 3rem; background: white; border-radius:30px; box-shadow:0 20px 60px rgba(15,23,42,0.15); border:1px solid #f1f5f9; position:relative; overflow:hidden; direction: rtl; color:#1e293b; font-family:inherit;");
            // Two faint decorative circles placed partly outside the container. The container's
            // overflow:hidden clips them to its rounded edge.
            __builder.AddMarkupContent(9, "<div style=\"position:absolute; top:-40px; right:-40px; width:160px; height:160px; background:var(--primary); opacity:0.04; border-radius:50%;\"></div>\n<div style=\"position:absolute; bottom:-40px; left:-40px; width:160px; height:160px; background:var(--accent); opacity:0.04; border-radius:50%;\"></div>\n");

            // Header
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "style", "display:flex; justify-content:space-between; align-items:flex-start; margin-bottom:2.5rem; border-bottom:2px solid #f8fafc; padding-bottom:1.5rem;");
            __builder.OpenElement(12, "div");
            __builder.AddAttribute(13, "style", "display:flex; align-items:center; gap:15px;");
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "style", "width:70px; height:70px; background:white; border-radius:16px; display:flex; align-items:center; justify-content:center; overflow:hidden; border: 2px solid #e2e8f0; padding: 6px; box-shadow: 0 8px 20px rgba(0,0,0,0.04); flex-shrink:0;");
            // An empty logo value falls back to an inline SVG icon drawn in the primary colour.
            if (!string.IsNullOrEmpty(logoBase64))
            {
                __builder.OpenElement(16, "img");
                __builder.AddAttribute(17, "src", logoBase64);
                __builder.AddAttribute(18, "style", "width:100%; height:100%; object-fit:contain;");
                __builder.CloseElement();
            }
            else
            {
                __builder.AddMarkupContent(19, "<svg width=\"36\" height=\"36\" viewBox=\"0 0 24 24\" style=\"color:var(--primary);\"><path d=\"M12 3L1 9l11 6 9-4.91V17h2V9L12 3z\" fill=\"currentColor\"></path></svg>");
            }
            __builder.CloseElement();
            __builder.OpenElement(21, "div");
            __builder.OpenElement(22, "h3");
            __builder.AddAttribute(23, "style", "margin:0; font-weight:700; color:var(--primary); font-size:1.5rem;");
            // Academy name from settings, or the default before settings load. The issuance note
            // and the drawn stamp reuse it.
            __builder.AddContent(24, academyName);
            __builder.CloseElement();
            __builder.OpenElement(26, "p");
            __builder.AddAttribute(27, "style", "margin:4px 0 0 0; font-size:0.8rem; color:var(--accent); font-weight:700;");
            // The subtitle differs by report type: one text for a period report and another for a
            // single-lesson evaluation.
            __builder.AddContent(28, IsPeriodReport ? "تقرير المتابعة والتحصيل الدوري" : "تقرير تقييم الحلقة الفردي");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.OpenElement(30, "div");
            __builder.AddAttribute(31, "style", "text-align:left; direction: ltr;");
            // Large faint watermark word. It is set left-to-right so it aligns to the left edge of
            // the right-to-left page.
            __builder.AddMarkupContent(32, "<h2 style=\"margin:0; font-weight:900; color:var(--primary); opacity:0.08; font-size:2.2rem; letter-spacing:-1px; line-height:1;\">REPORT</h2>");
            __builder.OpenElement(33, "div");
            __builder.AddAttribute(34, "style", "font-weight:800; color:#64748b; font-size:0.8rem; margin-top:8px; direction: rtl;");
            __builder.AddMarkupContent(35, "التاريخ: ");
            // The printed date is the day of rendering, not a session date, formatted day first
            // with two-digit day and month.
            __builder.AddContent(36, DateTime.Today.ToString("dd/MM/yyyy"));
            __builder.CloseElement();
            // Only a period report prints its range, using FromDate and ToDate exactly as passed
            // in.
            if (IsPeriodReport)
            {
                __builder.OpenElement(37, "div");
                __builder.AddAttribute(38, "style", "font-weight:700; color:#64748b; font-size:0.75rem; direction: rtl; margin-top:2px;");
                __builder.AddMarkupContent(39, "الفترة: من ");
                __builder.AddContent(40, FromDate.ToString("dd/MM/yyyy"));
                __builder.AddMarkupContent(41, " إلى ");
                __builder.AddContent(42, ToDate.ToString("dd/MM/yyyy"));
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();

            // Student and subscription info
            __builder.OpenElement(44, "div");
            __builder.AddAttribute(45, "style", "display:grid; grid-template-columns: 1fr 1fr; gap:15px; margin-bottom:2rem;");
            __builder.OpenElement(46, "div");
            __builder.AddAttribute(47, "style", "background:#f8fafc; border:1px solid #f1f5f9; padding:15px 20px; border-radius:20px; text-align:right;");
            __builder.AddMarkupContent(48, "<span style=\"font-size:0.7rem; font-weight:800; color:#64748b; display:block; margin-bottom:5px;\">بيانات الطالب</span>");
            __builder.OpenElement(49, "div");
            __builder.AddAttribute(50, "style", "font-size:1.05rem; font-weight:900; color:var(--primary); margin-bottom:5px;");
            // A null student, before or without a successful lookup, prints the placeholder text
            // instead of a name.
            __builder.AddContent(51, student?.FullName ?? "غير محدد");
            __builder.CloseElement();
            __builder.OpenElement(53, "div");
            __builder.AddAttribute(54, "style", "font-size:0.78rem; font-weight:700; color:#475569;");
            __builder.AddMarkupContent(55, "المستوى: ");
            __builder.AddContent(56, student?.CurrentLevel ?? "غير محدد");
            __builder.AddMarkupContent(57, " (أتم حفظ ");
            // MemorizedJuz is printed as text. With no student the count shows as 0.
            __builder.AddContent(58, student?.MemorizedJuz ?? "0");
            __builder.AddMarkupContent(59, " جزء)");
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.OpenElement(61, "div");
            __builder.AddAttribute(62, "style", "background:#f8fafc; border:1px solid #f1f5f9; padding:15px 20px; border-radius:20px; text-align:right;");
            __builder.AddMarkupContent(63, "<span style=\"font-size:0.7rem; font-weight:800; color:#64748b; display:block; margin-bottom:5px;\">معلومات الاشتراك والمدة</span>");
            // With a subscription, its session count and minutes are printed as stored, so a
            // stored zero prints as zero. The duration fallback chain applies only in the else
            // branch.
            if (latestSub != null)
            {
                __builder.OpenElement(64, "div");
                __builder.AddAttribute(65, "style", "font-size:1rem; font-weight:800; color:#0f172a; margin-bottom:5px;");
                __builder.AddMarkupContent(66, "باقة اشتراك: ");
                __builder.AddContent(67, latestSub.TotalSessions);
                __builder.AddMarkupContent(68, " حلقة");
                __builder.CloseElement();
                __builder.OpenElement(70, "div");
                __builder.AddAttribute(71, "style", "font-size:0.78rem; font-weight:700; color:#475569;");
                __builder.AddMarkupContent(72, "مدة الحصة: ");
                __builder.AddContent(73, latestSub.SessionDurationMinutes);
                __builder.AddMarkupContent(74, " دقيقة");
                __builder.CloseElement();
            }
            else
            {
                __builder.AddMarkupContent(75, "<div style=\"font-size:0.95rem; font-weight:800; color:#94a3b8; margin-bottom:5px;\">لا يوجد اشتراك نشط مسجل</div>");
                __builder.OpenElement(76, "div");
                __builder.AddAttribute(77, "style", "font-size:0.78rem; font-weight:700; color:#475569;");
                __builder.AddMarkupContent(78, "مدة الحصة الافتراضية: ");
                // latestSub is null here, so the helper's first step is skipped and the value
                // comes from the sessions or the 60-minute default.
                __builder.AddContent(79, GetEffectiveSessionDurationMinutes());
                __builder.AddMarkupContent(80, " دقيقة");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();

            // At most one body section is drawn: the period table when IsPeriodReport is true,
            // otherwise the single-lesson details if Session is set. A single-lesson report with
            // no Session shows neither.
            if (IsPeriodReport)
            {
                __builder.OpenElement(81, "div");
                __builder.AddAttribute(82, "style", "margin-bottom:2rem;");
                __builder.OpenElement(83, "div");
                __builder.AddAttribute(84, "style", "display:flex; justify-content:space-between; align-items:center; margin-bottom:15px; border-bottom:1.5px solid #f1f5f9; padding-bottom:8px;");
                __builder.AddMarkupContent(85, "<h5 style=\"font-weight:900; color:var(--primary); margin:0; font-size:0.95rem; display:flex; align-items:center; gap:8px;\"><svg width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.5\"><path d=\"M12 2l3.09 6.26L22 9.27l-5 4.87 1.18 6.88L12 17.77l-6.18 3.25L7 14.14 2 9.27l6.91-1.01L12 2z\"></path></svg>\n كشف إنجاز وتقييمات الحصص بالفترة\n</h5>");
                __builder.OpenElement(86, "div");
                __builder.AddAttribute(87, "style", "background:#fffbeb; padding:4px 12px; border-radius:12px; border:1px solid #fef3c7; display:flex; align-items:center; gap:5px; font-size:0.8rem; font-weight:800; color:#b45309;");
                __builder.AddMarkupContent(88, "<span>متوسط التقييم العام:</span>");
                // The average counts only rated sessions, so unrated ones don't pull it down as
                // zeros. Example: ratings 4, 5 and one null give (4+5)/2 = 4.5, printed with one
                // decimal in the current culture. With no rated session it prints 0.0. The average
                // covers every period session, not just the twelve listed in the table.
                var ratedSessions = PeriodSessions.Where(s => s.StarRating.HasValue).ToList();
                double averageRating = ratedSessions.Any() ? ratedSessions.Average(s => s.StarRating!.Value) : 0d;
                __builder.OpenElement(89, "span");
                __builder.AddContent(90, averageRating.ToString("N1"));
                __builder.AddMarkupContent(91, " ★");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();

                __builder.OpenElement(93, "div");
                __builder.AddAttribute(94, "style", "background:#fafafa; border-radius:20px; border:1px solid #f1f5f9; overflow:hidden;");
                __builder.OpenElement(95, "table");
                __builder.AddAttribute(96, "style", "width:100%; border-collapse:collapse; font-size:0.8rem; text-align:right;");
                __builder.AddMarkupContent(97, "<thead style=\"background:#f1f5f9;\"><tr><th style=\"padding:10px; width:80px;\">التاريخ</th>\n<th style=\"padding:10px; width:150px;\">الموضوع / الدرس</th>\n<th style=\"padding:10px; width:90px; text-align:center;\">التقييم</th>\n<th style=\"padding:10px;\">تقرير الأداء والملاحظات</th></tr></thead>");
                __builder.OpenElement(98, "tbody");
                // Sessions are sorted by SessionDate ascending into a new list, leaving the
                // PeriodSessions parameter itself untouched.
                var orderedSessions = PeriodSessions.OrderBy(s => s.SessionDate).ToList();
                // An empty list produces one row spanning all four columns with a no-sessions
                // message instead of data rows.
                if (!orderedSessions.Any())
                {
                    __builder.AddMarkupContent(99, "<tr><td colspan=\"4\" style=\"padding:30px; text-align:center; color:#94a3b8; font-weight:700;\">لم يتم تحديد أي حصص لتضمينها في هذا التقرير.</td></tr>");
                }
                else
                {
                    // Only the earliest twelve sessions by date are listed. A note under the table
                    // says so when the list is longer.
                    foreach (var periodSession in orderedSessions.Take(12))
                    {
                        __builder.OpenElement(100, "tr");
                        __builder.AddAttribute(101, "style", "border-bottom:1px solid #f1f5f9; background:white;");
                        __builder.OpenElement(102, "td");
                        __builder.AddAttribute(103, "style", "padding:10px; font-weight:700; color:#475569; white-space:nowrap; direction: ltr; unicode-bidi: isolate; text-align: right;");
                        // Only the date part is shown per row. The left-to-right direction with
                        // isolation keeps day, month and year in order inside the right-to-left
                        // table.
                        __builder.AddContent(104, periodSession.SessionDate.ToString("dd/MM/yyyy"));
                        __builder.CloseElement();
                        __builder.OpenElement(106, "td");
                        __builder.AddAttribute(107, "style", "padding:10px; font-weight:700; color:var(--primary); direction: rtl; unicode-bidi: isolate;");
                        __builder.AddContent(108, periodSession.Topic);
                        __builder.CloseElement();
                        __builder.OpenElement(110, "td");
                        __builder.AddAttribute(111, "style", "padding:10px; text-align:center; color:#d4af37; font-size:0.9rem; white-space:nowrap;");
                        // A rating r prints r filled stars, then 5 − r empty ones; for example, 3
                        // gives ★★★☆☆. The rating must be between 0 and 5, because
                        // Enumerable.Repeat rejects a negative count. A missing rating prints a
                        // dash.
                        if (periodSession.StarRating.HasValue)
                        {
                            __builder.AddContent(112, string.Concat(Enumerable.Repeat("★", periodSession.StarRating.Value)));
                            __builder.AddContent(113, string.Concat(Enumerable.Repeat("☆", 5 - periodSession.StarRating.Value)));
                        }
                        else
                        {
                            __builder.AddMarkupContent(114, "<span>—</span>");
                        }
                        __builder.CloseElement();
                        __builder.OpenElement(116, "td");
                        __builder.AddAttribute(117, "style", "padding:10px; color:#475569; font-size:0.75rem; line-height:1.4;");
                        // The report text goes in through AddContent, so it is HTML-encoded and
                        // shown as plain text. A null or empty report leaves the cell blank.
                        __builder.AddContent(118, periodSession.StudentReport);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                // Compared against the full sorted count, so the note appears once there is a
                // thirteenth session.
                if (orderedSessions.Count > 12)
                {
                    __builder.AddMarkupContent(119, "<div style=\"font-size:0.7rem; color:#94a3b8; text-align:center; margin-top:8px; font-style:italic;\">* تم عرض أول 12 حلقة فقط لتنظيم حجم التقرير.</div>");
                }
                __builder.CloseElement();
            }
            else if (Session != null)
            {
                // Single-lesson details, all read from the Session parameter.
                __builder.OpenElement(120, "div");
                __builder.AddAttribute(121, "style", "margin-bottom:2rem; background:#fafafa; border:1px solid #f1f5f9; padding:25px; border-radius:20px; display:grid; gap:15px; text-align:right;");
                __builder.AddMarkupContent(122, "<h5 style=\"font-weight:900; color:var(--primary); margin:0 0 5px 0; font-size:0.95rem; border-bottom:1.5px solid #f1f5f9; padding-bottom:8px; display:flex; align-items:center; gap:8px;\"><svg width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.5\"><path d=\"M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8z\"></path><polyline points=\"14 2 14 8 20 8\"></polyline><line x1=\"16\" y1=\"13\" x2=\"8\" y2=\"13\"></line><line x1=\"16\" y1=\"17\" x2=\"8\" y2=\"17\"></line><polyline points=\"10 9 9 9 8 9\"></polyline></svg>\n تفاصيل أداء الحصة الفردية\n</h5>");

                __builder.OpenElement(123, "div");
                __builder.AddAttribute(124, "style", "display:grid; grid-template-columns: 1.2fr 1fr; gap:15px;");
                __builder.OpenElement(125, "div");
                __builder.AddAttribute(126, "class", "receipt-info-box-v2");
                __builder.AddAttribute(127, "style", InfoBoxStyle);
                __builder.AddMarkupContent(128, "<label style=\"font-size: 0.75rem; font-weight: 800; color: #64748b;\">تاريخ ووقت الحلقة:</label>");
                __builder.OpenElement(129, "div");
                __builder.AddAttribute(130, "class", "value");
                __builder.AddAttribute(131, "style", "font-weight:900; color:var(--primary);");
                // Shows date and time on a 12-hour clock. The AM/PM designator comes from the
                // current culture.
                __builder.AddContent(132, Session.SessionDate.ToString("dd/MM/yyyy - hh:mm tt"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.OpenElement(134, "div");
                __builder.AddAttribute(135, "class", "receipt-info-box-v2");
                __builder.AddAttribute(136, "style", InfoBoxStyle);
                __builder.AddMarkupContent(137, "<label style=\"font-size: 0.75rem; font-weight: 800; color: #64748b;\">المعلم:</label>");
                __builder.OpenElement(138, "div");
                __builder.AddAttribute(139, "class", "value");
                __builder.AddAttribute(140, "style", "font-weight:900; color:var(--primary);");
                // A session without a loaded Teacher prints the placeholder instead of a name.
                __builder.AddContent(141, Session.Teacher?.FullName ?? "غير محدد");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();

                __builder.OpenElement(143, "div");
                __builder.AddAttribute(144, "class", "receipt-info-box-v2");
                __builder.AddAttribute(145, "style", InfoBoxStyle);
                __builder.AddMarkupContent(146, "<label style=\"font-size: 0.75rem; font-weight: 800; color: #64748b;\">موضوع الدرس:</label>");
                __builder.OpenElement(147, "div");
                __builder.AddAttribute(148, "class", "value");
                __builder.AddAttribute(149, "style", "font-weight:900; color:var(--primary);");
                __builder.AddContent(150, Session.Topic);
                __builder.CloseElement();
                __builder.CloseElement();

                __builder.OpenElement(152, "div");
                __builder.AddAttribute(153, "style", "background:white; border:1px solid #f1f5f9; padding:15px; border-radius:12px; text-align:center;");
                __builder.AddMarkupContent(154, "<label class=\"premium-label\" style=\"text-align:center; display:block; font-size:0.75rem; margin-bottom:5px;\">تقييم أداء الحصة</label>");
                __builder.OpenElement(155, "div");
                __builder.AddAttribute(156, "style", "color:#d4af37; font-size:1.8rem; direction:ltr; margin:5px 0;");
                // Same star rule as the table rows, but a missing rating prints an explanatory
                // line instead of a dash.
                if (Session.StarRating.HasValue)
                {
                    __builder.AddContent(157, string.Concat(Enumerable.Repeat("★", Session.StarRating.Value)));
                    __builder.AddContent(158, string.Concat(Enumerable.Repeat("☆", 5 - Session.StarRating.Value)));
                }
                else
                {
                    __builder.AddMarkupContent(159, "<span style=\"color:#94a3b8; font-size:0.85rem; font-style:italic;\">لا يوجد تقييم بالنجوم</span>");
                }
                __builder.CloseElement();
                __builder.CloseElement();

                __builder.OpenElement(161, "div");
                __builder.AddAttribute(162, "style", "background:white; border:1px solid #f1f5f9; padding:15px; border-radius:12px;");
                __builder.AddMarkupContent(163, "<label class=\"premium-label\" style=\"font-size:0.75rem; margin-bottom:5px;\">تقرير الأداء والملاحظات:</label>");
                __builder.OpenElement(164, "p");
                __builder.AddAttribute(165, "style", "margin:5px 0 0 0; color:#475569; font-size:0.85rem; line-height:1.6; font-weight:600;");
                // Both null and empty report text fall back to a fixed no-notes message.
                __builder.AddContent(166, string.IsNullOrEmpty(Session.StudentReport) ? "لا توجد ملاحظات مكتوبة للحصة." : Session.StudentReport);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }

            // Academy contact and terms footer
            if (showReg || showPhone || showEmail || showTerms)
            {
                // The block appears when any switch is on. Each item inside also needs a non-empty
                // value, so a switch alone prints nothing.
                __builder.OpenElement(167, "div");
                __builder.AddAttribute(168, "style", "border-top:1.5px dashed #e2e8f0; margin-top:2rem; padding-top:1.5rem; display:flex; justify-content:space-between; align-items:flex-start; gap:20px; direction:rtl; text-align:right;");
                __builder.OpenElement(169, "div");
                __builder.AddAttribute(170, "style", "flex:1; display:flex; flex-direction:column; gap:8px;");
                if (showReg || showPhone || showEmail)
                {
                    __builder.OpenElement(171, "div");
                    __builder.AddAttribute(172, "style", "display:flex; flex-wrap:wrap; gap:15px; font-size:0.75rem; font-weight:800; color:var(--primary);");
                    // The registration switch covers both the commercial and the tax number. Each
                    // one is printed only when it has a value.
                    if (showReg && !string.IsNullOrEmpty(commercialReg))
                    {
                        __builder.OpenElement(173, "span");
                        __builder.AddMarkupContent(174, "سجل تجاري: ");
                        __builder.AddContent(175, commercialReg);
                        __builder.CloseElement();
                    }
                    if (showReg && !string.IsNullOrEmpty(taxReg))
                    {
                        __builder.OpenElement(176, "span");
                        __builder.AddMarkupContent(177, "بطاقة ضريبية: ");
                        __builder.AddContent(178, taxReg);
                        __builder.CloseElement();
                    }
                    if (showPhone && !string.IsNullOrEmpty(academyPhone))
                    {
                        __builder.OpenElement(179, "span");
                        __builder.AddAttribute(180, "style", "display:inline-flex; align-items:center; gap:4px;");
                        __builder.AddMarkupContent(181, "<svg width=\"10\" height=\"10\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"3\" stroke-linecap=\"round\" stroke-linejoin=\"round\" style=\"vertical-align: middle;\"><path d=\"M22 16.92v3a2 2 0 0 1-2.18 2 19.79 19.79 0 0 1-8.63-3.07 19.5 19.5 0 0 1-6-6 19.79 19.79 0 0 1-3.07-8.67A2 2 0 0 1 4.11 2h3a2 2 0 0 1 2 1.72 12.84 12.84 0 0 0 .7 2.81 2 2 0 0 1-.45 2.11L8.09 9.91a16 16 0 0 0 6 6l1.27-1.27a2 2 0 0 1 2.11-.45 12.84 12.84 0 0 0 2.81.7A2 2 0 0 1 22 16.92z\"></path></svg>هاتف: ");
                        __builder.AddContent(182, academyPhone);
                        __builder.CloseElement();
                    }
                    if (showEmail && !string.IsNullOrEmpty(academyEmail))
                    {
                        __builder.OpenElement(183, "span");
                        __builder.AddAttribute(184, "style", "display:inline-flex; align-items:center; gap:4px;");
                        __builder.AddMarkupContent(185, "<svg width=\"10\" height=\"10\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"3\" stroke-linecap=\"round\" stroke-linejoin=\"round\" style=\"vertical-align: middle;\"><path d=\"M4 4h16c1.1 0 2 .9 2 2v12c0 1.1-.9 2-2 2H4c-1.1 0-2-.9-2-2V6c0-1.1.9-2 2-2z\"></path><polyline points=\"22,6 12,13 2,6\"></polyline></svg>بريد: ");
                        __builder.AddContent(186, academyEmail);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                // Terms text is encoded by AddContent, so any markup in the setting shows as
                // literal text.
                if (showTerms && !string.IsNullOrEmpty(termsContent))
                {
                    __builder.OpenElement(187, "div");
                    __builder.AddAttribute(188, "style", "font-size:0.7rem; line-height:1.5; color:var(--text-secondary);");
                    __builder.AddMarkupContent(189, "<strong style=\"color:var(--primary);\">إشعار:</strong> ");
                    __builder.AddContent(190, termsContent);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                // Uses the same condition that sets shouldGenerateQr, so the container is present
                // in the render after which JavaScript fills it. The div is emitted empty.
                if (showTerms && !string.IsNullOrEmpty(termsLink))
                {
                    __builder.AddMarkupContent(191, "<div style=\"display:flex; flex-direction:column; align-items:center; gap:5px; min-width:85px;\"><div id=\"report-qrcode-container\" style=\"width:80px; height:80px; background:white; padding:4px; border:1px solid #e2e8f0; border-radius:8px;\"></div>\n<span style=\"font-size:0.6rem; font-weight:700; color:var(--accent); text-align:center; word-break:break-all; max-width:90px;\">مسح للتحقق</span></div>");
                }
                __builder.CloseElement();
            }

            // Issuance note and stamp
            __builder.OpenElement(192, "div");
            __builder.AddAttribute(193, "style", "display:flex; justify-content:space-between; align-items:flex-end; border-top:1px solid #f1f5f9; padding-top:1.5rem;");
            __builder.OpenElement(194, "div");
            __builder.AddAttribute(195, "style", "text-align:right; font-size:0.7rem; color:#64748b; font-style:italic; max-width: 60%;");
            // The issuance sentence names the academy and its description as loaded from settings,
            // or the defaults.
            __builder.AddMarkupContent(196, "\n تم إصدار هذا التقرير إلكترونياً من ");
            __builder.AddContent(197, academyName);
            __builder.AddContent(198, " ");
            __builder.AddContent(199, academyDescription);
            __builder.AddMarkupContent(200, " لتوضيح مدى تحصيل ومتابعة أداء الطالب.\n");
            __builder.CloseElement();
            __builder.OpenElement(202, "div");
            __builder.AddAttribute(203, "style", "text-align:center;");
            // A stamp image from settings replaces the drawn circular stamp, which otherwise
            // repeats the academy name over a badge icon.
            if (!string.IsNullOrEmpty(stampBase64))
            {
                __builder.OpenElement(204, "div");
                __builder.AddAttribute(205, "style", "width:105px; height:105px; display:flex; align-items:center; justify-content:center;");
                __builder.OpenElement(206, "img");
                __builder.AddAttribute(207, "src", stampBase64);
                __builder.AddAttribute(208, "style", "width:100%; height:100%; object-fit:contain; opacity:0.85;");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(209, "div");
                __builder.AddAttribute(210, "style", "width:100px; height:100px; border:4px double var(--accent); border-radius:50%; display:flex; flex-direction:column; align-items:center; justify-content:center; opacity:0.8; color:var(--accent); background: rgba(251, 191, 36, 0.05);");
                __builder.OpenElement(211, "div");
                __builder.AddAttribute(212, "style", "font-size:0.7rem; font-weight:900;");
                __builder.AddContent(213, academyName);
                __builder.CloseElement();
                __builder.AddMarkupContent(215, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"currentColor\"><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4zm-2 16l-4-4 1.41-1.41L10 14.17l6.59-6.59L18 9l-8 8z\"></path></svg>");
                __builder.AddMarkupContent(216, "<div style=\"font-size:0.55rem; font-weight:800;\">معتمد رسميًا</div>");
                __builder.CloseElement();
            }
            __builder.AddMarkupContent(217, "<div style=\"margin-top:10px; font-weight:900; font-size:0.8rem; color:var(--primary);\">توقيع الإدارة</div>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            // Actions
            __builder.OpenElement(219, "div");
            // These buttons sit outside report-capture-container, so they are never part of the
            // exported image.
            __builder.AddAttribute(220, "style", "display:flex; gap:12px; margin-top:20px; direction: rtl;");
            __builder.OpenElement(221, "button");
            // Download runs as an async event callback. Blazor re-renders the component after it
            // completes.
            __builder.AddAttribute(222, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Download));
            __builder.AddAttribute(223, "class", "btn-premium");
            __builder.AddAttribute(224, "style", "flex:2; background:var(--primary); color:white; display:flex; align-items:center; justify-content:center; gap:10px; box-shadow:0 10px 20px rgba(0,0,0,0.1); height: 48px; border-radius: 15px;");
            __builder.AddMarkupContent(225, "<svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v4\"></path><polyline points=\"7 10 12 15 17 10\"></polyline><line x1=\"12\" y1=\"15\" x2=\"12\" y2=\"3\"></line></svg>\n تحميل التقرير كصورة (PNG)\n");
            __builder.CloseElement();
            __builder.OpenElement(227, "button");
            // The click goes straight to the parent's OnClose. Loaded data stays in the fields and
            // is cleared only when the modal is next opened.
            __builder.AddAttribute(228, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            __builder.AddAttribute(229, "style", "flex:1; background:white; color:var(--text-secondary); border:1px solid #f1f5f9; border-radius:15px; font-weight:800; cursor:pointer; height: 48px;");
            __builder.AddMarkupContent(230, "إغلاق");
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.CloseElement();
            __builder.CloseElement();
        }

        /// <summary>
        /// Runs on every parameter pass, not just the first, so each parent update while the modal
        /// is open reloads settings and may query the database again. While hidden it only records
        /// visibility. Order matters: settings must load before the QR decision at the end, and the
        /// student id must be resolved before the subscription query that filters on it.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            if (IsVisible)
            {
                // Turning visible after being hidden starts a new report: the student and
                // subscription of the last one are dropped, so they are looked up again.
                if (!wasVisible)
                {
                    student = null;
                    latestSub = null;
                }

                // Load branding settings
                var settings = await SettingsService.GetSettingsAsync();
                // A null result keeps the current values: the defaults, or whatever the last
                // successful load set.
                if (settings != null)
                {
                    academyName = settings.AcademyName;
                    academyDescription = settings.AcademyDescription;
                    logoBase64 = settings.LogoBase64;
                    stampBase64 = settings.StampBase64;
                    commercialReg = settings.CommercialRegistration;
                    taxReg = settings.TaxRegistration;
                    academyPhone = settings.AcademyPhone;
                    academyEmail = settings.AcademyEmail;
                    termsContent = settings.TermsAndConditions;
                    termsLink = settings.TermsAndConditionsLink;

                    // Each switch is on when its flag is on or the matching value is non-empty.
                    // For example, ShowPhoneInInvoices false with a non-empty AcademyPhone still
                    // gives showPhone true.
                    showReg = settings.ShowRegistrationInInvoices || !string.IsNullOrEmpty(commercialReg) || !string.IsNullOrEmpty(taxReg);
                    showPhone = settings.ShowPhoneInInvoices || !string.IsNullOrEmpty(academyPhone);
                    showEmail = settings.ShowEmailInInvoices || !string.IsNullOrEmpty(academyEmail);
                    // showTerms is turned on by the link, not the text. The text is printed only
                    // if it also has content.
                    showTerms = settings.ShowTermsInInvoices || !string.IsNullOrEmpty(termsLink);
                }

                // Load student details and current subscription
                int targetStudentId = StudentId;
                // The student id is resolved in order: the StudentId parameter, then the single
                // session (single-lesson reports only), then the first period session that has a
                // student id or a loaded Student. A value of zero or less means "not given" and
                // moves on to the next source.
                if (targetStudentId <= 0 && !IsPeriodReport && Session != null)
                {
                    // Session.StudentId replaces the missing parameter even when it is itself
                    // zero. In that case the period step below can still supply an id.
                    targetStudentId = Session.StudentId;
                    // A Student already loaded on the session is used as-is, which avoids a
                    // database lookup. It is taken only while this report holds no student yet.
                    if (student == null && Session.Student != null)
                    {
                        student = Session.Student;
                    }
                }
                // Runs for both report types while no positive id is found, including a
                // single-lesson report whose Session gave none.
                if (targetStudentId <= 0 && PeriodSessions != null && PeriodSessions.Any())
                {
                    // Picks the first session in list order with either a positive StudentId or a
                    // loaded Student. Example: StudentId 0 with Student.Id 7 yields 7, while
                    // StudentId 5 yields 5 whatever its Student holds.
                    var firstS = PeriodSessions.FirstOrDefault(s => s.StudentId > 0 || s.Student != null);
                    if (firstS != null)
                    {
                        targetStudentId = firstS.StudentId > 0 ? firstS.StudentId : (firstS.Student?.Id ?? 0);
                        // As above, a carried Student is taken only when none is held yet.
                        if (student == null && firstS.Student != null)
                        {
                            student = firstS.Student;
                        }
                    }
                }

                // Without a positive id nothing is queried, so student and latestSub keep what this
                // report already held. If nothing was held, the report shows the "not specified"
                // labels and the no-subscription box.
                if (targetStudentId > 0)
                {
                    // A new context for each pass, disposed when this block ends. The loaded
                    // objects remain referenced by the fields after disposal.
                    using var db = new AppDbContext();
                    // Looked up only when no student came from a session or was kept from an
                    // earlier pass of this opened report. FindAsync returns null for an unknown
                    // id.
                    if (student == null)
                        student = await db.Students.FindAsync(targetStudentId);

                    // In a single-lesson report the subscription tied to the shown session takes
                    // priority, so it shows the package that lesson belonged to rather than the
                    // newest one. A period report always shows the student's latest package.
                    if (!IsPeriodReport && Session != null && Session.SubscriptionId.HasValue && Session.SubscriptionId.Value > 0)
                    {
                        // Runs on every visible pass and overwrites latestSub. If the id is not
                        // found, the result is null and the next step falls back to the newest
                        // subscription.
                        latestSub = await db.Subscriptions.FindAsync(Session.SubscriptionId.Value);
                    }
                    
                    // Reached only while latestSub is still null. In a period report, a
                    // subscription kept from an earlier pass of the same opened report is reused
                    // without a query. The highest PaymentDate wins, and the result is null when
                    // the student has none.
                    if (latestSub == null)
                    {
                        latestSub = await db.Subscriptions
                            .Where(sub => sub.StudentId == targetStudentId)
                            .OrderByDescending(sub => sub.PaymentDate)
                            .FirstOrDefaultAsync();
                    }
                }

                // Decided after settings are loaded. OnAfterRenderAsync picks up the flag after
                // the next render.
                if (showTerms && !string.IsNullOrEmpty(termsLink))
                {
                    shouldGenerateQr = true;
                }
            }
            // Records the visibility seen in this parameter pass, so the next pass can tell a
            // newly opened report.
            wasVisible = IsVisible;
        }

        /// <summary>
        /// Gives the lesson length in minutes for the no-subscription line. Example: a single
        /// session of 1.25 hours gives 75. Math.Round rounds halves to even, so 0.375 hours, which
        /// is 22.5 minutes, becomes 22.
        /// </summary>
        private int GetEffectiveSessionDurationMinutes()
        {
            // Duration is resolved in order: the subscription's minutes, then the single session's
            // hours (single-lesson reports only), then the first period session with positive
            // hours, then 60 minutes. Zero or negative values are skipped at every step.
            if (latestSub != null && latestSub.SessionDurationMinutes > 0)
            {
                return latestSub.SessionDurationMinutes;
            }
            if (!IsPeriodReport && Session != null && Session.DurationHours > 0)
            {
                return (int)Math.Round(Session.DurationHours * 60);
            }
            // Searched in list order, not date order, so the first session in PeriodSessions with
            // a positive duration decides. This step also runs for a single-lesson report whose
            // Session gave no duration.
            if (PeriodSessions != null)
            {
                if (PeriodSessions.Any(s => s.DurationHours > 0))
                {
                    var firstValid = PeriodSessions.FirstOrDefault(s => s.DurationHours > 0);
                    if (firstValid != null)
                    {
                        return (int)Math.Round(firstValid.DurationHours * 60);
                    }
                }
            }
            // Final default when no source has a positive value.
            return 60;
        }

        /// <summary>
        /// Runs after every render but does work only when the flag is set. The QR code is drawn
        /// once per parameter pass that asked for it, not on every re-render.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (shouldGenerateQr)
            {
                // Cleared before the await, so a render finishing during the delay cannot start a
                // second drawing.
                shouldGenerateQr = false;
                // Delay slightly to ensure the modal DOM elements are rendered
                await Task.Delay(180);
                try
                {
                    // Passes the container id and the link to a page-level JavaScript function
                    // named generateQrCode. Nothing is read back.
                    await JSRuntime.InvokeVoidAsync("generateQrCode", "report-qrcode-container", termsLink);
                }
                catch (Exception ex)
                {
                    // A failed JavaScript call is only written to the console. The report stays
                    // open with an empty QR box.
                    Console.WriteLine($"QR generation error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Saves the capture container as an image through a JavaScript function. The file name is
        /// built from the report type, the student's name and today's date.
        /// </summary>
        private async Task Download()
        {
            // A null student gives a generic placeholder name. The name is used in the file name
            // as is, with no characters removed or replaced.
            string safeName = student?.FullName ?? "طالب";
            string reportType = IsPeriodReport ? "تقرير_دوري" : "تقييم_حلقة";
            // Pattern: report type, name and the local date as yyyyMMdd, joined by underscores.
            string fileName = $"{reportType}_{safeName}_{DateTime.Now:yyyyMMdd}";
            await JSRuntime.InvokeVoidAsync("downloadDivAsImage", "report-capture-container", fileName);
        }
    }
}
