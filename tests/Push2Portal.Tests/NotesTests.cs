/*
 * Drives the note buttons of a signed-in panel in a millimetre document. Callouts reads the
 * panel's callout list on the UI thread. The expected strings come from the portal's note data,
 * converted the same way the callouts should be. Each show must replace the previous set, and hide
 * must clear and disable everything.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eto.Forms;
using Push2Portal.UI;
using Rhino;
using Xunit;
using static Push2Portal.Tests.TestHost;

namespace Push2Portal.Tests
{
    public class NotesTests
    {
        static CalloutConduit[] Callouts(Push2PortalPanel panel) =>
            OnUi(() => Field<List<CalloutConduit>>(panel, "_NoteCallouts")?.ToArray() ?? new CalloutConduit[0]);

        /// <summary>
        /// Invariant culture and at most three decimals make anchors and expected values compare as
        /// plain strings.
        /// </summary>
        static string At(double x, double y, double z, string text) =>
            string.Format(CultureInfo.InvariantCulture, "{0:0.###},{1:0.###},{2:0.###} {3}", x, y, z, text);

        [Fact]
        public void ShowNotesPutsCalloutsAtZUpPositionsInDocumentUnitsAndHideRemovesThem()
        {
            Start();
            NewDoc(UnitSystem.Millimeters);
            var panel = OpenPanel("ada@example.com", "lovelace1");
            var show = Field<Button>(panel, "_NotesShowButton");
            Choose(panel, "Harbor Tower");
            // With a project but no model file chosen, showing notes only asks for a file name.
            ClearOutput();
            Click(show);
            Assert.Contains("Please Provide a File Name", Output);
            Assert.Empty(Callouts(panel));

            Choose(panel, "Harbor Tower", "HarborTower_Massing");
            string[] expected;
            // Expected anchors swap y and z and scale metres to millimetres: "Lobby entrance"
            // stored as [2, 1.5, -4] becomes 2000, -4000, 1500.
            lock (Portal.Data)
                expected = Portal.Data.Notes.Where(n => n.ModelId == 1001)
                    .Select(n => At(n.Position[0] * 1000, n.Position[2] * 1000, n.Position[1] * 1000, n.Text)).OrderBy(s => s).ToArray();
            Assert.Contains(At(2000, -4000, 1500, "Lobby entrance"), expected);

            Click(show);
            WaitFor(() => Callouts(panel).Length == expected.Length, "the callouts");
            var first = Callouts(panel);
            Assert.Equal(expected, first.Select(c => At(c.Anchor.X, c.Anchor.Y, c.Anchor.Z, c.Text)).OrderBy(s => s));
            Assert.All(first, c => Assert.True(c.Enabled));

            Click(show);
            // A second show must build new callouts, sharing none with the first set, and disable
            // the old ones.
            WaitFor(() => Callouts(panel).Length == expected.Length && !Callouts(panel).Intersect(first).Any(), "the callouts shown again");
            var second = Callouts(panel);
            Assert.All(first, c => Assert.False(c.Enabled));

            // Hide empties the list and disables the callouts that were showing.
            Click(Field<Button>(panel, "_NotesHideButton"));
            Assert.Empty(Callouts(panel));
            Assert.All(second, c => Assert.False(c.Enabled));
        }
    }
}
