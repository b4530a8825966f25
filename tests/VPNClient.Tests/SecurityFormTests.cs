/*
 * Checks that each of SecurityForm's four switches writes its own AutoStartManager setting and
 * raises SecuritySettingChanged once. All four settings are turned off first, so each Checked =
 * true is a real change.
 */
using System;
using System.Linq;
using Xunit;

namespace VPNClient.Tests
{
    public class SecurityFormTests
    {
        [Fact]
        public void EachSwitch_WritesItsSetting_AndRaisesSecuritySettingChanged()
        {
            AutoStartManager.SetKillSwitchEnabled(false);
            AutoStartManager.SetDnsLeakProtectionEnabled(false);
            AutoStartManager.SetAutoReconnectEnabled(false);
            AutoStartManager.SetAutoUpdateEnabled(false);

            using (var form = new SecurityForm())
            {
                int changes = 0;
                form.SecuritySettingChanged += (s, e) => changes++;
                form.BuildContent();
                // The boxes come from the first child of the form's first child, in control order,
                // and are paired by index with settings. The form must therefore add them as kill
                // switch, DNS protection, auto-reconnect, auto-update.
                DarkCheckBox[] boxes = form.Controls[0].Controls[0].Controls.OfType<DarkCheckBox>().ToArray();
                Func<bool>[] settings =
                {
                    AutoStartManager.IsKillSwitchEnabled,
                    AutoStartManager.IsDnsLeakProtectionEnabled,
                    AutoStartManager.IsAutoReconnectEnabled,
                    AutoStartManager.IsAutoUpdateEnabled
                };
                Assert.Equal(settings.Length, boxes.Length);

                for (int i = 0; i < boxes.Length; i++)
                {
                    boxes[i].Checked = true;
                    Assert.True(settings[i](), "switch " + i);
                    Assert.Equal(i + 1, changes);
                }
                // Unchecking the first box turns only the kill switch off while DNS protection
                // stays on, showing each box writes its own setting.
                boxes[0].Checked = false;
                Assert.False(AutoStartManager.IsKillSwitchEnabled());
                Assert.True(AutoStartManager.IsDnsLeakProtectionEnabled());
            }
        }
    }
}
