/*
 * Tests three custom controls by calling their protected input methods directly: through a
 * subclass for SegmentedToggle, and through reflection for DarkServerSelector and its popup. The
 * cases cover SegmentedToggle selection and locking, TrafficChartControl's sliding sample window,
 * and DarkServerSelector's header skipping, payload-based selection and open drop-down list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace VPNClient.Tests
{
    public class ControlsTests
    {
        /// <summary>
        /// Produces a click on a segment by position. It assumes a 4-pixel inset on each side and
        /// two equal segments, and aims at a segment's centre. For the 300 by 36 toggle below, w =
        /// (300 - 8) / 2 = 146, so segment 1 is clicked at x = 4 + 146 + 73 = 223, y = 18.
        /// </summary>
        private sealed class ClickableToggle : SegmentedToggle
        {
            public void ClickSegment(int index)
            {
                int w = (Width - 8) / 2;
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, 4 + index * w + w / 2, Height / 2, 0));
            }
        }

        [Fact]
        public void SegmentedToggle_ClickSelects_LockedSegmentRefused_EventOnRealChangeOnly()
        {
            var toggle = new ClickableToggle { Size = new Size(300, 36) };
            toggle.SetItems(new List<SegmentedToggle.SegmentItem>
            {
                new SegmentedToggle.SegmentItem { Text = "VLESS", Tag = "vless" },
                new SegmentedToggle.SegmentItem { Text = "WIREGUARD", Tag = "wireguard" }
            });
            int changes = 0;
            toggle.SegmentChanged += (s, e) => changes++;

            toggle.ClickSegment(0);                    // already selected: no change
            Assert.Equal(0, changes);

            // A locked segment ignores the click: selection stays on vless and SegmentChanged is
            // not raised.
            toggle.SetSegmentLocked("wireguard", true);
            toggle.ClickSegment(1);
            Assert.Equal("vless", toggle.SelectedTag);
            Assert.Equal(0, changes);

            toggle.SetSegmentLocked("wireguard", false);
            toggle.ClickSegment(1);
            Assert.Equal("wireguard", toggle.SelectedTag);
            Assert.Equal(1, changes);

            toggle.SelectedIndex = 1;                  // same index again: no event
            Assert.Equal(1, changes);
        }

        [Fact]
        public void TrafficChart_KeepsTheLatestSamplesInItsWindow()
        {
            var chart = new TrafficChartControl();
            // Feeds MaxSamples + 5 samples, with download i and upload i * 10, so the first five
            // fall out of the window.
            for (int i = 0; i < TrafficChartControl.MaxSamples + 5; i++)
                chart.AddSample(i, i * 10);

            Assert.Equal(TrafficChartControl.MaxSamples, chart.DownloadSamples.Count);
            // The oldest download kept is the one added at i = 5. The newest upload is the one
            // added at i = MaxSamples + 4, times 10.
            Assert.Equal(5, chart.DownloadSamples[0]);
            Assert.Equal((TrafficChartControl.MaxSamples + 4) * 10, chart.UploadSamples[TrafficChartControl.MaxSamples - 1]);

            chart.ClearSamples();
            Assert.Empty(chart.DownloadSamples);
            Assert.Empty(chart.UploadSamples);
        }

        [Fact]
        public void DarkServerSelector_SkipsHeaders_KeepsSelectionByPayload_SelectByPayload()
        {
            var selector = new DarkServerSelector();
            object a = "server-a", b = "server-b";
            // The header has no payload and is skipped. A, the first real entry, is selected on
            // load, and UsableCount counts only A and B.
            selector.SetEntries(new[]
            {
                new DarkServerSelector.ServerEntry { Name = "VIETNAM", IsHeader = true },
                new DarkServerSelector.ServerEntry { Name = "A", Payload = a },
                new DarkServerSelector.ServerEntry { Name = "B", Payload = b }
            });
            Assert.Same(a, selector.SelectedServer);
            Assert.Equal(2, selector.UsableCount);

            int changes = 0;
            selector.SelectionChanged += (s, e) => changes++;
            // Selection is matched on the payload object. The event fires once for the change, and
            // a payload not in the list returns false.
            Assert.True(selector.SelectByPayload(b));
            Assert.Equal("B", selector.DisplayText);
            Assert.Equal(1, changes);
            Assert.False(selector.SelectByPayload("unknown"));

            // A refreshed list keeps the selected payload.
            selector.SetEntries(new[]
            {
                new DarkServerSelector.ServerEntry { Name = "B2", Payload = b },
                new DarkServerSelector.ServerEntry { Name = "C", Payload = "server-c" }
            });
            // B2 carries the same payload object as B, so the selection follows it to the new
            // name.
            Assert.Equal("B2", selector.DisplayText);
        }

        [Fact]
        public void DarkServerSelector_OpenList_ShowsANewServerList()
        {
            using (var host = new Form())
            {
                var selector = new DarkServerSelector { Width = 300 };
                host.Controls.Add(selector);
                host.Show();
                selector.SetEntries(new[] { new DarkServerSelector.ServerEntry { Name = "A", Payload = "a" } });
                // Opens the list with one entry and then replaces the entries while it is open;
                // the popup's _items must show the new list.
                selector.ToggleDropDown();
                Assert.True(selector.IsDropDownOpen);

                selector.SetEntries(new[]
                {
                    new DarkServerSelector.ServerEntry { Name = "B", Payload = "b" },
                    new DarkServerSelector.ServerEntry { Name = "C", Payload = "c" }
                });
                var shown = Ui.Get<List<DarkServerSelector.ServerEntry>>(Ui.Get<Form>(selector, "_popup"), "_items");
                Assert.Equal(new[] { "B", "C" }, shown.Select(e => e.Name));

                // A click on the selector while the list is open: the list loses activation first, then the click.
                var flags = BindingFlags.NonPublic | BindingFlags.Instance;
                // Order matters: deactivation closes the list first, and the following mouse down
                // on the selector must not reopen it, so the drop-down ends closed.
                typeof(Form).GetMethod("OnDeactivate", flags).Invoke(Ui.Get<Form>(selector, "_popup"), new object[] { EventArgs.Empty });
                typeof(Control).GetMethod("OnMouseDown", flags).Invoke(selector, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0) });
                Assert.False(selector.IsDropDownOpen);
            }
        }
    }
}
