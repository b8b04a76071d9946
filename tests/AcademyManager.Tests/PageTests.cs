/*
 * bUnit tests that render whole pages over seeded database rows. They cover the finance tab's net
 * profit per currency, paging and search in the lesson log, the calendar month view with its
 * teacher filter, and routing from the Main component. Each test seeds teachers, students and
 * lessons through a Lesson helper with fixed defaults, renders the page, and waits for the
 * asynchronous loads before asserting. Expected money values are formatted with N2 in the current
 * culture, so the checks do not depend on separators.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Bunit;
using DalmeRex;
using DalmeRex.Data.Models;
using DalmeRex.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AcademyManager.Tests
{
    public class PageTests : DatabaseTest
    {
        /// <summary>
        /// The defaults are an attended 1-hour lesson at 50 an hour, with a null currency meaning
        /// the base currency.
        /// </summary>
        private static ClassSession Lesson(Teacher teacher, Student student, DateTime date, SessionStatus status = SessionStatus.Attended, double hours = 1, decimal rate = 50, string? currency = null) =>
            Seed(new ClassSession { TeacherId = teacher.Id, StudentId = student.Id, SessionDate = date, Status = status, DurationHours = hours, HourlyRate = rate, Currency = currency });

        [Fact]
        public void FinanceTabShowsNetProfitPerCurrency()
        {
            var teacher = Seed(new Teacher { FullName = "Omar Teacher", PhoneNumber = "1" });
            var student = Seed(new Student { FullName = "Adam Student", PhoneNumber = "2" });
            var today = DateTime.Today.AddHours(10);
            Seed(new Subscription { StudentId = student.Id, AmountPaid = 500, PaymentDate = today });
            Seed(new Subscription { StudentId = student.Id, AmountPaid = 100, Currency = "USD", PaymentDate = today });
            // A postpaid package that has not been collected adds no income, so only the 500
            // counts in the base currency.
            Seed(new Subscription { StudentId = student.Id, AmountPaid = 200, PaymentDate = today, IsPostpaid = true, IsCollected = false });
            // The attended 2 hours and the deducted absence's 1 hour are paid to the teacher; the
            // plain absence costs nothing.
            Lesson(teacher, student, today, SessionStatus.Attended, hours: 2);
            Lesson(teacher, student, today, SessionStatus.AbsentDeduct);
            Lesson(teacher, student, today, SessionStatus.Absent);
            Seed(new Expense { Amount = 30, Category = "Office", ExpenseDate = today });
            Seed(new Expense { Amount = 10, Currency = "USD", Category = "Internet", ExpenseDate = today });

            using var ctx = NewContext();
            var cut = ctx.Render<Reports>();
            cut.WaitForAssertion(() => Assert.Contains("Adam Student", cut.Markup), Wait);
            OpenReportsTab(cut, "الإدارة المالية");

            cut.WaitForAssertion(() =>
            {
                // The amount is read from the element right after the label span.
                var netProfit = cut.FindAll("span").Single(s => s.TextContent == "صافي الربح الفعلي").NextElementSibling!.TextContent;
                // 500 collected - (2 h + 1 h) * 50 - 30 expenses; 100 - 10 in USD.
                Assert.Contains($"{320m:N2} ج.م", netProfit);
                Assert.Contains($"{90m:N2} $", netProfit);
            }, Wait);
        }

        [Fact]
        public async Task ApplyingANarrowerSearchShowsTheMatchesFromPageOne()
        {
            var teacher = Seed(new Teacher { FullName = "Omar Teacher", PhoneNumber = "1" });
            var adam = Seed(new Student { FullName = "Adam Student", PhoneNumber = "2" });
            var zaid = Seed(new Student { FullName = "Zaid Student", PhoneNumber = "3" });
            // 12 lessons for _adam plus one for _zaid makes 13. Page 2 then shows 3 rows, which
            // puts 10 rows on a page.
            for (int i = 0; i < 12; i++) Lesson(teacher, adam, DateTime.Today.AddHours(i));
            Lesson(teacher, zaid, DateTime.Today.AddHours(20));

            using var ctx = NewContext();
            var cut = ctx.Render<Reports>();
            OpenReportsTab(cut, "سجل الحلقات");
            cut.WaitForAssertion(() => cut.FindAll(".pag-btn.num-btn").Single(b => b.TextContent.Trim() == "2").Click(), Wait);
            cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll(".premium-table tbody tr").Count), Wait);

            // Changing the text alone does not filter; the apply button below does.
            await cut.InvokeAsync(() => cut.Find("input[type=text]").Change("Zaid"));
            await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent.Contains("تطبيق")).Click());

            cut.WaitForAssertion(() => Assert.Contains("Zaid Student", cut.Find(".premium-table tbody").TextContent), Wait);
            // Page 2 had been selected, so the single match shows that applying a filter goes back
            // to page 1.
            Assert.Single(cut.FindAll(".premium-table tbody tr"));
        }

        [Fact]
        public void CalendarMonthShowsSessionsOnTheirDayAndFiltersByTeacher()
        {
            var omar = Seed(new Teacher { FullName = "Omar Teacher", PhoneNumber = "1" });
            var ali = Seed(new Teacher { FullName = "Ali Teacher", PhoneNumber = "2" });
            var adam = Seed(new Student { FullName = "Adam Student", PhoneNumber = "3" });
            var zaid = Seed(new Student { FullName = "Zaid Student", PhoneNumber = "4" });
            // A scheduled lesson and a deducted absence both appear in the month view.
            Lesson(omar, adam, DateTime.Today.AddHours(9), SessionStatus.Scheduled);
            Lesson(ali, zaid, DateTime.Today.AddHours(11), SessionStatus.AbsentDeduct);

            using var ctx = NewContext();
            var cut = ctx.Render<Calendar>();
            string[] TodayNames() => cut.FindAll(".calendar-day.today .session-mini-name").Select(n => n.TextContent).ToArray();
            // The mini cells show only the first word of each student's name, in time order.
            cut.WaitForAssertion(() => Assert.Equal(new[] { "Adam", "Zaid" }, TodayNames()), Wait);
            // The selected day's list labels each lesson by its status.
            Assert.Equal(new[] { "مجدولة", "غياب (مخصوم)" }, cut.FindAll(".session-item-card .session-status-tag").Select(t => t.TextContent));

            // The first searchable select on the calendar is the teacher filter.
            cut.FindAll(".ss-trigger")[0].Click();
            cut.FindAll(".ss-item").Single(i => i.TextContent == "Omar Teacher").Click();

            cut.WaitForAssertion(() => Assert.Equal(new[] { "Adam" }, TodayNames()), Wait);
        }

        [Fact]
        public void MainRoutesToReportsAndCalendar()
        {
            var teacher = Seed(new Teacher { FullName = "Omar Teacher", PhoneNumber = "1" });
            var student = Seed(new Student { FullName = "Adam Student", PhoneNumber = "2" });
            Lesson(teacher, student, DateTime.Today.AddHours(9));

            using var ctx = NewContext();
            var navigation = ctx.Services.GetRequiredService<NavigationManager>();
            // The route is set before rendering, so Main opens on the reports page.
            navigation.NavigateTo("/reports");
            var cut = ctx.Render<Main>();
            cut.WaitForAssertion(() => Assert.Contains("Adam Student", cut.Find(".section-header-premium").ParentElement!.TextContent), Wait);

            // Navigating after the render switches Main's page without rendering it again.
            navigation.NavigateTo("/calendar");
            cut.WaitForAssertion(() => Assert.Equal("Adam", cut.Find(".calendar-day.today .session-mini-name").TextContent), Wait);
        }
    }
}
