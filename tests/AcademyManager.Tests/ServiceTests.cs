using System.Linq;
using System.Threading.Tasks;
using DalmeRex.Data.Models;
using DalmeRex.Services;
using Xunit;

namespace AcademyManager.Tests
{
    public class ServiceTests : DatabaseTest
    {
        [Fact]
        public async Task SavedSettingsAreReadBackByANewService()
        {
            var settings = await new SettingsService().GetSettingsAsync();
            settings.AcademyName = "Academy Test";
            settings.BaseCurrency = "USD";
            await new SettingsService().SaveSettingsAsync(settings);

            var reread = new SettingsService();
            Assert.Equal("Academy Test", reread.CachedSettings.AcademyName);
            Assert.Equal("USD", (await reread.GetSettingsAsync()).BaseCurrency);
        }

        [Fact]
        public void CurrencySymbolFallsBackToBaseCurrencyAndUnknownCodes()
        {
            var service = new SettingsService();
            Assert.Equal("ج.م", service.GetCurrencySymbol(null));
            Assert.Equal("$", service.GetCurrencySymbol("USD"));
            Assert.Equal("GBP", service.GetCurrencySymbol("GBP"));
        }

        [Fact]
        public void PinAndSecurityAnswerAreCheckedAgainstTheirHashes()
        {
            var security = new SecurityService();
            var pinHash = security.HashString("123456");
            Assert.True(security.VerifyPin("123456", pinHash));
            Assert.False(security.VerifyPin("654321", pinHash));
            Assert.True(security.VerifyAnswer("  Cairo ", security.HashString("cairo")));
            Assert.False(security.VerifyPin("", ""));
            Assert.False(security.VerifyAnswer("cairo", ""));
        }

        [Fact]
        public async Task DeletedStudentsAndTeachersAreLeftOut()
        {
            Seed(new Student { FullName = "Zaid", PhoneNumber = "1" });
            Seed(new Student { FullName = "Adam", PhoneNumber = "2" });
            Seed(new Student { FullName = "Gone", PhoneNumber = "3", IsDeleted = true });
            Seed(new Teacher { FullName = "Omar", PhoneNumber = "4" });
            Seed(new Teacher { FullName = "Left", PhoneNumber = "5", IsDeleted = true });

            Assert.Equal(new[] { "Adam", "Zaid" }, (await new StudentService().GetAllStudentsAsync()).Select(s => s.FullName));
            Assert.Equal(new[] { "Omar" }, (await new TeacherService().GetAllTeachersAsync()).Select(t => t.FullName));
        }
    }
}
