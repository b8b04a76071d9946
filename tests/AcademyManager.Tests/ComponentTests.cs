/*
 * bUnit component tests for the lesson report modal, the PIN dialog, the searchable select and the
 * pagination control. The report tests seed one teacher and two students. They render the Reports
 * page or the modal directly and read the capture container's text, which is the same element the
 * download call captures. The PIN tests store hashed settings through the context's
 * SettingsService before rendering, so the dialog compares against known hashes. The list-control
 * tests check Arabic-aware matching, keyboard choice and the shown page window. JS calls are
 * checked through bUnit's JSInterop invocations, not by running scripts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bunit;
using DalmeRex.Components;
using DalmeRex.Data.Models;
using DalmeRex.Pages;
using DalmeRex.Services;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AcademyManager.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test seeds its own teacher and two
    /// students here.
    /// </summary>
    public class ReportImageTests : DatabaseTest
    {
        private readonly Teacher _teacher;
        private readonly Student _adam, _zaid;

        public ReportImageTests()
        {
            _teacher = Seed(new Teacher { FullName = "Omar Teacher", PhoneNumber = "1" });
            _adam = Seed(new Student { FullName = "Adam Student", PhoneNumber = "2" });
            _zaid = Seed(new Student { FullName = "Zaid Student", PhoneNumber = "3" });
        }

        /// <summary>
        /// Every lesson is today with status Attended; the hour alone sets their order. In the
        /// report table the 11:00 lesson comes before the 9:00 one.
        /// </summary>
        private ClassSession Lesson(Student student, int hour, int? rating, string topic, int? subscriptionId = null) =>
            Seed(new ClassSession { TeacherId = _teacher.Id, StudentId = student.Id, SessionDate = DateTime.Today.AddHours(hour), Status = SessionStatus.Attended, StarRating = rating, Topic = topic, SubscriptionId = subscriptionId });

        /// <summary>
        /// The assertions read only the capture container's text, which is the part that would be
        /// saved as the image.
        /// </summary>
        private static string Report(IRenderedComponent<Reports> cut) => cut.Find("#report-capture-container").TextContent;

        /// <summary>
        /// Adam has an 8-lesson package that his lesson is not linked to; Zaid's lesson is linked
        /// to his 12-lesson package. Opens Zaid's single-lesson report (the newest row) and closes it.
        /// </summary>
        private async Task<IRenderedComponent<Reports>> AfterZaidsSingleReport(BunitContext ctx)
        {
            // _adam's 8-lesson, 30-minute package is left unlinked on purpose. The report then has
            // to fall back to his own package, not to whichever package was shown last.
            Seed(new Subscription { StudentId = _adam.Id, TotalSessions = 8, SessionDurationMinutes = 30 });
            var zaidSub = Seed(new Subscription { StudentId = _zaid.Id, TotalSessions = 12, SessionDurationMinutes = 45 });
            Lesson(_adam, 9, 5, "Al-Fatiha");
            Lesson(_zaid, 11, 4, "Al-Baqara", zaidSub.Id);
            var cut = ctx.Render<Reports>();
            OpenReportsTab(cut, "تقارير وتقييمات");

            // The click is retried until the rows have loaded. Index 0 is the newest lesson,
            // _zaid's at 11:00.
            cut.WaitForAssertion(() => cut.FindAll("button.action-btn-small")[0].Click(), Wait);
            cut.WaitForAssertion(() => Assert.Contains("Zaid Student", Report(cut)), Wait);
            // The 12 comes from the package linked through SubscriptionId, not from _adam's
            // 8-lesson one.
            Assert.Contains("12 حلقة", Report(cut));
            // Inside InvokeAsync no render can come between finding a button and clicking it.
            await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent == "إغلاق").Click());
            return cut;
        }

        [Fact]
        public async Task SingleLessonReportNamesTheStudentAndPackageOfEachLessonOpened()
        {
            using var ctx = NewContext();
            var cut = await AfterZaidsSingleReport(ctx);
            // Index 1 is _adam's 9:00 lesson, opened after _zaid's report has been closed.
            await cut.InvokeAsync(() => cut.FindAll("button.action-btn-small")[1].Click());

            // Adam's lesson has no linked package: his own latest one is shown, not Zaid's.
            cut.WaitForAssertion(() => Assert.Contains("Adam Student", Report(cut)), Wait);
            // _adam's lesson has no SubscriptionId, so the 8 shows that the report looked up his
            // own package.
            Assert.Contains("باقة اشتراك: 8 حلقة", Report(cut));
            Assert.DoesNotContain("Zaid Student", Report(cut));
        }

        [Fact]
        public async Task PeriodReportAfterASingleReportShowsTheTickedStudentAndPackage()
        {
            using var ctx = NewContext();
            var cut = await AfterZaidsSingleReport(ctx);
            // Ticks the checkbox on _adam's row, the second row, for the period report.
            await cut.InvokeAsync(() => cut.FindAll("tbody input[type=checkbox]")[1].Change(true));
            await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent.Contains("تقرير الحصص المحددة")).Click());

            cut.WaitForAssertion(() => Assert.Contains("Adam Student", Report(cut)), Wait);
            Assert.Contains("باقة اشتراك: 8 حلقة", Report(cut));
            // The 30 comes from the SessionDurationMinutes of _adam's package, which confirms that
            // the whole package was picked and not just its count.
            Assert.Contains("مدة الحصة: 30 دقيقة", Report(cut));
            Assert.DoesNotContain("Zaid Student", Report(cut));
        }

        [Fact]
        public async Task PeriodReportListsTheChosenSessionsWithTheirAverage()
        {
            // Three lessons at 9, 10 and 11 rated 5, 4 and none. The unrated one is left out of
            // the average, so (5 + 4) / 2 = 4.5.
            Lesson(_adam, 9, 5, "Al-Fatiha");
            Lesson(_adam, 10, 4, "Al-Baqara");
            Lesson(_adam, 11, null, "Al-Imran");
            // The sessions are handed to the modal as PeriodSessions, and StudentId picks whose
            // report it is.
            var sessions = await new SessionService().GetAllSessionsAsync();
            using var ctx = NewContext();
            var cut = ctx.Render<SessionReportImageModal>(p => p
                .Add(m => m.IsVisible, true).Add(m => m.IsPeriodReport, true).Add(m => m.StudentId, _adam.Id)
                .Add(m => m.PeriodSessions, sessions).Add(m => m.FromDate, DateTime.Today).Add(m => m.ToDate, DateTime.Today));

            cut.WaitForAssertion(() => Assert.Contains("Adam Student", cut.Markup), Wait);
            // Topics come out in date order, and the second column holds the topic.
            Assert.Equal(new[] { "Al-Fatiha", "Al-Baqara", "Al-Imran" }, cut.FindAll("tbody tr td:nth-child(2)").Select(td => td.TextContent));
            // The expected text is built with the same N1 culture formatting, so the decimal
            // separator does not matter.
            Assert.Contains($"{4.5:N1} ★", cut.Markup);

            // Re-rendering with an empty list must show the no-sessions message instead of an
            // empty table.
            cut.Render(p => p.Add(m => m.PeriodSessions, new List<ClassSession>()));
            Assert.Contains("لم يتم تحديد أي حصص", cut.Markup);
        }

        [Fact]
        public async Task ReportDrawsTheTermsQrCodeAndDownloadsTheCapture()
        {
            var lesson = Lesson(_adam, 9, 5, "Al-Fatiha");
            using var ctx = NewContext();
            // The link is saved through the context's own SettingsService. SaveSettingsAsync also
            // updates that instance's cache, so the modal rendered afterwards sees the new link.
            var settingsService = ctx.Services.GetRequiredService<SettingsService>();
            var settings = await settingsService.GetSettingsAsync();
            settings.TermsAndConditionsLink = "https://academy.test/terms";
            await settingsService.SaveSettingsAsync(settings);

            var cut = ctx.Render<SessionReportImageModal>(p => p.Add(m => m.IsVisible, true).Add(m => m.Session, lesson));
            // The script is called after the render that creates its container.
            Assert.True(await Eventually(() => ctx.JSInterop.Invocations.Any(i => i.Identifier == "generateQrCode")));
            // The QR script gets the container id first, then the saved terms link.
            Assert.Equal(new object?[] { "report-qrcode-container", "https://academy.test/terms" }, ctx.JSInterop.VerifyInvoke("generateQrCode").Arguments);

            // The download button passes the capture container and a file name. The name is a
            // prefix, the student's full name and today's date as yyyyMMdd.
            cut.FindAll("button").Single(b => b.TextContent.Contains("تحميل التقرير")).Click();
            Assert.Equal(new object?[] { "report-capture-container", $"تقييم_حلقة_Adam Student_{DateTime.Now:yyyyMMdd}" },
                ctx.JSInterop.VerifyInvoke("downloadDivAsImage").Arguments);
        }
    }

    /// <summary>
    /// Counts the dialog's two callbacks; xUnit gives each test fresh counters set to zero.
    /// </summary>
    public class PinDialogTests : DatabaseTest
    {
        private int _verified, _cancelled;

        private IRenderedComponent<PinValidationModal> RenderDialog(BunitContext ctx)
        {
            var security = new SecurityService();
            // The hashes are made with HashString, the form the dialog compares against. The
            // answer is stored lower-case because VerifyAnswer trims and lower-cases only the
            // typed answer before hashing.
            var settings = new SettingsConfig { HashedPinCode = security.HashString("123456"), SecurityQuestionIndex = 1, HashedSecurityAnswer = security.HashString("cairo") };
            // Wait blocks because this helper is synchronous, and the settings must be saved
            // before the dialog renders.
            ctx.Services.GetRequiredService<SettingsService>().SaveSettingsAsync(settings).Wait();
            return ctx.Render<PinValidationModal>(p => p.Add(m => m.IsVisible, true).Add(m => m.ActionName, "حذف")
                .Add(m => m.OnVerified, () => _verified++).Add(m => m.OnCancel, () => _cancelled++));
        }

        /// <summary>
        /// Clicks the keypad button whose text is each digit in turn. Single throws if that button
        /// is missing or appears twice.
        /// </summary>
        private static void Press(IRenderedComponent<PinValidationModal> cut, string digits)
        {
            foreach (var digit in digits)
                cut.FindAll(".keypad-btn").Single(b => b.TextContent == digit.ToString()).Click();
        }

        [Fact]
        public void TheRightSixDigitsConfirm()
        {
            using var ctx = NewContext();
            var cut = RenderDialog(ctx);
            // No separate confirm click follows, so the sixth digit on its own must raise
            // OnVerified once.
            Press(cut, "123456");
            Assert.Equal(1, _verified);
        }

        [Fact]
        public void AWrongPinShowsTheErrorAndClearsTheDotsAndEscapeCancels()
        {
            using var ctx = NewContext();
            var cut = RenderDialog(ctx);
            Press(cut, "111111");
            cut.WaitForAssertion(() => Assert.Equal("رمز PIN غير صحيح. حاول مرة أخرى.", cut.Find(".error-text").TextContent));
            // After a wrong PIN no dot stays filled, so the next attempt starts from zero digits.
            Assert.Empty(cut.FindAll(".pin-dot.filled"));

            // Escape on the overlay raises OnCancel and nothing else; OnVerified stays at zero.
            cut.Find(".pin-modal-overlay").KeyDown(new KeyboardEventArgs { Key = "Escape" });
            Assert.Equal((0, 1), (_verified, _cancelled));
        }

        [Fact]
        public void TheSecurityAnswerConfirmsAndABlankAnswerIsRefused()
        {
            using var ctx = NewContext();
            var cut = RenderDialog(ctx);
            // This keypad button switches the dialog to the recovery question. Its text is stored
            // as SecurityQuestionIndex 1.
            cut.FindAll(".keypad-btn").Single(b => b.TextContent == "نسيت الرمز؟").Click();
            Assert.Equal("ما هو اسم أول معلم تعلمت على يده؟", cut.Find(".question-text").TextContent);

            cut.Find(".verify-btn").Click();
            // A blank answer gets an error and raises no callback. The final count of 1 shows that
            // only the later answer confirmed.
            Assert.Equal("الرجاء كتابة إجابة سؤال الأمان.", cut.Find(".error-text").TextContent);

            // The spaces and the capital letter are removed by the trim and lower-casing, so the
            // input hashes to the stored "cairo" hash.
            cut.Find(".recovery-input").Input("  Cairo ");
            cut.Find(".verify-btn").Click();
            Assert.Equal(1, _verified);
        }
    }

    /// <summary>
    /// Tests the two list controls by themselves, each rendered with only the parameters it needs.
    /// </summary>
    public class ListControlTests : DatabaseTest
    {
        [Fact]
        public void SearchableSelectMatchesOtherArabicSpellingsAndEnterChooses()
        {
            int chosen = 0;
            using var ctx = NewContext();
            var cut = ctx.Render<SearchableSelect>(p => p
                .Add(s => s.Items, new List<(int ID, string Name)> { (1, "خالد"), (2, "أسامة"), (3, "فاطمة") })
                .Add(s => s.SelectedIdChanged, id => chosen = id));

            cut.Find(".ss-trigger").Click();
            // The query is written without the hamza and with a final heh. Normalize folds both
            // forms, so only the second item matches.
            cut.Find(".ss-search-input").Input("اسامه");
            Assert.Equal(new[] { "أسامة" }, cut.FindAll(".ss-item").Select(i => i.TextContent));

            // Enter picks the single remaining match, so SelectedIdChanged gets 2 and the trigger
            // shows its name.
            cut.Find(".ss-search-input").KeyDown(new KeyboardEventArgs { Key = "Enter" });
            Assert.Equal(2, chosen);
            Assert.Equal("أسامة", cut.Find(".ss-value").TextContent);
        }

        [Fact]
        public void PaginationListsTheNeighboursOfTheCurrentPageAndMovesNext()
        {
            int raised = 0;
            using var ctx = NewContext();
            var cut = ctx.Render<Pagination>(p => p.Add(x => x.TotalPages, 10).Add(x => x.CurrentPage, 5).Add(x => x.CurrentPageChanged, page => raised = page));

            // With 10 pages and page 5 current, the control shows the first page, one neighbour on
            // each side, the last page, and an ellipsis for each gap.
            Assert.Equal(new[] { "1", "...", "4", "5", "6", "...", "10" },
                cut.FindAll(".num-btn, .pag-ellipsis").Select(e => e.TextContent));
            // Next raises CurrentPageChanged with 5 + 1 = 6. The control itself does not change
            // pages.
            cut.Find(".next-btn").Click();
            Assert.Equal(6, raised);
        }
    }
}
