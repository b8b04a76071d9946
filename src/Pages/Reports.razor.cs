/*
 * Builds a reports page that loads students, teachers, class sessions, subscriptions and expenses
 * from injected services. It narrows them by a date window, a free-text search and the filters of
 * the active tab, then computes counts and money totals for five tabs. RefreshReports is the one
 * reload path: tab changes, range presets, filter resets and the subscription-period shortcut all
 * lead into it, and it resets paging, refetches, refilters and recomputes everything. Money is
 * never converted between currencies; the format helpers group amounts by currency, with a null
 * currency falling back to the cached base currency, and join the per-currency results with plus
 * signs. Evaluation sessions can be selected by id to feed single-session or period report modals.
 */
using DalmeRex.Data.Models;
using DalmeRex.Services;
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DalmeRex.Pages
{
    [Route("/reports")]
    public partial class Reports : ComponentBase
    {
        /// <summary>
        /// Blazor assigns these through dependency injection before OnInitializedAsync runs; the
        /// null! initializer only quiets nullable warnings until then.
        /// </summary>
        [Inject] private ExpenseService ExpenseService { get; set; } = null!;
        [Inject] private SubscriptionService SubService { get; set; } = null!;
        [Inject] private SessionService SessionService { get; set; } = null!;
        [Inject] private TeacherService TeacherService { get; set; } = null!;
        [Inject] private SettingsService SettingsService { get; set; } = null!;
        [Inject] private StudentService StudentService { get; set; } = null!;
        [Inject] private SecurityService SecurityService { get; set; } = null!;
        // Filters
        private string SearchQuery = "";
        /// <summary>
        /// Records the chosen preset only; RefreshReports filters by FromDate and ToDate alone, and
        /// MatchLatestSubscriptionPeriod can move those dates without touching this value.
        /// </summary>
        private string CurrentRange = "month"; // today, week, month, custom
        /// <summary>
        /// Both bounds are compared by calendar date only, so the time of day stored here never
        /// narrows the window.
        /// </summary>
        private DateTime FromDate = DateTime.Now.AddMonths(-1);
        private DateTime ToDate = DateTime.Now;
        private bool IsLoading = true;

        // Tabs & Advanced Filters
        private string ActiveTab = "students";
        
        /// <summary>
        /// Student filters run only while the students tab is active; "all" or empty text means no
        /// filter, and a null age bound means no bound.
        /// </summary>
        private string FilterStudentStatus = "all";
        private string FilterStudentLevel = "";
        private bool ShowAdvancedFilters = false;
        private int? FilterMinStudentAge = null;
        private int? FilterMaxStudentAge = null;

        /// <summary>
        /// Teacher filters run only on the teachers tab, and an id of 0 means any teacher.
        /// StudentsList and TeachersList keep the unfiltered results of the last reload, unlike
        /// FilteredStudents and FilteredTeachers.
        /// </summary>
        private string FilterTeacherStatus = "all";
        private string FilterTeacherSpecialization = "";
        private List<Student> StudentsList = new();
        private List<Teacher> TeachersList = new();
        private int FilterTeacherId = 0;

        /// <summary>
        /// Lesson filters run only on the lessons tab; ids of 0 mean any teacher or student, and a
        /// status outside scheduled, attended, absent and cancelled, such as "all", keeps every
        /// status.
        /// </summary>
        private string FilterLessonStatus = "all";
        private int FilterLessonTeacherId = 0;
        private int FilterLessonStudentId = 0;

        /// <summary>
        /// Finance filters run only on the finance tab; the currency filter also trims expenses and
        /// sessions during the reload.
        /// </summary>
        private string FilterFinancePaymentMethod = "";
        private string FilterFinanceCollectionStatus = "all";
        private decimal? FilterMinFinanceAmount = null;
        private decimal? FilterMaxFinanceAmount = null;
        private string FilterCurrency = "";
        /// <summary>
        /// 0 means any student; once set, MatchLatestSubscriptionPeriod can take the date window
        /// from this student's latest subscription.
        /// </summary>
        private int FilterEvalStudentId = 0;

        // Pagination properties
        private int PageSize = 10;
        /// <summary>
        /// Each page number is 1-based and ResetPages sets all of them back together.
        /// </summary>
        private int StudentPage = 1;
        private int TeacherPage = 1;
        private int SubPage = 1;
        private int ExpensePage = 1;
        private int LessonPage = 1;
        private int EvalPage = 1;

        /// <summary>
        /// Ceiling division: 25 students with PageSize 10 give 3 pages, and an empty list gives 0
        /// pages.
        /// </summary>
        private int StudentTotalPages => (int)Math.Ceiling((double)FilteredStudents.Count / PageSize);
        private int TeacherTotalPages => (int)Math.Ceiling((double)FilteredTeachers.Count / PageSize);
        private int SubTotalPages => (int)Math.Ceiling((double)FilteredSubs.Count / PageSize);
        private int ExpenseTotalPages => (int)Math.Ceiling((double)FilteredExpenses.Count / PageSize);
        private int LessonTotalPages => (int)Math.Ceiling((double)FilteredSessions.Count / PageSize);
        private int EvalTotalPages => (int)Math.Ceiling((double)EvalSessions.Count / PageSize);

        private int FilterEvalTeacherId = 0;
        /// <summary>
        /// Holds only Attended and AbsentDeduct sessions in the window, newest first;
        /// SelectedEvalSessionIds refers to ids in this list.
        /// </summary>
        private List<ClassSession> EvalSessions = new();
        private HashSet<int> SelectedEvalSessionIds = new();
        private double EvalAverageRating = 0;

        /// <summary>
        /// IsPeriodReport chooses between the one session in SelectedReportSession and a report
        /// over the selected evaluation sessions.
        /// </summary>
        private bool IsReportImageModalVisible = false;
        private ClassSession? SelectedReportSession = null;
        private bool IsPeriodReport = false;

        /// <summary>
        /// Each id is matched against ActiveTab in RefreshReports, so it must equal one of the
        /// strings tested there; the third item is an icon class.
        /// </summary>
        private List<(string id, string title, string icon)> Tabs = new()
        {
            ("students", "الطلاب والجمهور", "fas fa-user-graduate"),
            ("teachers", "المعلمون والكفاءة", "fas fa-chalkboard-teacher"),
            ("lessons", "سجل الحلقات", "fas fa-book"),
            ("finance", "الإدارة المالية", "fas fa-wallet"),
            ("evaluations", "تقارير وتقييمات الطلاب", "fas fa-star")
        };

        // Datasets
        private List<Student> FilteredStudents = new();
        /// <summary>
        /// FilteredSessions keeps sessions of every status in the window, while AllSessions keeps
        /// the unfiltered result of the last fetch.
        /// </summary>
        private List<Teacher> FilteredTeachers = new();
        private List<ClassSession> FilteredSessions = new();
        private List<Subscription> FilteredSubs = new();
        private List<ClassSession> AllSessions = new();
        private List<Expense> FilteredExpenses = new();

        // Totals & Stats
        private int TotalStudents = 0;
        /// <summary>
        /// TotalStudents, ActiveStudentsCount and NewStudentsInPeriodCount come from the unfiltered
        /// student list, so search and tab filters never change them.
        /// </summary>
        private int ActiveStudentsCount = 0;
        private int NewStudentsInPeriodCount = 0;
        private double TotalTeachingHours = 0;
        private decimal TotalRevenueInPeriod = 0;
        private decimal TotalCollectedRevenueInPeriod = 0; // Deferred settle closed collections
        private decimal TotalPendingDebtInPeriod = 0; // Deferred unsettled postpaid debts
        private decimal TotalSalariesInPeriod = 0;
        private decimal TotalExpensesInPeriod = 0;
        /// <summary>
        /// These counts come from FilteredSessions, so lesson filters and the finance currency
        /// filter shape them.
        /// </summary>
        private int AttendedSessionsCount = 0;
        private int AbsentSessionsCount = 0;
        private int CancelledSessionsCount = 0;

        private void ToggleAdvancedFilters()
        {
            ShowAdvancedFilters = !ShowAdvancedFilters;
        }

        /// <summary>
        /// The search text is cleared as well as the tab filters, and the reload puts all pages back
        /// to 1.
        /// </summary>
        private async Task ResetAdvancedFilters()
        {
            // FromDate, ToDate and CurrentRange are left as they are; only the search and tab
            // filters go back to their no-filter values.
            SearchQuery = "";
            
            FilterStudentStatus = "all";
            FilterStudentLevel = "";
            FilterMinStudentAge = null;
            FilterMaxStudentAge = null;

            FilterTeacherStatus = "all";
            FilterTeacherSpecialization = "";
            FilterTeacherId = 0;

            FilterLessonStatus = "all";
            FilterLessonTeacherId = 0;
            FilterLessonStudentId = 0;

            FilterFinancePaymentMethod = "";
            FilterFinanceCollectionStatus = "all";
            FilterMinFinanceAmount = null;
            FilterMaxFinanceAmount = null;
            FilterCurrency = "";
            FilterEvalStudentId = 0;
            FilterEvalTeacherId = 0;

            SelectedEvalSessionIds.Clear();
            await RefreshReports();
        }

        /// <summary>
        /// The first render gets its data from the same full reload as every later change.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await RefreshReports();
        }

        private async Task SetTab(string id)
        {
            ActiveTab = id;
            // A new tab changes which advanced filters apply, so the data is recomputed; filters
            // of other tabs keep their values but stop applying.
            SelectedEvalSessionIds.Clear();
            await RefreshReports();
        }

        private void SetRange(string type)
        {
            // Presets set ToDate to now and move FromDate back from now; "custom" keeps the
            // current FromDate, and its dates take effect on a later reload.
            CurrentRange = type;
            ToDate = DateTime.Now;
            if (type == "today") FromDate = DateTime.Now;
            else if (type == "week") FromDate = DateTime.Now.AddDays(-7);
            else if (type == "month") FromDate = DateTime.Now.AddMonths(-1);
            ResetPages();
            SelectedEvalSessionIds.Clear();
            // Wait(0) does not block: the reload starts, runs until its first await, then carries
            // on while this method returns.
            if (type != "custom") RefreshReports().Wait(0);
        }

        private string TranslateStatus(SessionStatus status)
        {
            // Any status without its own arm, such as Scheduled, gets the default label.
            return status switch
            {
                SessionStatus.Attended => "تم الحضور",
                SessionStatus.Absent => "غائب",
                SessionStatus.AbsentRefund => "غياب (مسترجع)",
                SessionStatus.AbsentDeduct => "غياب (مخصوم)",
                SessionStatus.Cancelled => "ملغاة",
                _ => "غير محدد"
            };
        }

        private void ResetPages()
        {
            StudentPage = 1;
            TeacherPage = 1;
            SubPage = 1;
            ExpensePage = 1;
            LessonPage = 1;
            EvalPage = 1;
        }

        /// <summary>
        /// Works in stages: fetch every dataset, build deferred queries for the date window, narrow
        /// them by search and the active tab's filters, materialize them, then derive all totals
        /// from the materialized lists.
        /// </summary>
        private async Task RefreshReports()
        {
            // Every reload applies the current filters anew, so each table starts again at page 1;
            // an old page number could run past the new page count.
            ResetPages();
            // Setting the flag and asking for a render before the 400 ms pause lets the loading
            // state show while the pause and the fetches run.
            IsLoading = true;
            StateHasChanged();
            await Task.Delay(400);

            try
            {
                // The fetches are awaited one after another, and all filtering below happens in
                // memory.
                var allS = await StudentService.GetAllStudentsAsync();
                var allT = await TeacherService.GetAllTeachersAsync();
                AllSessions = await SessionService.GetAllSessionsAsync();
                var allSubs = await SubService.GetAllSubscriptionsAsync();

                StudentsList = allS;
                TeachersList = allT;

                // Inclusive at both ends by date: with FromDate at 15:00 on a given day, a session
                // at 09:00 that same day still counts. This query keeps every status and feeds the
                // lessons list and the session counts.
                var periodSessions = AllSessions.AsEnumerable().Where(s => s.SessionDate.Date >= FromDate.Date && s.SessionDate.Date <= ToDate.Date);
                var periodSubs = allSubs.AsEnumerable().Where(sub => sub.PaymentDate.Date >= FromDate.Date && sub.PaymentDate.Date <= ToDate.Date);

                var qS = allS.AsEnumerable();
                var qT = allT.AsEnumerable();
                // This separate query keeps only Attended and AbsentDeduct sessions and feeds the
                // evaluations list, not the lessons list.
                var qSess = AllSessions.AsEnumerable().Where(s => s.SessionDate.Date >= FromDate.Date && s.SessionDate.Date <= ToDate.Date && (s.Status == SessionStatus.Attended || s.Status == SessionStatus.AbsentDeduct));

                // Global search text filter
                if (!string.IsNullOrWhiteSpace(SearchQuery))
                {
                    // A null name or topic makes that test false, so such records drop out once
                    // search text is set. Expenses are not searched.
                    qS = qS.Where(s => s.FullName?.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase) ?? false);
                    qT = qT.Where(t => t.FullName?.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase) ?? false);
                    qSess = qSess.Where(s => (s.Teacher?.FullName?.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase) ?? false)
                                          || (s.Student?.FullName?.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase) ?? false)
                                          || (s.Topic?.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase) ?? false));
                    periodSubs = periodSubs.Where(sub => (sub.Student?.FullName?.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase) ?? false)
                                                      || (sub.PaymentMethod?.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase) ?? false));
                    periodSessions = periodSessions.Where(s => (s.Teacher?.FullName?.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase) ?? false)
                                                            || (s.Student?.FullName?.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase) ?? false)
                                                            || (s.Topic?.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase) ?? false));
                }

                // Tab-specific Advanced Filters
                if (ActiveTab == "students")
                {
                    // Only the active tab's block runs, so the filters of other tabs are ignored
                    // even when they hold values.
                    if (FilterStudentStatus == "active") qS = qS.Where(s => s.IsActive);
                    else if (FilterStudentStatus == "inactive") qS = qS.Where(s => !s.IsActive);

                    if (!string.IsNullOrWhiteSpace(FilterStudentLevel))
                        qS = qS.Where(s => s.CurrentLevel == FilterStudentLevel);

                    // Both age bounds are inclusive; a minimum above the maximum leaves no
                    // students.
                    if (FilterMinStudentAge.HasValue)
                        qS = qS.Where(s => s.Age >= FilterMinStudentAge.Value);

                    if (FilterMaxStudentAge.HasValue)
                        qS = qS.Where(s => s.Age <= FilterMaxStudentAge.Value);
                }
                else if (ActiveTab == "teachers")
                {
                    if (FilterTeacherStatus == "active") qT = qT.Where(t => t.IsActive);
                    else if (FilterTeacherStatus == "inactive") qT = qT.Where(t => !t.IsActive);

                    if (!string.IsNullOrWhiteSpace(FilterTeacherSpecialization))
                        qT = qT.Where(t => t.Specialization == FilterTeacherSpecialization);

                    if (FilterTeacherId > 0)
                        qT = qT.Where(t => t.Id == FilterTeacherId);
                }
                else if (ActiveTab == "lessons")
                {
                    if (FilterLessonTeacherId > 0)
                        periodSessions = periodSessions.Where(s => s.TeacherId == FilterLessonTeacherId);

                    if (FilterLessonStudentId > 0)
                        periodSessions = periodSessions.Where(s => s.StudentId == FilterLessonStudentId);

                    // The "absent" choice groups all three absent statuses, matching how
                    // AbsentSessionsCount counts them.
                    if (FilterLessonStatus == "scheduled")
                        periodSessions = periodSessions.Where(s => s.Status == SessionStatus.Scheduled);
                    else if (FilterLessonStatus == "attended")
                        periodSessions = periodSessions.Where(s => s.Status == SessionStatus.Attended);
                    else if (FilterLessonStatus == "absent")
                        periodSessions = periodSessions.Where(s => s.Status == SessionStatus.Absent || s.Status == SessionStatus.AbsentRefund || s.Status == SessionStatus.AbsentDeduct);
                    else if (FilterLessonStatus == "cancelled")
                        periodSessions = periodSessions.Where(s => s.Status == SessionStatus.Cancelled);
                }
                else if (ActiveTab == "finance")
                {
                    if (!string.IsNullOrWhiteSpace(FilterFinancePaymentMethod))
                        periodSubs = periodSubs.Where(sub => sub.PaymentMethod == FilterFinancePaymentMethod);

                    // "collected" needs only IsCollected, while "pending" needs a postpaid
                    // subscription that is not yet collected.
                    if (FilterFinanceCollectionStatus == "collected")
                        periodSubs = periodSubs.Where(sub => sub.IsCollected);
                    else if (FilterFinanceCollectionStatus == "pending")
                        periodSubs = periodSubs.Where(sub => sub.IsPostpaid && !sub.IsCollected);

                    if (FilterMinFinanceAmount.HasValue)
                        periodSubs = periodSubs.Where(sub => sub.AmountPaid >= FilterMinFinanceAmount.Value);

                    if (FilterMaxFinanceAmount.HasValue)
                        periodSubs = periodSubs.Where(sub => sub.AmountPaid <= FilterMaxFinanceAmount.Value);

                    // A subscription with no currency is treated as the base currency from cached
                    // settings, so it matches when the filter names that currency.
                    if (!string.IsNullOrWhiteSpace(FilterCurrency))
                        periodSubs = periodSubs.Where(sub => (sub.Currency ?? SettingsService.CachedSettings.BaseCurrency) == FilterCurrency);
                }
                else if (ActiveTab == "evaluations")
                {
                    if (FilterEvalStudentId > 0)
                        qSess = qSess.Where(s => s.StudentId == FilterEvalStudentId);

                    if (FilterEvalTeacherId > 0)
                        qSess = qSess.Where(s => s.TeacherId == FilterEvalTeacherId);
                }

                // ToList runs the stacked deferred queries here, and their conditions read the
                // filter fields at this moment.
                FilteredStudents = qS.ToList();
                FilteredTeachers = qT.ToList();
                FilteredSessions = periodSessions.ToList();
                FilteredSubs = periodSubs.ToList();

                // Populate EvalSessions with ALL filtered sessions (ordered by date descending)
                EvalSessions = qSess.OrderByDescending(s => s.SessionDate).ToList();
                // Unrated sessions are left out of the average: ratings 4, 5 and none give 4.5,
                // and no rated session gives 0.
                var ratedSessions = EvalSessions.Where(s => s.StarRating != null).ToList();
                EvalAverageRating = ratedSessions.Any() ? ratedSessions.Average(s => s.StarRating.Value) : 0;
                // The list was rebuilt, so old ids could point at sessions no longer shown and
                // break the count check in IsAllEvalSessionsSelected.
                SelectedEvalSessionIds.Clear();

                // Expenses calculation
                var allExpenses = await ExpenseService.GetAllExpensesAsync();
                // Expenses are filtered by date only; search and tab filters, apart from the
                // finance currency, never touch them.
                FilteredExpenses = allExpenses.Where(e => e.ExpenseDate.Date >= FromDate.Date && e.ExpenseDate.Date <= ToDate.Date).ToList();

                // With a currency chosen on the finance tab, expenses and sessions are trimmed to
                // it too, so the session counts, hours and salaries below are in that one
                // currency.
                if (ActiveTab == "finance" && !string.IsNullOrWhiteSpace(FilterCurrency))
                {
                    FilteredExpenses = FilteredExpenses.Where(e => (e.Currency ?? SettingsService.CachedSettings.BaseCurrency) == FilterCurrency).ToList();
                    FilteredSessions = FilteredSessions.Where(s => (s.Currency ?? SettingsService.CachedSettings.BaseCurrency) == FilterCurrency).ToList();
                }

                TotalExpensesInPeriod = FilteredExpenses.Sum(e => e.Amount);

                // Overview metrics
                TotalStudents = allS.Count;
                ActiveStudentsCount = allS.Count(s => s.IsActive);
                NewStudentsInPeriodCount = allS.Count(s => s.JoinDate.Date >= FromDate.Date && s.JoinDate.Date <= ToDate.Date);
                
                AttendedSessionsCount = FilteredSessions.Count(s => s.Status == SessionStatus.Attended);
                AbsentSessionsCount = FilteredSessions.Count(s => s.Status == SessionStatus.Absent || s.Status == SessionStatus.AbsentRefund || s.Status == SessionStatus.AbsentDeduct);
                CancelledSessionsCount = FilteredSessions.Count(s => s.Status == SessionStatus.Cancelled);
                
                // Only Attended and AbsentDeduct sessions add hours; Absent, AbsentRefund,
                // Cancelled and Scheduled add nothing.
                TotalTeachingHours = FilteredSessions.Where(s => s.Status == SessionStatus.Attended || s.Status == SessionStatus.AbsentDeduct).Sum(s => s.DurationHours);
                // These sums take AmountPaid from every subscription in FilteredSubs whatever its
                // currency; collected needs IsCollected, and pending needs IsPostpaid without
                // IsCollected.
                TotalRevenueInPeriod = FilteredSubs.Sum(sub => sub.AmountPaid);
                TotalCollectedRevenueInPeriod = FilteredSubs.Where(sub => sub.IsCollected).Sum(sub => sub.AmountPaid);
                TotalPendingDebtInPeriod = FilteredSubs.Where(sub => sub.IsPostpaid && !sub.IsCollected).Sum(sub => sub.AmountPaid);

                // Accurate sum of teacher salaries in period
                TotalSalariesInPeriod = 0;
                foreach(var s in FilteredSessions.Where(s => s.Status == SessionStatus.Attended || s.Status == SessionStatus.AbsentDeduct))
                {
                    // Duration times hourly rate in decimal: a 1.5-hour session at rate 20 adds
                    // 30.
                    TotalSalariesInPeriod += (decimal)s.DurationHours * s.HourlyRate;
                }
            }
            catch (Exception ex)
            {
                // Only the message is printed; fields assigned before the throw keep their new
                // values, the rest keep old ones, and the loading flag is still cleared below.
                Console.WriteLine(ex.Message);
            }

            IsLoading = false;
            StateHasChanged();
        }

        /// <summary>
        /// Amounts are summed per currency and never converted: USD 100 and 50 plus EUR 30 give
        /// "150.00" with the USD symbol, then " + ", then "30.00" with the EUR symbol.
        /// </summary>
        private string FormatSubscriptionListTotals(List<Subscription> list)
        {
            // An empty list yields zero, with the symbol looked up for a null currency.
            if (!list.Any()) return "0 " + SettingsService.GetCurrencySymbol(null);
            var grouped = list.GroupBy(s => s.Currency ?? SettingsService.CachedSettings.BaseCurrency)
                              .Select(g => $"{g.Sum(s => s.AmountPaid):N2} {SettingsService.GetCurrencySymbol(g.Key)}").ToList();
            return string.Join(" + ", grouped);
        }

        private string FormatExpensesListTotals(List<Expense> list)
        {
            if (!list.Any()) return "0 " + SettingsService.GetCurrencySymbol(null);
            var grouped = list.GroupBy(e => e.Currency ?? SettingsService.CachedSettings.BaseCurrency)
                              .Select(g => $"{g.Sum(e => e.Amount):N2} {SettingsService.GetCurrencySymbol(g.Key)}").ToList();
            return string.Join(" + ", grouped);
        }

        private string FormatSessionsListTotals(List<ClassSession> list)
        {
            if (!list.Any()) return "0 " + SettingsService.GetCurrencySymbol(null);
            // Every session passed in is summed whatever its status, so the caller decides which
            // sessions count as salary.
            var grouped = list.GroupBy(s => s.Currency ?? SettingsService.CachedSettings.BaseCurrency)
                              .Select(g => $"{g.Sum(s => (decimal)s.DurationHours * s.HourlyRate):N2} {SettingsService.GetCurrencySymbol(g.Key)}").ToList();
            return string.Join(" + ", grouped);
        }

        /// <summary>
        /// Computes profit per currency as collected subscription revenue minus salaries of
        /// Attended and AbsentDeduct sessions minus all expenses, without converting between
        /// currencies.
        /// </summary>
        private string FormatNetProfit(List<Subscription> subs, List<ClassSession> sessions, List<Expense> expenses)
        {
            // The currency set comes from the same three groups used in the sums, so each currency
            // that adds anything gets exactly one entry.
            var currencies = subs.Where(x => x.IsCollected).Select(x => x.Currency)
                .Concat(sessions.Where(x => x.Status == SessionStatus.Attended || x.Status == SessionStatus.AbsentDeduct).Select(x => x.Currency))
                .Concat(expenses.Select(x => x.Currency))
                .Select(c => c ?? SettingsService.CachedSettings.BaseCurrency).Distinct().ToList();

            var profitStrings = new List<string>();
            foreach (var currency in currencies)
            {
                decimal rev = subs.Where(x => x.IsCollected && (x.Currency ?? SettingsService.CachedSettings.BaseCurrency) == currency).Sum(x => x.AmountPaid);
                decimal sal = sessions.Where(x => (x.Status == SessionStatus.Attended || x.Status == SessionStatus.AbsentDeduct) && (x.Currency ?? SettingsService.CachedSettings.BaseCurrency) == currency).Sum(x => (decimal)x.DurationHours * x.HourlyRate);
                decimal exp = expenses.Where(x => (x.Currency ?? SettingsService.CachedSettings.BaseCurrency) == currency).Sum(x => x.Amount);
                // For example, in one currency, collected 500, salaries 300 and expenses 50 give
                // 150.00; a negative result is shown as it is.
                decimal profit = rev - sal - exp;
                profitStrings.Add($"{profit:N2} {SettingsService.GetCurrencySymbol(currency)}");
            }

            // No qualifying record in any list leaves no currencies, which gives zero with the
            // symbol for a null currency.
            if (!profitStrings.Any()) return "0 " + SettingsService.GetCurrencySymbol(null);
            return string.Join(" + ", profitStrings);
        }

        /// <summary>
        /// Moves the date window to the selected evaluation student's latest subscription, picked
        /// by PaymentDate; without a student or a subscription nothing changes.
        /// </summary>
        private async Task MatchLatestSubscriptionPeriod()
        {
            if (FilterEvalStudentId <= 0) return;

            var allSubs = await SubService.GetAllSubscriptionsAsync();
            var latestSub = allSubs
                .Where(sub => sub.StudentId == FilterEvalStudentId)
                .OrderByDescending(sub => sub.PaymentDate)
                .FirstOrDefault();

            if (latestSub != null)
            {
                // The window runs from payment to ValidUntil, while CurrentRange keeps its old
                // preset; the reload then resets pages and clears the selection.
                FromDate = latestSub.PaymentDate;
                ToDate = latestSub.ValidUntil;
                await RefreshReports();
            }
        }

        private void OpenSingleReportModal(ClassSession session)
        {
            // Also clears IsPeriodReport, so the modal shows this single session.
            SelectedReportSession = session;
            IsPeriodReport = false;
            IsReportImageModalVisible = true;
        }

        /// <summary>
        /// SelectedReportSession is left as it was; the period view works from the selected
        /// evaluation sessions.
        /// </summary>
        private void OpenPeriodReportModal()
        {
            IsPeriodReport = true;
            IsReportImageModalVisible = true;
        }

        private bool IsAllEvalSessionsSelected()
        {
            // The Any check keeps an empty list from counting as all selected, since 0 would equal
            // 0.
            return EvalSessions.Any() && SelectedEvalSessionIds.Count == EvalSessions.Count;
        }

        private void ToggleSelectAllEvalSessions(ChangeEventArgs e)
        {
            // A null value is treated as unchecked.
            bool isChecked = (bool)(e.Value ?? false);
            if (isChecked)
            {
                // The whole set is replaced with the ids of every session in EvalSessions, across
                // all pages.
                SelectedEvalSessionIds = EvalSessions.Select(s => s.Id).ToHashSet();
            }
            else
            {
                SelectedEvalSessionIds.Clear();
            }
        }

        private void ToggleEvalSessionSelection(int sessionId)
        {
            // Flips one id, so calling this twice with the same id leaves the selection as it was.
            if (SelectedEvalSessionIds.Contains(sessionId))
            {
                SelectedEvalSessionIds.Remove(sessionId);
            }
            else
            {
                SelectedEvalSessionIds.Add(sessionId);
            }
        }

        private List<ClassSession> GetSelectedEvalSessions()
        {
            // Keeps the newest-first order of EvalSessions, and ignores ids that are not in that
            // list.
            return EvalSessions.Where(s => SelectedEvalSessionIds.Contains(s.Id)).ToList();
        }
    }
}
