using System.Linq;
using Eto.Forms;
using Xunit;
using static Push2Portal.Tests.TestHost;

namespace Push2Portal.Tests
{
    public class SignInTests
    {
        [Fact]
        public void SigningInOnTheLoginPageShowsTheUsersProjects()
        {
            NewDoc();
            var panel = OpenPanel();
            var web = Field<WebView>(panel, "_LoginWebPage");
            WaitFor(() => web.Url != null && web.Url.AbsolutePath == "/login" && web.ExecuteScript("return typeof handleLogin;") == "function", "the login page");

            OnUi(() => web.ExecuteScript("document.getElementById('email').value='bob@example.com';" +
                "document.getElementById('password').value='builder2'; return handleLogin();"));

            var projects = Field<ComboBox>(panel, "_ProjectDropdown");
            WaitFor(() => Items(projects).Length > 0, "the project list");
            Assert.Equal("bob@example.com", OnUi(() => Field<Label>(panel, "_UserNameTextBox").Text));
            Assert.Equal(new[] { "Harbor Tower", "Mill Street Lofts" }, Items(projects));
        }
    

        [Fact]
        public void ChoosingAProjectAndAModelShowsTheServersGeoInformation()
        {
            NewDoc();
            var panel = OpenPanel("ada@example.com", "lovelace1");
            Choose(panel, "Harbor Tower", "HarborTower_Massing");

            Assert.Equal(new[] { "HarborTower_Massing", "HarborTower_Podium" }, Items(Field<ComboBox>(panel, "_FileDropdown")));
            Assert.Equal("40.7003, -74.0124", OnUi(() => Field<TextBox>(panel, "_CoordinatesOnServer").Text));
            Assert.Equal("2, 3, 0", OnUi(() => Field<TextBox>(panel, "_ModelBasePointOnServer").Text));
            Assert.Equal("0.6, 0.8, 0", OnUi(() => Field<TextBox>(panel, "_ModelNorthOnServer").Text));
            Assert.Equal("1, 0, 0", OnUi(() => Field<TextBox>(panel, "_ModelForwardOnServer").Text));
        }
    }
}
