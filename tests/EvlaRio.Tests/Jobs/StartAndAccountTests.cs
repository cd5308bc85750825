using System.Linq;
using System.IO;
using System.Windows.Forms;
using EvlaRio.Core.Settings;
using EvlaRio.Outlook;
using Xunit;

namespace EvlaRio.Tests.Jobs
{
    public class StartAndAccountTests
    {
        [Fact]
        public void StartWritesTheVersionToTheLog()
        {
            Desk.Run(() =>
            {
                // The stage has no stored key, so the start-up line must report the unregistered
                // state.
                using (var stage = new Stage(registered: false))
                    Assert.Contains("Gestartet, Version 1.0.0.0, nicht registriert", stage.Log);
            });
        }

        [Fact]
        public void RegisterRefusesEmptyFieldsThenStoresTheKey()
        {
            Desk.Run(() =>
            {
                using (var stage = new Stage(registered: false))
                {
                    stage.Click("Register");
                    var form = Desk.Open<RegisterForm>();
                    var fields = Desk.All<TextBox>(form).ToArray();
                    // The first field is taken to be the address; clearing it alone is enough to
                    // get the empty-field message.
                    fields[0].Text = "";
                    Desk.Click(form, "Registrieren");
                    Assert.Contains(Desk.All<Label>(form), l => l.Text == "Bitte E-Mail-Adresse und Kennwort des Postfachs eingeben.");

                    fields[0].Text = Portal.Anna;
                    fields[1].Text = Portal.AnnaPassword;
                    Desk.Click(form, "Registrieren");
                    // Registration finishes asynchronously, so the test polls the controller flag
                    // rather than checking right after the click.
                    Desk.Until(() => stage.Controller.IsRegistered, "registriert");
                    var saved = AddinSettings.Load(stage.Settings);
                    Assert.Equal(Portal.Anna, saved.Email);
                    Assert.NotNull(saved.Token(new DpapiProtector()));
                    Assert.Contains("Registriert als " + Portal.Anna, stage.Log);
                }
            });
        }
    }
}
